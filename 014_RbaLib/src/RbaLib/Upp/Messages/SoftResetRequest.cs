/*
 * Builds the Soft Reset request as "15." followed by the reset type number in decimal without
 * padding, so CancelTransaction gives "15.9".
 */
using System;
using System.Text;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Soft reset message.
    /// </summary>
    internal static class SoftResetRequest {
        public enum SoftResetType {
            /// <summary>
            /// Marked obsolete as an error, so any code that uses StopAction fails to compile.
            /// </summary>
            [Obsolete("No longer supported for UPP, per Ingenico", true)]
            StopAction = 6, // 0x06
            ClearLineItem = 8, // 0x08
            CancelTransaction = 9, // 0x09
        }

        public static byte[] Serialize(Encoding messageEncoding, SoftResetType resetType) {
            var builder = new MsrLib.ByteArrayBuilder(messageEncoding);

            builder.Append("15.").Append(((int)resetType).ToString());

            return builder.ToByteArray();
        }
    }
}
