namespace WelsaLor.Utilities
{
	using System;

	/// <summary>
	/// This class scrubs (susbtitutes XXXX-es for card numbers in XML messages
	/// </summary>
	public class Scrubber
	{
		/// <summary>
		/// Scrubs a message to be logged by suspending the sensitve part (account number) with X's.
		/// </summary>
		/// <param name="input">Message to scrub</param>
		/// <param name="cardField">Which field contains account number</param>
		/// <returns></returns>
		public static string Scrub(string input, string cardField)
        {
            return Scrub(input, cardField, null);
        }

        /// <summary>
        /// Scrubs a message to be logged by suspending the sensitve part (account number) with X's.
        /// </summary>
        /// <param name="input">Message to scrub</param>
        /// <param name="cardField">Which field contains account number</param>
        /// <returns></returns>
        public static string Scrub(string message, string cardField, string cvvField)
        {
            // cardField must include the opening tag text, because the number is taken from right
            // after it up to the next "</".
            int cardNumberStart = message.IndexOf(cardField);
            if (cardNumberStart >= 0)
            {
                cardNumberStart += cardField.Length;
                int cardNumberEnd = message.IndexOf("</", cardNumberStart);
                // Shorter values, or a missing "</", leave the message unchanged. For example,
                // 4111111111111111 becomes 411111XXXXXX1111: always six X's before the last 4,
                // keeping up to the first 6 so that at least six digits are hidden.
                if (cardNumberEnd - cardNumberStart >= 10)      // For security, card number must contain at least 10 digits
				{
					string accountNumber = message.Substring(cardNumberStart, cardNumberEnd - cardNumberStart);
					int leadingDigits = Math.Min(6, accountNumber.Length - 10);
					message = message.Substring(0, cardNumberStart) + accountNumber.Substring(0, leadingDigits) + "XXXXXX" + accountNumber.Substring(accountNumber.Length - 4) + message.Substring(cardNumberEnd);
				}
            }

            if (!string.IsNullOrEmpty(cvvField))
            {
                int cvvNumberStart = message.IndexOf(cvvField);
                if (cvvNumberStart >= 0)
                {
                    // The search starts at the field itself. Everything up to the next "</" is
                    // replaced with cvvField + "XXX", so the CVV length is hidden.
                    int cvvNumberEnd = message.IndexOf("</", cvvNumberStart);
                    if (cvvNumberEnd > 0)
                    {
                        message = message.Substring(0, cvvNumberStart) + cvvField + "XXX" + message.Substring(cvvNumberEnd);
                    }
                }
            }

            return message;
        }

        /// <summary>
        /// Keeps the first character and the last four before '=', plus four characters after it,
        /// and zeroes the rest. For example, 4111111111111111=1234567 becomes
        /// 4000000000001111=1234000. Without '=', the whole string is treated as the number.
        /// </summary>
        public static string MaskTrack2(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            int equalsIndex = s.IndexOf('=');
            if (equalsIndex < 0)
                equalsIndex = s.Length;
            var chars = s.ToCharArray();
            const char zero = '0';
            for (int i = 1; i < equalsIndex - 4; i++)
                chars[i] = zero;
            int offset = equalsIndex + 5;
            while (offset < chars.Length)
                chars[offset++] = zero;
            return new string(chars);
        }
	}
}
