/*
 * Formats a string whose placeholders name dictionary keys, such as {user} or {count:D3}. Each
 * name is rewritten to a positional index and the result is passed to string.Format.
 * GetFormatAndArgs builds the rewritten format and its argument array together, calling
 * get_varname_end to find where each name stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Atlas.PalEngine
{
    /// <summary>
    /// The Python dictionary-based formatting method is easier to work with, but
    /// .NET no longer supports any sort of inline formatting string interpolation.
    /// Repair the damage by implementing it manually.
    /// </summary>
    internal static class StringReplacer
    {
        private struct FormatAndArgs
        {
            public string FormatString;
            public object[] Arguments;

            public FormatAndArgs(string formatString, object[] args)
            {
                this.FormatString = formatString;
                this.Arguments = args;
            }
        }

        /// <summary>
        /// Returns the index of the first ':', ',' or single '}' at or after start. A doubled '}}'
        /// is stepped over and stays part of the name; running off the end throws.
        /// </summary>
        private static int get_varname_end(string format, int start)
        {
            for (; start < format.Length; ++start)
            {
                char ch = format[start];
                if (ch == ':' || ch == ',')
                {
                    return start;
                }
                else if (ch == '}')
                {
                    if (start < format.Length - 1 && format[start+1] == '}')
                    {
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

        private static FormatAndArgs GetFormatAndArgs(string format, IDictionary dict)
        {
            StringBuilder fmt = new StringBuilder(format.Length);
            List<object> args = new List<object>();

            for (int i = 0; i < format.Length; i++)
            {
                char ch = format[i];
                if (ch == '{')
                {
                    fmt.Append('{');

                    // A '{' as the last character has no name after it and is rejected.
                    ++i;
                    if (i >= format.Length)
                        throw new FormatException("Invalid format string (dangling '{')");

                    // '{{' is an escaped brace. It is copied as '{{', so string.Format still sees
                    // a literal.
                    if (format[i] == '{')
                    {
                        fmt.Append('{');
                        continue;
                    }

                    int end = get_varname_end(format, i);
                    string varname = format.Substring(i, end-i);

                    // Each placeholder gets its own slot, so a name used twice is looked up twice.
                    // Example: "Hi {user}, {n:D3}" becomes "Hi {0}, {1:D3}" with arguments
                    // dict["user"] and dict["n"].
                    fmt.Append(args.Count);
                    args.Add(dict[varname]);

                    // Resumes at the terminator, which is appended below. Any format spec after
                    // ':' or ',' is then copied unchanged by the following iterations.
                    i = end;
                    ch = format[i];
                }
                fmt.Append(ch);
            }

            return new FormatAndArgs(fmt.ToString(), args.ToArray());
        }

        public static string Format(string format, IDictionary dict)
        {
            FormatAndArgs f = GetFormatAndArgs(format, dict);
            return string.Format(f.FormatString, f.Arguments);
        }

        public static string Format(IFormatProvider fmtprov, string format, IDictionary dict)
        {
            FormatAndArgs f = GetFormatAndArgs(format, dict);
            return string.Format(fmtprov, f.FormatString, f.Arguments);
        }
    }
}
