using System;
using System.Globalization;

namespace WelsaLor.Utilities
{
    public static class ParseUtil
    {
        /// <summary>
        /// Drops the trailing zeros of a decimal fraction, and the point when nothing is left
        /// after it: "12.50" gives "12.5", "12.00" gives "12"; a number without a point is
        /// unchanged.
        /// </summary>
        public static string RemoveTrailingZero(this string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf('.') < 0)
                return value;
            return value.TrimEnd('0').TrimEnd('.');
        }

        /// <summary>
        /// A time span ("1:30:00", "00:15") or a time of day ("12:00 AM", "11:30 PM"), which
        /// gives its time since midnight; anything else throws FormatException.
        /// </summary>
        public static TimeSpan SmartParseTime(string value)
        {
            TimeSpan span;
            if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out span))
                return span;
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault).TimeOfDay;
        }
    }
}
