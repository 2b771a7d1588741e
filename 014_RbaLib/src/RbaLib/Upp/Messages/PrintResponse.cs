using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Response with the result of a print command.
    /// </summary>
    internal class PrintResponse : UppMessage {
        #region Constants and Data

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("91.");

        /// <summary>
        /// A print response is exactly the prefix plus one status character; any other length
        /// throws.
        /// </summary>
        private const int RequiredSize = 4;

        /// <summary>
        /// Print Response Status enum
        /// </summary>
        public enum ResultStatus {
            /// <summary>Unknown mesage status.</summary>
            Unknown = 0,
            /// <summary>Mesage printed successfully.</summary>
            Success = '0',
            /// <summary>Paper is not present. Message not printed.</summary>
            PaperOut = '3',
            /// <summary>There is room for one more in the buffer, but there is a printer error. Message not printed.</summary>
            PrinterError = '4',
            /// <summary>Request message could not be processed.</summary>
            RequestError = '5',
            /// <summary>No printer attached.</summary>
            NoPrinter = 'N',
            /// <summary>Maximum size exceeded. Message not printed.</summary>
            LimitExceed = 'O'
        }

        private readonly ResultStatus _status;
        #endregion

        #region Properties

        /// <summary>
        /// Status of the print
        /// </summary>
        public ResultStatus Status {
            get { return _status; }
        }
        #endregion
        #region Construction

        /// <summary>
        /// Construct a print response
        /// </summary>
        /// <param name="status">Print status</param>
        public PrintResponse(ResultStatus status) : base(UppMessageId.Print) {
            _status = status;
        }

        #endregion
        #region Internal Functions

        /// <summary>
        /// Filter the message
        /// </summary>
        /// <param name="data">Data</param>
        /// <returns>True if the data matches the Print response</returns>
        public static bool Filter(byte[] data) {
            return Filter(data, Prefix);
        }

        /// <summary>
        /// Parse the message
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="data">Byte data</param>
        /// <param name="logger">Message logger</param>
        /// <returns>A print response object</returns>
        public static PrintResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {
            if (data == null) throw new ArgumentNullException("data");
            // An exact length check means a response with trailing data is rejected, not
            // truncated.
            if (data.Length != RequiredSize) {
                throw new ArgumentOutOfRangeException(string.Format("Print response message must be {0} bytes",
                                                                    RequiredSize));
            }
            if (!data.StartsWith(Prefix)) throw new ArgumentException("Message header is incorrect - require 91.");

            // The status byte sits after the three-byte prefix; a value not in ResultStatus
            // becomes Unknown (0).
            var status = Utils.GetEnumValue((ResultStatus)data[MsrLib.Constants.StartOfText + 1]);
            // An unknown status is logged but still returned, so callers must treat Unknown as not
            // printed.
            if (status == 0) {
                logger.LogMessage(MsrLogLevel.Warning,
                                  "Warning: Unknown print message status: {0}", (char)data[MsrLib.Constants.StartOfText + 1]);
            }

            return new PrintResponse(status);
        }

        #endregion
    }
}
