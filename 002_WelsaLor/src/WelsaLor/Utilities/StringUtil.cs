namespace WelsaLor.Utilities
{
    public static class StringUtil
    {
        /// <summary>
        /// The first count characters, or the whole string when it is shorter.
        /// </summary>
        public static string Left(string s, int count)
        {
            if (s == null || s.Length <= count)
                return s;
            return s.Substring(0, count);
        }

        /// <summary>
        /// The last count characters, or the whole string when it is shorter.
        /// </summary>
        public static string Right(string s, int count)
        {
            if (s == null || s.Length <= count)
                return s;
            return s.Substring(s.Length - count);
        }

        /// <summary>
        /// Keeps at most maxLength characters, taken from the right.
        /// </summary>
        public static string LimitStringRight(string s, int maxLength)
        {
            return Right(s, maxLength);
        }

        public static string Reverse(this string s)
        {
            return StringEx.Reverse(s);
        }

        /// <summary>
        /// The first count bytes as text.
        /// </summary>
        public static string GetString(this byte[] bytes, int count)
        {
            return StringEx.GetString(bytes, count);
        }
    }
}
