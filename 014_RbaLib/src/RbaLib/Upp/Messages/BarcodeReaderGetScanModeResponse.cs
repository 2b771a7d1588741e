/*
 * Parses the eight-byte reply to barcode scan-mode query 95.10 into a status and the reader's scan
 * mode. Byte 5 holds a status character, and bytes 6 and 7 hold a two-digit mode code. Filter
 * matches the "95.10" prefix, while Parse throws on null input, a wrong length or a wrong prefix.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    internal class BarcodeReaderGetScanModeResponse : UppMessage
    {
        public enum StatusCode : int
        {
            Unknown = 0,
            Success = 0x30,
            Failure = 0x32,
        }

        /// <summary>
        /// Unlike the status enums, these members carry no wire values. Parse maps the mode bytes
        /// to them explicitly.
        /// </summary>
        public enum ScannerMode : int
        {
            Unknown = 0,
            SingleBarcode,
            MultipleBarcode,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);
        private const string PrefixText = "95.10";
        private const int RequiredSize = 8;

        public BarcodeReaderGetScanModeResponse.StatusCode Status { get; private set; }
        public BarcodeReaderGetScanModeResponse.ScannerMode Mode { get; private set; }

        public BarcodeReaderGetScanModeResponse(
            BarcodeReaderGetScanModeResponse.StatusCode status, 
            BarcodeReaderGetScanModeResponse.ScannerMode mode)
            : 
            base(UppMessageId.BarcodeReaderGetScanMode)
        {
            this.Status = status;
            this.Mode = mode;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderGetScanModeResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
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

            // An unrecognized status character is logged as a warning and kept as Unknown, so the
            // mode is still read.
            var scanStatus = Utils.GetEnumValue((StatusCode)data[5]);
            if (scanStatus == BarcodeReaderGetScanModeResponse.StatusCode.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown scan status value: {0}", (char)data[5]);
            }

            // The mode starts as Unknown. "01" selects SingleBarcode and "02" selects
            // MultipleBarcode; any other pair stays Unknown with no log entry. For example,
            // "95.10002" gives Success and MultipleBarcode.
            var scannerMode = BarcodeReaderGetScanModeResponse.ScannerMode.Unknown;
            if (data[6] == 0x30 && data[7] == 0x31)
            {
                scannerMode = BarcodeReaderGetScanModeResponse.ScannerMode.SingleBarcode;
            }
            else if (data[6] == 0x30 && data[7] == 0x32)
            {
                scannerMode = BarcodeReaderGetScanModeResponse.ScannerMode.MultipleBarcode;
            }

            return new BarcodeReaderGetScanModeResponse(scanStatus, scannerMode);
        }
    }
}
