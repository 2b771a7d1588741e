/*
 * Parses the eight-byte reply to barcode light query 95.12. The reply is the five-byte prefix, a
 * status character at index 5 and a two-character on/off flag at indexes 6 and 7. Filter matches
 * the prefix, and Parse validates the length and the prefix, throwing on either mismatch.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    /// <summary>
    /// Barcode get light illumination response 95.12
    /// </summary>
    internal class BarcodeReaderGetLightResponse : UppMessage
    {
        public enum LightStatus : int
        {
            Unknown = 0,
            Success = 0x30,
            Failure = 0x32,
        }

        /// <summary>
        /// PrefixText is a constant and is substituted at compile time, so this initializer can use
        /// it even though it is declared further down.
        /// </summary>
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);
        private const string PrefixText = "95.12";
        private const int RequiredSize = 8;

        public LightStatus Status { get; private set; }
        public bool IsOn { get; private set; }

        public BarcodeReaderGetLightResponse(LightStatus status, bool isOn)
            :
            base(UppMessageId.BarcodeReaderSetLightIllumination)
        {
            this.Status = status;
            this.IsOn = isOn;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderGetLightResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Barcode reader get illumination response must be {0} bytes", RequiredSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require {0}", PrefixText);
            }
            
            // An Unknown status is not logged here. Only the exact pair "01" sets IsOn; "00" and
            // any unexpected pair both leave it false without a warning. For example, "95.12001"
            // gives Success with the light on.
            var lightStatus = Utils.GetEnumValue((LightStatus)data[5]);

            // We expect 2 byte sting value: ON - 0x30 0x31; OFF = 0x30 0x30
            var isOn = ((data[6] == 0x30) && (data[7] == 0x31));

            return new BarcodeReaderGetLightResponse(lightStatus, isOn);
        }
    }
}
