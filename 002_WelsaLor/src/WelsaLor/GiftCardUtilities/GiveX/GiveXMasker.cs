/*
 * Masks GiveX card numbers for display and decides, for a given reply, whether masking applies.
 * MaskCardNumber first drops any magnetic-stripe data after '='. It then picks one of two layouts,
 * depending on whether the number starts with one of the GiveX IIN prefixes from GiveXUtilities.
 * Both layouts keep the input's length. ShouldMaskCardNumber returns true for accepted decisions.
 * For any other decision it checks the processor response code against the print codes loaded by
 * GixexErrorCodeManager.
 */
using MsrLib.Logging;
using WelsaLor.Utilities;
using System;
using System.Linq;
using System.Text;

namespace WelsaLor.GiftCardUtilities.GiveX
{
    public class GiveXMasker : IGiftCardMasker
    {
        public string MaskCardNumber(string unmasked)
        {
            //Strip the magic stripe data at this point
            int eqPos = unmasked.IndexOf('=');
            // Example: "6036281234567890123=2512" becomes "6036281234567890123".
            if (eqPos >= 0)
                unmasked = unmasked.Substring(0, eqPos);

            var isIINPrefixed = GiveXUtilities.GivexIsoIin.Any(x => unmasked.StartsWith(x));
            if (isIINPrefixed)
            {
                return IinPrefixedGivexNumber(unmasked, 'X');
            }

            return NonIinGivexNumber(unmasked, 'X');
        }

        public bool ShouldMaskCardNumber(IMsrLogger logger, string decision, Freeway.Clients.SoapWebReference.ReplyMessage reply)
        {
            if (decision != LaneValues.ACCEPT && decision != LaneValues.A)
            {
                var errorCodes = GixexErrorCodeManager.GetPrintErrorCodes(logger);
                // A missing ccAuthReply gives a null code. The loaded list never contains null, so
                // this returns false.
                return errorCodes.ShouldPrint(reply.ccAuthReply?.processorResponseCode);
            }

            return true;
        }

        /// <summary>
        /// Keeps the 6-digit IIN, masks the next 5, keeps the rest except the last digit, and masks
        /// that. Example: "6036281234567890123" (19 digits) becomes "603628XXXXX6789012X". The
        /// input must be at least 12 characters, or Append throws ArgumentOutOfRangeException.
        /// </summary>
        static private string IinPrefixedGivexNumber(string accountNumber, char mask)
        {
            StringBuilder maskedAccountNumber = new StringBuilder();

            //Append iin
            maskedAccountNumber.Append(accountNumber, 0, 6);
            //Mask the 5 digits after the iin
            maskedAccountNumber.Append(mask, 5);
            //append from 12th digit till the second last
            maskedAccountNumber.Append(accountNumber, 11, accountNumber.Length - 12);
            //Mask last digit
            maskedAccountNumber.Append(mask, 1);

            return maskedAccountNumber.ToString();
        }

        /// <summary>
        /// Masks the first 5 characters and the last one, and keeps the middle. Example:
        /// "1234567890" becomes "XXXXX6789X". The input must be at least 6 characters long.
        /// </summary>
        static private string NonIinGivexNumber(string accountNumber, char mask)
        {
            StringBuilder maskedAccountNumber = new StringBuilder();

            // mask first 5 digits
            maskedAccountNumber.Append(mask, 5);
            maskedAccountNumber.Append(accountNumber, 5, accountNumber.Length - 6);
            // mask last digit
            maskedAccountNumber.Append(mask, 1);

            return maskedAccountNumber.ToString();
        }
    }
}
