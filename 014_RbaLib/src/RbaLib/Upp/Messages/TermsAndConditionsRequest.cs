/*
 * Builds the outgoing "25." request. It writes the prefix, then '1' or '0' for the signature flag,
 * the prompt, a field separator, the signature prompt, another separator and the form name. The
 * four-argument overload passes an empty signature prompt.
 */
using MsrLib;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    internal static class TermsAndConditionsRequest
    {
        public static byte[] Serialize(System.Text.Encoding messageEncoding, bool promptSignature,
                                       string customPrompt, string customForm)
        {
            return Serialize(messageEncoding, promptSignature, customPrompt, customForm, string.Empty);
        }


        public static byte[] Serialize(System.Text.Encoding messageEncoding, bool promptSignature,
                                       string customPrompt, string customForm, string signaturePrompt)
        {
            var builder = new ByteArrayBuilder(messageEncoding);
            // A null prompt becomes "1", while a null signature prompt or an empty form becomes
            // empty. Both separators are always written, so a signature with prompt "P" and form
            // "F" gives "25.1P<FS><FS>F".
            builder.Append("25.").Append(promptSignature ? "1" : "0").Append(
                customPrompt ?? "1").Append(Utils.UppDataFs).Append(signaturePrompt ?? string.Empty)
                .Append(Utils.UppDataFs).Append(!string.IsNullOrEmpty(customForm) ? customForm : string.Empty);
            return builder.ToByteArray();
        }
    }
}
