using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// PIN Entry response.
    /// </summary>
    internal class PinEntryResponse : UppMessage {
        #region Constants and Data

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("31.");

        /// <summary> Minimum record size.</summary>
        private const int MinimumSize = 4;

        /// <summary>
        /// The status of the pin entry
        /// </summary>
        public enum PinStatus {
            /// <summary>Unknown return value</summary>
            Unknown = 0,

            /// <summary>PIN was entered successfully</summary>
            PinEntered = '0',

            /// <summary>PIN entry was canceled or an invalid key was pressed</summary>
            CanceledOrInvalid = '1',

            /// <summary>Invalid PIN length (Less than 4 or greater than 12)</summary>
            InvalidLength = '2',

            /// <summary>A non-PIN key was pressed</summary>
            PinKeyPressed = '4',

            /// <summary>An invalid prompt was specified</summary>
            InvalidPrompt = '6',

            /// <summary>The Customer Account Number specified does not match the internally set PAN for regional processing</summary>
            PanMismatch = '7',

            /// <summary>The device is unable to process the prompt for this application</summary>
            RequestDeclined = '9',
        }

        private readonly PinStatus _status;
        private readonly string _pinData;

        #endregion

        #region Properties

        /// <summary>
        /// Status of the PIN entry
        /// </summary>
        public PinStatus Status {
            get { return _status; }
        }

        /// <summary>
        /// Pin data if available. Empty if not available.
        /// </summary>
        public string PinData {
            get { return _pinData; }
        }
        #endregion

        #region Construction

        /// <summary>
        /// Construct a PIN entry response
        /// </summary>
        /// <param name="status">PIN entry status</param>
        /// <param name="pinData">PIN data</param>
        public PinEntryResponse(PinStatus status, string pinData) : base(UppMessageId.PinEntry) {
            _status = status;
            _pinData = pinData;
        }

        #endregion

        #region Internal Functions

        /// <summary>
        /// Filter the message
        /// </summary>
        /// <param name="data">Data</param>
        /// <returns>True if the data matches the PIN Entry response</returns>
        public static bool Filter(byte[] data) {
            return Filter(data, Prefix);
        }

        /// <summary>
        /// Parses the specified PIN entry response
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="data">Byte data</param>
        /// <param name="logger">Message logger</param>
        /// <returns>A PIN entry response object</returns>
        public static PinEntryResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {
            if (data == null) throw new ArgumentNullException("data");
            if (data.Length < MinimumSize) {
                throw new ArgumentOutOfRangeException(string.Format("PIN Entry response must be at least {0} bytes",
                                                                    MinimumSize));
            }
            if (!data.StartsWith(Prefix)) throw new ArgumentException("Message header is incorrect - require 31.");

            // The status is the single byte after the three-byte prefix; GetEnumValue turns a byte
            // outside PinStatus into 0, which is checked next.
            var status = Utils.GetEnumValue((PinStatus)data[MsrLib.Constants.StartOfText + 1]);
            // An unknown status is only logged; parsing goes on and the response carries
            // PinStatus.Unknown.
            if (status == 0) {
                logger.LogMessage(MsrLogLevel.Warning,
                                  "Warning: Unknown PIN status: {0}", (char)data[MsrLib.Constants.StartOfText + 1]);
            }

            string pinData;

            // Everything past the status byte is PIN data; a 4-byte message has none and gets an
            // empty string, so PinData is never null.
            if (data.Length > MinimumSize) {
                pinData = messageEncoding.GetString(data, MinimumSize, data.Length - MinimumSize);
            } else {
                pinData = string.Empty;
            }

            return new PinEntryResponse(status, pinData);
        }
        #endregion
    }
}
