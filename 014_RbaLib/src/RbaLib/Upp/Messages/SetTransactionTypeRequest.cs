/*
 * Builds the Set Transaction Type request as "14." plus the enum's number in at least two digits,
 * so a value of 1 gives "14.01".
 */
using System.Text;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Set the transaction type.
    /// </summary>
    internal static class SetTransactionTypeRequest {
        public static byte[] Serialize(Encoding messageEncoding, UppTransactionType transactionType) {
            var builder = new MsrLib.ByteArrayBuilder(messageEncoding);

            builder.Append("14.").Append(((int)transactionType).ToString("D2"));

            return builder.ToByteArray();
        }
    }
}
