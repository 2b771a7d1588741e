/*
 * Builds the Set Payment Type request: the text "04.", a force flag and the payment type
 * character, with an optional amount. SetPaymentTypeResponse parses the device's reply.
 */
using System.Text;
using RbaLib.Upp.Enums;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Set the payment type.
    /// </summary>
    internal static class SetPaymentTypeRequest {
        public static byte[] Serialize(Encoding messageEncoding, bool forcePaymentType, UppPaymentType paymentType, decimal paymentAmount) {
            MsrLib.ByteArrayBuilder builder = new MsrLib.ByteArrayBuilder(messageEncoding);
            builder.Append("04.");
            // A true forcePaymentType is sent as "0" and false as "1".
            builder.Append(forcePaymentType ? "0" : "1");
            builder.Append((char)paymentType);
            // The amount becomes whole cents, truncated by the int cast and padded to at least
            // three digits. For example, 12.34 gives "1234" and 0.05 gives "005".
            builder.Append(((int)(paymentAmount * (decimal)100)).ToString("D3"));
            
            return builder.ToByteArray();
        }
        public static byte[] Serialize(Encoding messageEncoding, bool forcePaymentType, UppPaymentType paymentType) {
            MsrLib.ByteArrayBuilder builder = new MsrLib.ByteArrayBuilder(messageEncoding);
            builder.Append("04.");
            builder.Append(forcePaymentType ? "0" : "1");
            builder.Append((char)paymentType);
            return builder.ToByteArray();
        }
    }
}
