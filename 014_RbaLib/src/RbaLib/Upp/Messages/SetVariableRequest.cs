/*
 * Builds "28.", then "1" if a response is wanted or "9" if not, a '0', the variable ID padded to
 * six digits, and finally the value.
 */
using System.Text;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Set variable request.
    /// </summary>
	internal static class SetVariableRequest {
        public static byte[] Serialize(Encoding messageEncoding, Enums.UppVariableId id, string value, bool responseRequired) {
            MsrLib.ByteArrayBuilder builder = new MsrLib.ByteArrayBuilder(messageEncoding);
            builder.Append("28.");
            builder.Append(responseRequired ? "1" : "9");
            builder.Append('0');
            // An ID of 104 is written as "000104".
            builder.Append(((int)id).ToString("D6"));
            builder.Append(value);
            return builder.ToByteArray();
        }
    }
}
