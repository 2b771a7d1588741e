using System;
using System.Linq;
using System.Text;
using WelsaLor.Utilities;

namespace WelsaLor
{
    /// <summary>
    /// Contains methods for generating fake responses to transactions for test and simulation purposes.
    /// In the real world there is no fake transaction processor.
    /// </summary>
    class MockTransactionProcessor
    {
        private static readonly string Base36 = @"0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Builds a 32-character id: "0006", six random base-36 characters, "000", then 19 random
        /// characters to fill the length.
        /// </summary>
        private static string GenerateFakeRequestId()
        {
            const int length = 32;

            // A new Random per call is seeded from the clock, so two calls close together can give
            // the same id.
            Random r64 = new Random();

            StringBuilder sb = new StringBuilder(length);
            sb.Append("0006");
            // next 6 characters
            for (int i = 0; i < 6; ++i)
            {
                sb.Append(Base36[r64.Next(Base36.Length)]);
            }
            // serial number is hard coded to "000"
            sb.Append("000");
            // padding (if needed)
            while (sb.Length < length)
            {
                sb.Append(Base36[r64.Next(Base36.Length)]);
            }

            return sb.ToString();
        }

        private static string GenerateFakeCardNumber()
        {
            // For the card numbers, we'll generate the first 4 and last 4, then fill
            // with placeholders. That will make it easier to see when the clerk sees
            // a card in the scroll area, when a specific value should travel though Synolix
            // and be displayed, and when the "should be scrubbed" value is logged.
            Random rand = new Random();

            StringBuilder sb = new StringBuilder(16);

            // First digit is 3, 4 or 5; a 3 gives 15 digits, the rest 16.
            int firstDigit = rand.Next(3, 6);
            int count;
            if (firstDigit == 3)
                count = 15;
            else
                count = 16;

            sb.Append((char)('0' + firstDigit));
            for (int i = 0; i < 3; i++)
                sb.Append(Base36[rand.Next(10)]);

            // Only the first four and last four are digits, the middle is X: 15 digits gives 7
            // X's, 16 gives 8.
            sb.Append('X', count - 8);

            for (int i = 0; i < 4; i++)
                sb.Append(Base36[rand.Next(10)]);

            return sb.ToString();
        }

        // Note this thing (a) must be repeatable, (b) must be distributed well, in terms of odd/even, high/low, 00/99 etc.
        // This is accomplished by the % 100 followed by / 25 in the code.
        // Also we can handle resolution down to the penny (in fact, the bank rounds)
        // so our factor is about 4 (4*25 = 100, which is our up-to-a-dollar component)
        public static TransactionResponse DoFakeTransaction(TransactionRequest treq)
        {
            // Scales the amount to minor units and keeps the last two, so 12.34 gives 1234 and
            // then 34, and 34 / 25 makes case 1, reject.
            int lastTwoDigitsOfDollarAmount = (int)(treq.TransactionAmount * CurrencySupport.GetValue(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits)) % 100;
            // 0-24 approves, 25-49 rejects, 50-74 is an edit error, 75-99 a failure; 99 in
            // particular is a timeout with no request id.
            int big = lastTwoDigitsOfDollarAmount / 25;
            // Fixed balance for partial approvals: 40.10 gets 25.00 and balance 0, while 10.10
            // gets 10.10 and balance 14.90.
            decimal balance = 25.00m;

            TransactionResponse retval = new TransactionResponse();
            retval.RequestId = GenerateFakeRequestId();

            switch (big)
            {
                case 0:
                    retval.ApprovalCode = "123ABC";
                    retval.CardTypeCode = 0;
                    retval.Decision = "A";
                    retval.ErrorCode = "P00";
                    retval.Message = "APPROVED";
                    retval.MaskedCardNumber = GenerateFakeCardNumber();
                    // Cents 0-19 approve the full amount and leave AccountBalance unset.
                    if (lastTwoDigitsOfDollarAmount < 20)
                    {
                        // Approve the full amount, regardless of balance.
                        retval.ApprovedAmount = treq.TransactionAmount;
                    }
                    else if (treq.TransactionAmount > balance)
                    {
                        // Approve only the account balance if the request is
                        // for a higher amount than the account balance.
                        retval.ApprovedAmount = balance;
                        retval.AccountBalance = 0.00m;
                    }
                    else
                    {
                        // Just approve the full amount, and the balance shifts accordingly.
                        retval.ApprovedAmount = treq.TransactionAmount;
                        retval.AccountBalance = balance - treq.TransactionAmount;
                    }
                    break;

                case 1: // Hard-reject
                    retval.Decision = "R";
                    retval.ErrorCode = "P05";
                    retval.Message = "DO NOT HONOR";
                    break;

                case 2: // Edit-reject
                    retval.Decision = "E";
                    retval.ErrorCode = "F101";
                    retval.Message = "Invalid fields in request";
                    break;

                case 3: // Failure - comm failure or timeout
                    retval.Decision = "F";
                    retval.Message = "FAILURE";
                    if (lastTwoDigitsOfDollarAmount == 99)
                    {
                        retval.ErrorCode = "F149"; // HOST TRANSACTION TIMEOUT
                        retval.RequestId = null;
                    }
                    else
                    {
                        retval.ErrorCode = "F151"; // HOST COMMUNICATION FAILURE
                    }
                    break;

                default:
                    // Only reached if the scaled amount is negative, since % then keeps the sign.
                    throw new Exception(string.Format("I divided a number 0-99 ({0}) by 25 and the result was not 0, 1, 2, or 3: {1}", lastTwoDigitsOfDollarAmount, big));
            }

            return retval;
        }
    }
}
