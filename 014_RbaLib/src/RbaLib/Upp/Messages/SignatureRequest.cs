using System.Text;
using MsrLib;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Request to capture a signature.
    /// </summary>
    internal static class SignatureRequest {
        #region Internal Functions

        /// <summary>
        /// Serialize the signature request message.
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="promptIndex">Prompt index</param>
        /// <param name="formName">Form name</param>
        /// <returns>Encrypted data</returns>
        public static byte[] Serialize(Encoding messageEncoding, string promptIndex, string formName) {
            // Capacity is "20." plus the separator (4) plus both strings; a null prompt or form
            // name throws here.
            var builder = new ByteArrayBuilder(messageEncoding, 4 /* Prefix size */ + 
                            promptIndex.Length + formName.Length);
            // The separator is always written, so an empty form name still ends the message with
            // 0x1C.
            builder.Append("20.").Append(promptIndex).Append('\u001C').Append(formName);

            return builder.ToByteArray();
        }
        #endregion
    }
}
