using System.Text;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Reboot request.
    /// </summary>
    internal static class RebootRequest {
        #region Constants and Data

        private const string Data = "97.";

        #endregion

        #region Internal Functions

        /// <summary>
        /// Serialize the request message.
        /// </summary>
        /// <param name="messageEncoding">Encoding with which to encode the message</param>
        /// <returns>Serialized data</returns>
        public static byte[] Serialize(Encoding messageEncoding) {
            // The reboot request is the bare prefix with no fields.
            return messageEncoding.GetBytes(Data);
        }

        #endregion
    }
}
