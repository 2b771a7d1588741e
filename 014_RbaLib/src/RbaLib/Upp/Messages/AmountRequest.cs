/*
 * Builds the 13.x amount message. Each amount is scaled to minor units by the currency exponent
 * and checked against a 12-digit limit before any bytes are written. The next amount and the
 * cashback are appended behind their own separators, and only when they are positive.
 */
using System;
using System.Text;
using MsrLib;

namespace RbaLib.Upp.Messages
{
    static class AmountRequest
    {
        public static byte[] Serialize(Encoding messageEncoding, decimal currentAmount, decimal nextAmount, decimal cashback, int currencyExponent)
        {
            // Scaling happens before the size check and formatting. For example, with exponent 2
            // an amount of 12.34 becomes 1234, and {0:000} pads small values to three digits, so
            // 0.05 becomes 005.
            var powerFactor = PowersOf10.Get(currencyExponent);
            currentAmount *= powerFactor;
            nextAmount *= powerFactor;
            cashback *= powerFactor;

            ThrowIfTooLarge(currentAmount);
            ThrowIfTooLarge(nextAmount);
            ThrowIfTooLarge(cashback);

            var builder = new ByteArrayBuilder(messageEncoding);

            builder.Append("13.");
            builder.Append(string.Format("{0:000}", currentAmount));

            if (nextAmount > 0)
            {
                builder.Append('\u001C');
                builder.Append(string.Format("{0:000}", nextAmount));
            }

            if (cashback > 0)
            {
                builder.Append('\u001D');
                builder.Append(string.Format("{0:000}", cashback));
            }

            return builder.ToByteArray();
        }

        private static void ThrowIfTooLarge(decimal val)
        {
            // A value of 10^12 or more would need 13 digits, so it is rejected before any message
            // bytes are built.
            if (val >= 1000000000000L)
            {
                throw new ArgumentOutOfRangeException("Value beyond 13.x capability to use", val.ToString());
            }
        }
    }
}
