using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Synolix.Util
{
    /// <summary>
    /// Log-safe text of "name=value" fields.
    /// </summary>
    public static class PrintableString2
    {
        static readonly Regex _field = new Regex(@"(?<name>[A-Za-z0-9_.]+)=(?<value>[^\s&;,]*)");

        /// <summary>
        /// Replaces the value of each named field with 'X's of the same length, e.g.
        /// "siteCode=ABC12" becomes "siteCode=XXXXX". With no names given every field is masked.
        /// </summary>
        public static string MaskFields(string text, string[] fieldNames = null)
        {
            if (String.IsNullOrEmpty(text))
                return text;
            return _field.Replace(text, m =>
                fieldNames == null || fieldNames.Contains(m.Groups["name"].Value, StringComparer.OrdinalIgnoreCase)
                    ? m.Groups["name"].Value + "=" + new string('X', m.Groups["value"].Length)
                    : m.Value);
        }
    }
}
