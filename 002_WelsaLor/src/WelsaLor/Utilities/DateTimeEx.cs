using System;
using System.Globalization;
using System.Xml;

namespace WelsaLor.Utilities
{
    public static class DateTimeEx
    {
        /// <summary>
        /// A date as the log writes it, "yyyy-MM-dd" or "yyyy-MM-dd HH:mm:ss.fff".
        /// </summary>
        public static DateTime StringToDate(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The date of an attribute or element; a missing one gives DateTime.MaxValue, which the
        /// log databases store as no date.
        /// </summary>
        public static DateTime XmlNodeToDate(XmlNode node)
        {
            if (node == null || string.IsNullOrEmpty(node.InnerText))
                return DateTime.MaxValue;
            return StringToDate(node.InnerText);
        }
    }
}
