using System;
using System.Collections.Generic;
using System.Text;

namespace Atlas.PalEngine
{
    /// <summary>
    /// Turns a format string with named fields, such as "{name,5:x}", into an indexed one for
    /// string.Format, taking each value from a dictionary by field name.
    /// </summary>
    internal static class StringReplacer
    {
        /// <summary>
        /// Returns index of a dictionary key name end in a format string starting
        /// with character at specified index.
        /// </summary>
        /// <param name="format">A format string.</param>
        /// <param name="start">Index of a character where key name starts (in format string).</param>
        /// <returns></returns>
        private static int get_varname_end(
            string format,
            int start
            )
        {
            // Stops at the first ':' or ',' or lone '}' after the name; a doubled "}}" is skipped
            // as part of the name.
            for ( ; start < format.Length; start++)
            {
                var ch = format[start];

                if (ch == ':' || ch == ',')
                {
                    return start; // Precision or Alignment specified explicitly.
                }
                else if (ch == '}')
                {
                    if (start < format.Length - 1 && format[start+1] == '}')
                    {
                        // It's escaped '}'.
                        ++start;
                    }
                    else
                    {
                        return start;
                    }
                }
            }

            throw new FormatException("Invalid format string (unclosed '{')");
        }

        private struct FormatAndArgs
        {
            public FormatAndArgs(string formatString, object[] args)
            {
                FormatString = formatString;
                Arguments = args;
            }
            public string FormatString;
            public object[] Arguments;
        }

        /// <summary>
        /// Each field gets a new index in order of appearance, so a name used twice is looked up
        /// twice and becomes two arguments. Example: "{b} {a} {b}" becomes "{0} {1} {2}" with args
        /// [dict["b"], dict["a"], dict["b"]].
        /// </summary>
        private static FormatAndArgs GetFormatAndArgs(string format, System.Collections.IDictionary dict)
        {
            var modified_format = new StringBuilder(format.Length);
            var args = new List<object>();

            for (int i = 0; i < format.Length; i++)
            {
                var ch = format[i];

                if (ch == '{')
                {
                    // Replacement field. Problem here is that name of a field may be not at its index in format string.
                    // Need to call string.Format with proper order of arguments.
                    modified_format.Append('{'); // Append '{' first so we could check for escaped '{'.
                    ++i;
                    if (i >= format.Length)
                    {
                        throw new FormatException("Invalid format string (dangling '{')");
                    }
                    // A doubled "{{" is copied through unchanged so string.Format still reads it
                    // as a literal brace.
                    if (format[i] == '{')
                    {
                        // It's escaped '{'.
                        modified_format.Append('{');
                        continue;
                    }

                    // Throws FormatException when no closing '}' follows the name.
                    var varname_end = get_varname_end(format, i);
                    var varname = format.Substring(i, varname_end - i);
                    modified_format.Append(args.Count.ToString()); // Replace field name with index of a corresponding argument.

                    // Lookup follows the IDictionary indexer, so an absent key takes whatever that
                    // dictionary returns for it, and the index still advances.
                    args.Add(dict[varname]);

                    // Leaves i on the ':' or ',' or '}' that ended the name; it is appended below,
                    // so alignment and format specifiers pass through untouched.
                    i = varname_end;
                    ch = format[i];
                }

                modified_format.Append(ch);
            }

            return new FormatAndArgs(modified_format.ToString(), args.ToArray());
        }

        /// <summary>
        /// Field names are resolved against dict; escaped braces and specifiers keep string.Format
        /// rules.
        /// </summary>
        public static string Format(string format, System.Collections.IDictionary dict)
        {
            var fa = GetFormatAndArgs(format, dict);
            return string.Format(fa.FormatString, fa.Arguments);
        }

        public static string Format(System.IFormatProvider fmtprov, string format, System.Collections.IDictionary dict)
        {
            var fa = GetFormatAndArgs(format, dict);
            return string.Format(fmtprov, fa.FormatString, fa.Arguments);
        }
    }
}
