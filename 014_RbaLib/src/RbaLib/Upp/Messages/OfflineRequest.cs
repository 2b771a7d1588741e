using System.Text;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Offline request.
    /// </summary>
    internal static class OfflineRequest {
        #region Constants

        private const string Message = "00.0000";

        #endregion

        #region Internal Functions

        /// <summary>
        /// Serialize the request message.
        /// </summary>
        /// <param name="messageEncoding">Encoding with which to encode the message</param>
        /// <returns>Serialized data</returns>
        public static byte[] Serialize(Encoding messageEncoding) {
            // The message is a fixed string, so every call gives the same bytes for a given
            // encoding.
            return messageEncoding.GetBytes(Message);
        }

        #endregion
    }
}
