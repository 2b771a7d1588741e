using System.Collections.Generic;
using System;
using System.Collections;
using System.Text;

namespace MiscUtil
{
	/// <summary>
	/// Provides support methods implementing named format items for interpreting keys in a dictionary.
	/// <para/>
	/// You simply specify a dictionary with the values in of the format
	/// <c>"{key}"</c> or <c>"{key:P}" where key is the key in the dictionary
	/// and P is the formatting specifier as defined in String.Format</c> {0:P} has its usual meaning.
	/// </summary>
	/// <example>
	/// An example of using this code is:
	/// <code>
	/// class Test {
	///		static void Main(string[] args) {
	///			System.Collections.Hashtable arguments = new System.Collections.Hashtable();
	///			arguments.Add("name", "John Smith");
	///			arguments.Add("age", 30.5);
	///			string result = FormatStringDictionary.Format("My name is {name} and I'm {age:F0} yrs old!", arguments);
	///			System.Console.WriteLine(result);
	///		}
	/// }
	/// </code>
	/// </example>
	public static class FormatStringDictionary
	{
        struct FormatAndArgs {
            public string FormatString;
            public object[] Arguments;
            
            public FormatAndArgs(string formatString, object[] args) {
                FormatString = formatString;
                Arguments = args;
            }
        }

        static int get_varname_end(string format, int start) {
            for (; start < format.Length; ++start) {
                char ch = format[start];
                if (ch == ':' || ch == ',') {
                    return start;
                } else if (ch == '}') {
                    // A doubled "}}" inside a name is skipped as an escape and does not end the
                    // name.
                    if (start < format.Length - 1 && format[start + 1] == '}') {
                        ++start;
                    } else {
                        return start;
                    }
                }
            }
            // Reached when the format ends inside "{name" with no ':', ',' or '}'.
            throw new InvalidOperationException("Invalid format string (unclosed '{')");
        }

        static FormatAndArgs GetFormatAndArgs(string format, IDictionary dict) {
            StringBuilder fmtsb = new StringBuilder(format.Length);
            List<object> args = new List<object>();
            // Each {name} is rewritten to a positional index. For example, "{name} is {age:F0}"
            // becomes "{0} is {1:F0}" with arguments [dict["name"], dict["age"]].
            for (int fmtpos = 0; fmtpos < format.Length; ++fmtpos) {
                char ch = format[fmtpos];
                if (ch == '{') {
                    fmtsb.Append('{');
                    ++fmtpos;
                    if (fmtpos >= format.Length)
                        throw new InvalidOperationException("Invalid format string (dangling '{')");
                    // "{{" is copied through unchanged so that string.Format still reads it as a
                    // literal brace.
                    if (format[fmtpos] == '{') {
                        fmtsb.Append('{');
                        continue;
                    }
                    int fmtvarend = get_varname_end(format, fmtpos);
                    string varname = format.Substring(fmtpos, fmtvarend - fmtpos);
                    // Every occurrence gets a new index even when the name repeats, so "{a}{a}"
                    // gives "{0}{1}".
                    fmtsb.Append(args.Count.ToString());
                    // The dictionary indexer decides what a missing key gives; a Hashtable returns
                    // null, which string.Format renders as empty.
                    args.Add(dict[varname]);
                    fmtpos = fmtvarend;
                    // Passing ':', ',' or '}' to the append below keeps any alignment and format
                    // specifier in place.
                    ch = format[fmtpos];
                }
                fmtsb.Append(ch);
            }
            return new FormatAndArgs(fmtsb.ToString(), args.ToArray());
        }

        public static string Format(string format, IDictionary dict) {
            FormatAndArgs f = GetFormatAndArgs(format, dict);
            return string.Format(f.FormatString, f.Arguments);
        }

		public static string Format(IFormatProvider fmtprov, string format, IDictionary dict) {
			FormatAndArgs f = GetFormatAndArgs(format, dict);
			return string.Format(fmtprov, f.FormatString, f.Arguments);
		}
    }
}
