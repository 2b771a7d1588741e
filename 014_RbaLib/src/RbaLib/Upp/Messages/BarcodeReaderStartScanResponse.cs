/*
 * Parses the six-byte reply to barcode start/stop scan command 94.02 into a status taken from the
 * character at index 5. Filter matches the prefix. Parse throws for null input, a length other
 * than six or a wrong prefix.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    internal class BarcodeReaderStartScanResponse : UppMessage
    {
        /// <summary>
        /// 0x53 is the character 'S', so "94.02S" maps to StartScanRequestFailed; 0x30 and 0x32 are
        /// '0' and '2'.
        /// </summary>
        public enum ScanStatus : int
        {
            Unknown = 0,
            Success = 0x30,
            Failure = 0x32,
            StartScanRequestFailed = 0x53,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);
        private const string PrefixText = "94.02";
        private const int RequiredSize = 6;

        public BarcodeReaderStartScanResponse.ScanStatus Status { get; private set; }

        public BarcodeReaderStartScanResponse(BarcodeReaderStartScanResponse.ScanStatus status)
            :
            base(UppMessageId.BarcodeReaderStartScan)
        {
            this.Status = status;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderStartScanResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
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

            // An unmapped status is logged as a warning with its character and returned as
            // Unknown.
            var status = Utils.GetEnumValue((ScanStatus)data[5]);
            if (status == BarcodeReaderStartScanResponse.ScanStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown scan status value: {0}", (char)data[5]);
            }

            return new BarcodeReaderStartScanResponse(status); 
        }
    }
}
