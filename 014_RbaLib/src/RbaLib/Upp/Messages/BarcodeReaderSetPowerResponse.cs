/*
 * Parses the six-byte reply to barcode power command 94.01: the five-character prefix followed by
 * one status character. Filter matches the prefix before Parse is used. Parse throws on null
 * input, a length other than six or a wrong prefix.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    /// <summary>
    /// Class which represents set barcode power response 94.01
    /// </summary>
    internal class BarcodeReaderSetPowerResponse : UppMessage
    {
        /// <summary>
        /// Each value is the ASCII code of the status character. 0x53 is 'S', so "94.01S" maps to
        /// SetPowerRequestFailed.
        /// </summary>
        public enum PowerStatus : int
        {
            Unknown = 0,
            Success = 0x30,
            Failure = 0x32,
            SetPowerRequestFailed = 0x53,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);
        private const string PrefixText = "94.01";
        private const int RequiredSize = 6;

        public BarcodeReaderSetPowerResponse.PowerStatus Status { get; private set; }

        public BarcodeReaderSetPowerResponse(BarcodeReaderSetPowerResponse.PowerStatus status)
            :
            base(UppMessageId.BarcodeReaderSetPower)
        {
            this.Status = status;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderSetPowerResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Barcode reader set power response must be {0} bytes", RequiredSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require {0}", PrefixText);
            }

            // Unlike the scan-mode and start-scan parsers, this parser returns an unmapped status
            // without a log entry.
            return new BarcodeReaderSetPowerResponse(Utils.GetEnumValue((PowerStatus)data[5])); 
        }
    }
}
