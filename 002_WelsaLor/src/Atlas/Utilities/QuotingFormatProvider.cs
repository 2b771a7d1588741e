using System;

namespace Atlas.Utilities
{
    /// <summary>
    /// Formats as usual, and adds the "Q" format: the value in double quotes, or (null).
    /// </summary>
    public sealed class QuotingFormatProvider : IFormatProvider, ICustomFormatter
    {
        public static readonly QuotingFormatProvider Instance = new QuotingFormatProvider();

        public object GetFormat(Type formatType)
        {
            return formatType == typeof(ICustomFormatter) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (format == "Q")
                return arg == null ? "(null)" : "\"" + arg + "\"";
            var formattable = arg as IFormattable;
            if (formattable != null)
                return formattable.ToString(format, null);
            return arg == null ? string.Empty : arg.ToString();
        }
    }
}
