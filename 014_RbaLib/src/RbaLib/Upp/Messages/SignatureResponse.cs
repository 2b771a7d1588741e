using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Response to a signature request.
    /// </summary>
    internal class SignatureResponse : UppMessage {
        #region Constants and Data

        /// <summary>
        /// Responses run 4 to 6 bytes: prefix, status, and at most two more data characters.
        /// </summary>
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("20.");

        /// <summary> Minimum record size.</summary>
        private const int MinimumSize = 4;

        /// <summary> Maximum record size</summary>
        private const int MaximumSize = 6;

        /// <summary>
        /// Signature status values
        /// </summary>
        public enum SignatureStatus {
            /// <summary>Unknown signature status.</summary>
            Unknown = 0,
            /// <summary>Signature was entered successfully (at least 2 bytes long)</summary>
            EnterKeyPressed = '0',
            /// <summary>The cancel or other key was pressed</summary>
            OtherKeyPressed = '1',
            /// <summary>Form name invalid</summary>
            InvalidForm = '4',
            /// <summary>Invalid promot</summary>
            InvalidPrompt = '6',
            /// <summary>Data save is in progress</summary>
            StateSaveError = '9'
        }
        #endregion

        #region Properties

        /// <summary>
        /// Status of the signature
        /// </summary>
        public SignatureStatus Status { get; private set; }

        /// <summary>
        /// Signature data (valid only when Status is <see cref="SignatureStatus.OtherKeyPressed"/>
        /// </summary>
        public int Data { get; private set; }

        /// <summary>
        /// Signature data block count (valid only when Status is <see cref="SignatureStatus.EnterKeyPressed"/>
        /// </summary>
        public int BlockCount { get; private set; }
        #endregion

        #region Construction

        /// <summary>
        /// Construct a signature read response
        /// </summary>
        /// <param name="status">Signature status</param>
        /// <param name="data">Signature data (valid only for <see cref="SignatureStatus.OtherKeyPressed"/>)</param>
        public SignatureResponse(SignatureStatus status, char data) : base(UppMessageId.Signature) {
            // Data holds the character's code, e.g. '1' is stored as 49.
            Status = status;
            Data = data;
            BlockCount = 0;
        }

        /// <summary>
        /// Construct a signature read response
        /// </summary>
        /// <param name="status">Signature status</param>
        /// <param name="blockCount">Signature data block count (Valid only for <see cref="SignatureStatus.EnterKeyPressed"/>)</param>
        public SignatureResponse(SignatureStatus status, int blockCount) : base(UppMessageId.Signature) {
            Status = status;
            Data = 0;
            BlockCount = blockCount;
        }
        #endregion

        #region Internal Functions

        /// <summary>
        /// Filter the message
        /// </summary>
        /// <param name="data">Data</param>
        /// <returns>True if the data matches the Signature response</returns>
        public static bool Filter(byte[] data) {
            return Filter(data, Prefix);
        }

        /// <summary>
        /// Parses the specified Signature response
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="data">Byte data</param>
        /// <param name="logger">Message logger</param>
        /// <returns>A Signature response object</returns>
        public static SignatureResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {
            if (data == null) throw new ArgumentNullException("data");
            if (data.Length < MinimumSize) {
                throw new ArgumentOutOfRangeException(string.Format("Signature response must be at least {0} bytes",
                                                                    MinimumSize));
            }
            if (data.Length > MaximumSize) {
                throw new ArgumentOutOfRangeException(string.Format("Signature response may not be greater than {0} bytes",
                                                                    MaximumSize));
            }
            if (!data.StartsWith(Prefix)) throw new ArgumentException("Message header is incorrect - require 20.");

            var status = Utils.GetEnumValue((SignatureStatus)data[MsrLib.Constants.StartOfText + 1]);
            if (status == SignatureStatus.Unknown) {
                logger.LogMessage(MsrLogLevel.Warning,
                                  "Warning: Unknown signature status: {0}", (char)data[MsrLib.Constants.StartOfText + 1]);
            }

            // A 4-byte response carries only the status; this calls the int overload, so
            // BlockCount is 0.
            if (data.Length < 5) { // There is no data; use the "default" value for data
                return new SignatureResponse(status, 0);
            }
            // With EnterKeyPressed the trailing one or two characters are a decimal block count,
            // e.g. "12".
            if (status == SignatureStatus.EnterKeyPressed) {
                // We expect the message to be a number of blocks

                int blockLength;
                string blockLengthStr = messageEncoding.GetString(data, 4, data.Length - 4);
                if (!int.TryParse(blockLengthStr, out blockLength)) {
                    logger.LogMessage(MsrLogLevel.Warning,
                                      "Warning: Signature length was a non-integer value: {0}", blockLengthStr);
                    // A non-numeric count is logged and taken as 0 rather than thrown.
                    blockLength = 0;    // Use default
                }
                return new SignatureResponse(status, blockLength);
            }
            // For other statuses only byte 4 is kept, and a sixth byte is ignored.
            return new SignatureResponse(status, (char)data[4]);
        }
        #endregion
    }
}
