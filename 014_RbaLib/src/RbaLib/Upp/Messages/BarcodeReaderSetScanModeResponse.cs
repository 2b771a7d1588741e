/*
 * Parses the six-byte reply to barcode scan-mode command 94.10 into a status read from the
 * character at index 5. Filter matches the prefix, and Parse throws for null input, a length other
 * than six or a wrong prefix.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib.Logging;
    using Utilities;

    internal class BarcodeReaderSetScanModeResponse : UppMessage
    {
        /// <summary>
        /// 0x43 is the character 'C', so a reply of "94.10C" maps to InvalidScanMode. 0x30, or '0',
        /// is Success, and 0x32, or '2', is Failure.
        /// </summary>
        public enum StatusCode : int
        {
            Unknown = 0,
            Success = 0x30,
            Failure = 0x32,
            InvalidScanMode = 0x43,
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);
        private const string PrefixText = "94.10";
        private const int RequiredSize = 6;

        public BarcodeReaderSetScanModeResponse.StatusCode Status { get; private set; }

        public BarcodeReaderSetScanModeResponse(BarcodeReaderSetScanModeResponse.StatusCode status)
            :
            base(UppMessageId.BarcodeReaderSetScanMode)
        {
            this.Status = status;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static BarcodeReaderSetScanModeResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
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

            // An unmapped status is logged as a warning with its raw character and returned as
            // Unknown rather than thrown.
            var status = Utils.GetEnumValue((StatusCode)data[5]);
            if (status == BarcodeReaderSetScanModeResponse.StatusCode.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown scan status value: {0}", (char)data[5]);
            }

            return new BarcodeReaderSetScanModeResponse(status); 
        }
    }
}
