/*
 * Parses the eight-byte reply to barcode scan-status query 95.02 into a status and a
 * scan-in-progress flag. Byte 5 is a status character, and bytes 6 and 7 are a two-character flag.
 * Filter matches the prefix. Parse throws for null input, a wrong length or a wrong prefix, but
 * only logs values it cannot map.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    /// <summary>
    /// Barcode get scan status response 95.02
    /// </summary>
    internal class BarcodeReaderGetScanStatusResponse : UppMessage
    {
        public enum ScanStatus : int
        {
            Unknown = 0,
            Success = 0x30,
            Failure = 0x32,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);        
        private const string PrefixText = "95.02";
        private const int RequiredSize = 8;

        public BarcodeReaderGetScanStatusResponse.ScanStatus Status { get; private set; }
        public bool ScanInProgress { get; private set; }

        public BarcodeReaderGetScanStatusResponse(BarcodeReaderGetScanStatusResponse.ScanStatus status, bool scanInProgress)
            :
            base(UppMessageId.BarcodeReaderGetScanStatus)
        {
            this.Status = status;
            this.ScanInProgress = scanInProgress;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderGetScanStatusResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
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

            // An unmapped status byte is logged as a warning with its character and kept as
            // Unknown.
            var responseStatus = Utils.GetEnumValue((BarcodeReaderGetScanStatusResponse.ScanStatus)data[5]);
            if (responseStatus == BarcodeReaderGetScanStatusResponse.ScanStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown scan status value: {0}", (char)data[5]);
            }

            // The flag is false unless bytes 6 and 7 are exactly "01". "00" gives false silently.
            // Any other pair also gives false, but logs the two characters decoded with the
            // caller's encoding. For example, "95.02001" yields Success with a scan in progress.
            var scanInProgress = false;

            // We expect 2 byte sting value: INPROGRESS - 0x30 0x31; SNOTINPROGRESS = 0x30 0x30
            if ((data[6] == 0x30) && (data[7] == 0x30))
            {
                scanInProgress = false;
            }
            else if ((data[6] == 0x30) && (data[7] == 0x31))
            {
                scanInProgress = true;
            }
            else
            {
                scanInProgress = false;
                logger.LogMessage(MsrLogLevel.Warning, "Warning: Unexpected scan status value: [{0}]", messageEncoding.GetString(data, 6, 2));
            }

            return new BarcodeReaderGetScanStatusResponse(responseStatus, scanInProgress);
        }
    }
}
