/*
 * Parses the eight-byte reply to barcode power query 95.01 into a response status and a power
 * state. The status comes from the single character at index 5. The power state comes from the two
 * characters at indexes 6 and 7, which are decoded with the caller's encoding and matched as text.
 * Filter recognizes the prefix. Parse throws on null input, a wrong length or a wrong prefix, but
 * it only logs power codes it does not recognize.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.ComponentModel;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    internal class BarcodeReaderGetPowerResponse : UppMessage
    {
        /// <summary>
        /// Each Description holds the two-character wire text for its state. Parse matches that
        /// text with its own switch and does not read these attributes.
        /// </summary>
        public enum ActionCode : int
        {
            [Description("XX")]
            Unknown = 0,
            [Description("00")]
            PowerOff,
            [Description("01")]
            PowerOn,
        }

        public enum ResponseStatus : int
        {
            Unknown = 0,
            Success = 0x30,
            Failure = 0x32,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);
        private const string PrefixText = "95.01";
        private const int RequiredSize = 8;

        public BarcodeReaderGetPowerResponse.ResponseStatus Status { get; private set; }
        public BarcodeReaderGetPowerResponse.ActionCode PowerStatus { get; private set; }

        public BarcodeReaderGetPowerResponse(BarcodeReaderGetPowerResponse.ResponseStatus status, BarcodeReaderGetPowerResponse.ActionCode powerStatus)
            : 
            base(UppMessageId.BarcodeReaderGetPower)
        {
            this.Status = status;
            this.PowerStatus = powerStatus;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderGetPowerResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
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

            // Example: "95.01001" has 0x30 at index 5, giving Success, and "01" at indexes 6 and
            // 7, giving PowerOn. An unmapped status byte is returned without a log entry.
            var responseStatus = Utils.GetEnumValue((BarcodeReaderGetPowerResponse.ResponseStatus)data[5]);
            var codeValue = messageEncoding.GetString(data, 6, 2);

            BarcodeReaderGetPowerResponse.ActionCode powerStatus;
            switch (codeValue)
            {
                case "00":
                    powerStatus = BarcodeReaderGetPowerResponse.ActionCode.PowerOff;
                    break;
                case "01":
                    powerStatus = BarcodeReaderGetPowerResponse.ActionCode.PowerOn;
                    break;
                // Any other pair, such as "02", is logged as a warning and mapped to Unknown
                // instead of failing the parse.
                default:
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown action code: {0}", codeValue);
                    powerStatus = BarcodeReaderGetPowerResponse.ActionCode.Unknown;
                    break;
            }

            return new BarcodeReaderGetPowerResponse(responseStatus, powerStatus);
        }
    }
}
