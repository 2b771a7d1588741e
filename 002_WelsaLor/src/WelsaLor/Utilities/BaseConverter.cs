/*
 * Converts digit strings between bases of up to 62 by reading them into a BigInteger and writing
 * them out again, with optional left padding with zeros. ToRequestId and ToOperaUniqueId fix the
 * base pair and the pad width.
 */
using System;
using System.Numerics;

namespace WelsaLor.Utilities
{
    public class BaseConverter
    {
        /// <summary>
        /// A digit's value is its position in this string, so case matters: 'A' is 10 and 'a' is
        /// 36.
        /// </summary>
        private static readonly string ConvertChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        static readonly int RequestIdLen = 32;
        static readonly int UniqueIdLen = 30;


        public static string Convert(int inBase, int outBase, string input, int padTo=0)
        {
            BigInteger intermediate = 0;
            for(int i = 0; i < input.Length; i++)
            {
                intermediate *= inBase;
                intermediate += ConvertChars.IndexOf(input[i]);
            }
            return Convert(intermediate, outBase, padTo);
        }

        private static string Convert(BigInteger value, int outBase, int padTo = 0)
        {
            var sb = new System.Text.StringBuilder();
            do
            {
                BigInteger mod;
                value = BigInteger.DivRem(value, outBase, out mod);
                sb.Append(ConvertChars[(int)mod]);
            }
            while (value != 0);

            // Digits are collected least significant first, so the zeros appended here end up in
            // front after the reversal. For example, 255 to base 16 with padTo 4 builds "FF00" and
            // returns "00FF".
            while (sb.Length < padTo)
                sb.Append('0');

            return sb.ToString().Reverse();

        }

        public static string Convert(long value, int outBase, int padTo = 0)
        {
            return Convert((BigInteger)value, outBase, padTo);
        }

        public static string ToRequestId(string src)
        {
            return Convert(62, 36, src, RequestIdLen);


        }

        public static string ToOperaUniqueId(string src)
        {
           return Convert(36, 62, src, UniqueIdLen);
        }


    }
}
