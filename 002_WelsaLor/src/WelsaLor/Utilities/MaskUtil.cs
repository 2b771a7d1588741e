using System.Linq;
using System.Text;

namespace WelsaLor.Utilities
{
    public static class MaskUtil
    {
        /// <summary>
        /// Argument order differs from the full overload; this one always returns the input
        /// unchanged when it is too short.
        /// </summary>
        public static string GetMaskedPan(string mpan, char maskChar, int prelen, int postlen)
        {
            return GetMaskedPan(mpan, prelen, postlen, maskChar, false);
        }

        /// <summary>
        /// Masks all but the last 4 digits, as printed on receipts.
        /// </summary>
        public static string GetMaskedPan(string mpan, char maskChar)
        {
            return GetMaskedPan(mpan, 0, 4, maskChar, false);
        }


        /// <summary>
        /// Returns a "masked" Pan with the number of digits shows being determined by prelen and postlen.
        /// </summary>
        /// <param name="mpan">The Pan to use as input</param>
        /// <param name="prelen">The # of digits to show at the beginning</param>
        /// <param name="postlen">The # of digits to show at the end</param>
        /// <param name="maskChar">character to mask obsconded data with</param>
        /// <param name="returnErrorIfNtoMasking">return "ERROR" instead of the input when it is too short to mask</param>
        public static string GetMaskedPan(string mpan, int prelen, int postlen, char maskChar = '*', bool returnErrorIfNtoMasking = false)
        {
            // The length check also covers prelen + postlen equal to the length, which masks zero
            // characters, e.g. "1234" with 2 and 2 gives "1234".
            if (mpan == null || mpan.Length < (prelen + postlen))
            { // Modify to Error if Specified
                if (returnErrorIfNtoMasking)
                {
                    return "ERROR";
                }
                else
                {
                    return mpan;
                }
            }
            StringBuilder sb = new StringBuilder(mpan.Length);

            if (prelen > 0)
                sb.Append(mpan.Substring(0, prelen));

            // Example: "4111111111111111" with prelen 6 and postlen 4 gives "411111******1111".
            sb.Append(maskChar, mpan.Length - (prelen + postlen));

            if (postlen > 0)
                sb.Append(mpan.Substring(mpan.Length - postlen, postlen));

            return sb.ToString();
        }
    }
}
