/*
 * Parses the six-byte reply to barcode light command 94.12, which is the prefix plus one status
 * character at index 5. Filter matches the prefix, and Parse throws for null input, a wrong length
 * or a wrong prefix.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    /// <summary>
    /// Barcode set light illumination response 94.12
    /// </summary>
    internal class BarcodeReaderSetLightResponse : UppMessage
    {
        /// <summary>
        /// Each value is the ASCII code of the status character: 0x30 is '0', 0x32 is '2' and 0x43
        /// is 'C'.
        /// </summary>
        public enum LightStatus : int
        {
            Unknown = 0,
            Success = 0x30,
            Failure = 0x32,
            InvalidMode = 0x43,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);
        private const string PrefixText = "94.12";
        private const int RequiredSize = 6;

        public BarcodeReaderSetLightResponse.LightStatus Status { get; private set; }

        public BarcodeReaderSetLightResponse(BarcodeReaderSetLightResponse.LightStatus status)
            :
            base(UppMessageId.BarcodeReaderSetLightIllumination)
        {
            this.Status = status;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderSetLightResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Barcode reader set illumination response must be {0} bytes", RequiredSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require {0}", PrefixText);
            }

            // No log entry is written for an unmapped status; the caller sees only the returned
            // value. For example, "94.12C" yields InvalidMode.
            return new BarcodeReaderSetLightResponse(Utils.GetEnumValue((LightStatus)data[5]));
        }
    }
}
