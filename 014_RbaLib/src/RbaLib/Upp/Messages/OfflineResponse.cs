using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Offline response.
    /// </summary>
    internal class OfflineResponse : UppMessage {
        #region Constants and Data

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("00.");

        /// <summary>
        /// Three prefix bytes plus a four-character reason code, e.g. "00.2000" is exactly 7 bytes.
        /// </summary>
        private const int RequiredSize = 7;

        /// <summary>
        /// Offline response codes
        /// </summary>
        public enum ReasonCode {
            /// <summary>
            /// Unknown code
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// No error
            /// </summary>
            NoError,
            /// <summary>
            /// Invalid request code
            /// </summary>
            InvalidRequest,
            /// <summary>
            /// Missing parameter file
            /// </summary>
            MissingParameterFile,
            /// <summary>
            /// Encryption error
            /// </summary>
            MsrEncryptionError
        }

        private readonly ReasonCode _reason;

        #endregion

        #region Properties

        /// <summary>
        /// Reason for the offline
        /// </summary>
        public ReasonCode Reason {
            get { return _reason; }
        }
        
        #endregion

        #region Construction

        /// <summary>
        /// Construct an offline response message
        /// </summary>
        /// <param name="reason"></param>
        public OfflineResponse(ReasonCode reason) : base(UppMessageId.Offline) {
            _reason = reason;
        }

        #endregion

        #region Internal Functions

        /// <summary>
        /// Filter the message
        /// </summary>
        /// <param name="data">Data</param>
        /// <returns>True if the data matches the Offline response</returns>
        public static bool Filter(byte[] data) {
            return Filter(data, Prefix);
        }

        /// <summary>
        /// Parse a response
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="data">Data that should contain a response</param>
        /// <param name="logger">Message logger</param>
        /// <returns>A response</returns>
        public static OfflineResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {
            // The length is checked before the prefix so that the four-byte slice read below is
            // always in range.
            if (data.Length != RequiredSize) {
                throw new ArgumentOutOfRangeException(string.Format("Offline response data must be {0} bytes: {1}",
                                                                    RequiredSize, data.Length));
            }
            if (!data.StartsWith(Prefix)) throw new ArgumentException("Message header is incorrect - require 00.");

            // The reason code is read as text, so a code is matched character for character and
            // "2000" differs from "02000".
            string reasonString = messageEncoding.GetString(data, 3, 4);

            switch (reasonString) {
                case "0000":
                    return new OfflineResponse(ReasonCode.NoError);
                case "2000":
                    return new OfflineResponse(ReasonCode.InvalidRequest);
                case "4000":
                    return new OfflineResponse(ReasonCode.MissingParameterFile);
                case "9000":
                    return new OfflineResponse(ReasonCode.MsrEncryptionError);
                default:
                    // An unknown code is logged and still returns a response, so callers must
                    // handle Reason.Unknown rather than expect an exception.
                    logger.LogMessage(MsrLogLevel.Warning,
                                      "Unknown reason code: {0}", reasonString);
                    return new OfflineResponse(ReasonCode.Unknown);
            }
        }

        #endregion
    }
}
