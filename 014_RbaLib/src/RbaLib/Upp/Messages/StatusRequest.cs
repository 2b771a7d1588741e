using System.Text;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Read the status of the device.
    /// </summary>
    internal static class StatusRequest {
        #region Internal Functions

        /// <summary>
        /// Serialize the request message.
        /// </summary>
        /// <param name="messageEncoding">Encoding with which to encode the message</param>
        /// <param name="requestFormName">Request the form name on the response message</param>
        /// <returns>Serialized data</returns>
        public static byte[] Serialize(Encoding messageEncoding, bool requestFormName) {
            // Capacity 5 fits "11." plus the optional "01".
            var builder = new MsrLib.ByteArrayBuilder(messageEncoding, 5);

            builder.Append("11.");
            // "01" is appended only when the form name is wanted; otherwise the message is the
            // bare prefix.
            if (requestFormName) builder.Append("01");

            return builder.ToByteArray();
        }
        #endregion
    }
}
