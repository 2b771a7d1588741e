using System;

namespace MsrLib
{
    /// <summary>
    /// Optimization of 10^X for EMV V/SDA scale factor calculations.
    /// </summary>
    internal static class PowersOf10
    {
        /// <summary>
        /// Exponents 0 to 3 come from the table; anything else, including negatives, goes through
        /// Math.Pow.
        /// </summary>
        static readonly decimal[] ExponentDivisors = { 1M, 10M, 100M, 1000M };

        /// <summary>
        /// Optimization of 10^X for small integer powers.
        /// </summary>
        /// <param name="exponent">exponent to raise ten by</param>
        /// <returns>10^exponent</returns>
        public static decimal Get(int exponent)
        {
            if (exponent >= 0 && exponent < ExponentDivisors.Length)
                return ExponentDivisors[exponent];

            // Converting through double can give inexact decimal values for large or negative
            // exponents.
            return (decimal)Math.Pow(10, exponent);
        }
    }
}
