/*
 * Builds the numeric ("21.") and alpha ("27.") input request messages. Both share one layout
 * produced by the private Serialize: prefix, mask character, two-digit minimum and maximum
 * lengths, prompt text, then optional separator-delimited format text and custom form. Limits and
 * defaults are applied to the options while writing. The format and form fields are left off
 * entirely when both are empty.
 */
using System;
using System.Text;
using MsrLib;

namespace RbaLib.Upp.Messages
{
    internal static class NumericAlphaInputRequest
    {
        private const string NumericInputPrefix = "21.";

        private const string AlphaInputPrefix = "27.";

        /// <summary>
        /// Upper bound for both input length fields, which are written as two digits.
        /// </summary>
        private const int PromptMaximumLength = 40;

        public static byte[] SerializeNumericInput(Encoding messageEncoding, UserInputOptions options)
        {
            return Serialize(messageEncoding, NumericInputPrefix, options);
        }

        public static byte[] SerializeAlphaInput(Encoding messageEncoding, UserInputOptions options)
        {
            return Serialize(messageEncoding, AlphaInputPrefix, options);
        }

        private static byte[] Serialize(Encoding messageEncoding, string prefix, UserInputOptions options)
        {
            var builder = new ByteArrayBuilder(messageEncoding);
            builder.Append(prefix);

            // A mask character of 0 is written as '0'. Control characters, values above 255 and
            // '0' itself become '*', since '0' is what the no-mask case writes.
            char char1 = options.MaskCharacter;
            if (char1 != 0)
            {
                if (char1 < 32 || char1 > 255 || char1 == '0')
                {
                    char1 = '*';
                }
                builder.Append(char1);
            }
            else
            {
                builder.Append('0');
            }

            int i;
            // A non-positive minimum becomes 0, but a minimum above 40 throws rather than being
            // clamped.
            if (options.MinInputLength <= 0)
            {
                i = 0;
            }
            else
            {
                if (options.MinInputLength > PromptMaximumLength)
                {
                    throw new NotSupportedException(string.Format("UPP input length is limited to {0} characters", PromptMaximumLength));
                }
                i = options.MinInputLength;
            }
            builder.Append(i.ToString("00"));

            int j;
            // The maximum is clamped instead: zero, negative and over-40 values all become 40.
            // Example: a minimum of 4 and a maximum of 0 are written as "04" then "40".
            if (options.MaxInputLength <= 0)
            {
                j = PromptMaximumLength;
            }
            else if (options.MaxInputLength > PromptMaximumLength)
            {
                j = PromptMaximumLength;
            }
            else
            {
                j = options.MaxInputLength;
            }
            builder.Append(j.ToString("00"));

            string prompt, promptText, formText;
            // The prompt code chosen here is written only as the default format text further down;
            // the prompt text is what follows the lengths.
            switch (options.Prompt)
            {
                case UserInputPrompt.Cashback:
                    prompt = "25";
                    promptText = "16";
                    break;
                case UserInputPrompt.Tip:
                    prompt = "3";
                    promptText = "351";
                    break;
                // A custom prompt leaves the prompt code empty, so with a default format no format
                // field is produced.
                case UserInputPrompt.Custom:
                    prompt = "";
                    promptText = options.CustomPrompt;
                    break;
                default:
                    throw new NotSupportedException("Unsupported prompt: " + options.Prompt);
            }
            builder.Append(promptText);

            switch (options.Format)
            {
                case UserInputFormat.Currency:
                    formText = "3";
                    break;
                case UserInputFormat.Freeform:
                    formText = string.Empty;
                    break;
                case UserInputFormat.Custom:
                    formText = options.CustomFormat;
                    break;
                default:
                    formText = prompt;
                    break;
            }
            // With neither format text nor a custom form, the message ends after the prompt text,
            // with no trailing separator.
            if (string.IsNullOrEmpty(formText) && string.IsNullOrEmpty(options.CustomForm))
            {
                return builder.ToByteArray();
            }
            // If only a custom form is given, this writes an empty format field so the custom form
            // still lands in the field after it.
            builder.Append(Request.RequestDataSeparator).Append(formText);

            if (!string.IsNullOrEmpty(options.CustomForm))
            {
                builder.Append(Request.RequestDataSeparator).Append(options.CustomForm);
            }

            return builder.ToByteArray();
        }
    }
}
