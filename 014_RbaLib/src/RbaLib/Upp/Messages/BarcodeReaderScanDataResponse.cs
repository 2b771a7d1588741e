/*
 * Parses the variable-length barcode scan data message 95.09 and turns it into the BarcodeReadData
 * handed on to callers. Parse reads a status character at index 5, checks a two-character action
 * code at indexes 6 and 7, and takes a two-digit symbology at indexes 8 and 9 when present. It
 * decodes any remaining bytes as Base64 into the barcode text. GetBarcodeReadData then reports
 * data only for the two data-bearing statuses.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;
    using Barcode;
    using Enums;

    internal class BarcodeReaderScanDataResponse : UppMessage
    {
        public enum ScanStatus : int
        {
            Unknown = 0,
            GenericError = 0x32,
            EncryptedBarcodeData = 0x38,
            PlainTextBarcodeData = 0x39,
            EncryptionError = 0x45,
            ReadError = 0x52,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);
        private const string PrefixText = "95.09";
        /// <summary>
        /// This covers the prefix, the status and the action code; the symbology and the payload
        /// are optional beyond it.
        /// </summary>
        private const int MinimumSize = 8;
        private const string ActionCodeDataRead = "09";

        public ScanStatus Status { get; private set; }
        public UppBarcodeSymbology Symbology { get; private set; }
        public string Content { get; private set; }

        /// <summary>
        /// Used when the message carries no payload. Content becomes an empty string, never null,
        /// and the other constructor enforces that by rejecting null.
        /// </summary>
        public BarcodeReaderScanDataResponse(ScanStatus status, UppBarcodeSymbology symbology)
            : this(status, symbology, string.Empty)
        {
        }

        public BarcodeReaderScanDataResponse(ScanStatus status, UppBarcodeSymbology symbology, string content)
            :
            base(UppMessageId.BarcodeReaderScanData)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            this.Status = status;
            this.Symbology = symbology;
            this.Content = content;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderScanDataResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length < MinimumSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Barcode reader scan data response must be at least {0} bytes", MinimumSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require {0}", PrefixText);
            }

            // An Unknown status is not logged. A mismatched action code below only produces a
            // warning, and parsing continues with the remaining bytes.
            var scanStatus = Utils.GetEnumValue((ScanStatus)data[5]);

            var actionDataRead = messageEncoding.GetBytes(ActionCodeDataRead);
            if ((data[6] != actionDataRead[0]) || (data[7] != actionDataRead[1]))
            {
                logger.LogMessage(MsrLogLevel.Warning, "Warning: Action code [{0}] is not expected value [09]", messageEncoding.GetString(data, 6, 2));
            }

            UppBarcodeSymbology symbology;
            // With 8 or 9 bytes, the symbology is Unknown. With 10 or more, bytes 8 and 9 are
            // parsed as a decimal integer, so "17" gives 17 before GetEnumValue maps it.
            // Non-numeric text is logged as an error and becomes Unknown.
            if (data.Length >= (8 + 2))
            {
                var symbologyText = messageEncoding.GetString(data, 8, 2);
                int symbologyValue;

                if (int.TryParse(symbologyText, out symbologyValue))
                {
                    symbology = Utils.GetEnumValue((UppBarcodeSymbology)symbologyValue);
                }
                else
                {
                    logger.LogMessage(MsrLogLevel.Error, "Error: Symbology code is not an integer value: [{0}]", symbologyText);
                    symbology = UppBarcodeSymbology.Unknown;
                }
            }
            else
            {
                symbology = UppBarcodeSymbology.Unknown;
            }

            // Exactly 10 bytes means a symbology with no payload, so the two-argument constructor
            // is used. Longer messages carry Base64 text from byte 10 to the end.
            // Convert.FromBase64String throws FormatException if that text is malformed, and the
            // decoded bytes are read back as text with the caller's encoding.
            if (data.Length > (8 + 2))
            {
                var dataOffset = 10;
                var base64Data = Convert.FromBase64String(messageEncoding.GetString(data, dataOffset, data.Length - dataOffset));

                var barcodeData = messageEncoding.GetString(base64Data);

                return new BarcodeReaderScanDataResponse(scanStatus, symbology, barcodeData);
            }

            return new BarcodeReaderScanDataResponse(scanStatus, symbology);
        }

        public BarcodeReadData GetBarcodeReadData()
        {
            // Only EncryptedBarcodeData and PlainTextBarcodeData produce a populated result. The
            // second flag is set only for the encrypted case, and Content is converted by
            // Utils.AsciiToSecretString. Every other status yields two false flags, Unknown
            // symbology and null data.
            if ((this.Status == ScanStatus.EncryptedBarcodeData) || (this.Status == ScanStatus.PlainTextBarcodeData))
            {
                return new BarcodeReadData(true, (this.Status == ScanStatus.EncryptedBarcodeData), this.Symbology, Utils.AsciiToSecretString(this.Content));
            }

            return new BarcodeReadData(false, false, Enums.UppBarcodeSymbology.Unknown, null);    
        }
    }
}
