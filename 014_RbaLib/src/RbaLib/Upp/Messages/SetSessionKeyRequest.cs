/*
 * Builds the Set Session Key request as "03." followed by the key text unchanged.
 */
using System;
using System.Text;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Set the session key.
    /// </summary>
    internal static class SetSessionKeyRequest {
        public static byte[] Serialize(Encoding messageEncoding, string sessionKey) {
            // An empty key is rejected with ArgumentNullException, the same as a null key.
            if (string.IsNullOrEmpty(sessionKey)) throw new ArgumentNullException("sessionKey");
            // Length must be 16 to 32 characters inclusive; a 16-character key yields a
            // 19-character message.
            if (sessionKey.Length < 16 || sessionKey.Length > 32) {
                throw new ArgumentOutOfRangeException("Session key must be between 16 and 32 characters in length");
            }

            var builder = new MsrLib.ByteArrayBuilder(messageEncoding);

            builder.Append("03.").Append(sessionKey);

            return builder.ToByteArray();
        }
    }
}
