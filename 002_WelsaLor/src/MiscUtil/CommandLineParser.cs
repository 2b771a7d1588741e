using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace MiscUtil
{
	/// <summary>
	/// Parses command line arguments into a list of 'options' and 'arguments'.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The purpose of this class is to make it easy to parse
	/// command lines into two simple collections - one a list of arguments, and
	/// one a mapping from option name to option value. Options start with one
	/// or two leading hyphens.
	/// </para>
	/// </remarks>
	public sealed class CommandLineParser
	{
		/// <summary>
		/// The command line this CommandLineParser is based on. <para/>
		/// 
		/// This is the string passed to <see cref="CommandLineParser.Parse(string)"/>,
		/// or <see langword="null"/> if the parser was built from a pre-split array.
		/// </summary>
		public string OriginalCommandLine => _originalCommandLine;

		/// <summary>
		/// A mapping from option name to option value. If an option has no
		/// value, because the option is actually a flag, the value will be
		/// a special value, defined as Boolean_1, which is defined as a 
		/// valid integer
		/// </summary>
		/// <see cref="NameValueCollection"/>
		public NameValueCollection Options => this._options;

		/// <summary>
		/// The arguments to the program that are not options.
		/// </summary>
		/// <see cref="string"/>
		public string[] Arguments => this._args;

		/// <summary>
		/// The command line this CommandLineParser is based on.
		/// </summary>
		private readonly string _originalCommandLine;

		/// <summary>
		/// The arguments to the program that are not options.
		/// </summary>
		/// <see cref="string"/>
		private string[] _args;

		/// <summary>
		/// A mapping from option name to option value. If an option has no
		/// value, because the option is actually a flag, the value will be
		/// a special value, defined as Boolean_1, which is defined as a valid integer
		/// </summary>
		/// <see cref="NameValueCollection"/>
		private readonly NameValueCollection _options = new NameValueCollection();

		/// <summary>
		/// This creates and initializes a CommandLineParser from the command line 
		/// which was passed in. 
		/// <para/>
		/// 
		///	This constructor is private,
		/// because the programmer is supposed to use the Parse() subroutine. See
		/// the class summary for more details on what to do with this class.
		/// </summary>
		/// <param name="cmdline">The command line</param>
		/// <see cref="CommandLineParser"/>
		private CommandLineParser(string cmdline) {
			// A null command line marks a parser built from a pre-split array; SplitCommandLine
			// must not run in that case.
			this._originalCommandLine = cmdline;
		}

		/// <summary>
		/// This creates and initializes a CommandLineParser from the command line
		/// which was passed in. This is guranteed to return a non-<see langword="null"/> answer
		/// </summary>
		/// <param name="cmdline">The command line</param>
		/// <returns>A CommandLineParser</returns>
		/// <see cref="CommandLineParser"/>
		public static CommandLineParser Parse(string cmdline) {
			CommandLineParser p = new CommandLineParser(cmdline);

			// SplitCommandLine is a lazy iterator, so copying it into a list forces the whole
			// split to run before parsing starts.
			List<string> s = new List<string>(p.SplitCommandLine());

			p.DoParse(s.ToArray());

			return p;
		}

		/// <summary>
		/// Returns whether an option is <c>TRUE</c>. If the option
		/// is not specified, or if it is set to false, returns <c>FALSE</c>.
		/// <example>
		/// For example, if the option was defined as <c>-dosomething</c>
		/// or <c>--dosomething</c>:
		/// <code>
		/// if (clp.IsOptionTrue("dosomething")) {
		///		// Now we are doing something
		/// }
		/// </code>
		/// <para>
		/// If the option was defined as <c>-dosomething=1</c> this would
		/// return TRUE as well.
		/// </para>
		/// </example>
		/// </summary>
		/// <param name="key">The option key</param>
		/// <returns>Whether the option is <c>TRUE</c></returns>
		public bool IsOptionTrue(string key) {
			// Flags are stored as Boolean_1, so "-x", "--x" and "-x=1" all return true here, while
			// "-no-x" stores Boolean_0 and returns false.
			return "1".Equals(Options[key]);
		}

		/// <summary>
		/// This creates and initializes a CommandLineParser from the command line
		/// which was passed in. Generally, to use this method you would pass
		/// in the string array which was passed in from Main(). This is guranteed
		/// to return a non-<see langword="null"/> answer.
		/// </summary>
		/// <param name="presplit">The presplit command line</param>
		/// <returns>A CommandLineParser</returns>
		public static CommandLineParser Parse(string[] presplit) {
			CommandLineParser p = new CommandLineParser(null);

			p.DoParse(presplit);

			return p;
		}

		/// <summary>
		/// This takes the command line and splits it into an array of strings, where
		/// every element is a command line argument.
		/// </summary>
		/// <returns>An array of command line arguments</returns>
		private IEnumerable<string> SplitCommandLine() {
			StringBuilder sb = null;
			bool inQuotes = false;
			bool escaped = false;
			int tokenBegin = 0;
			string str = _originalCommandLine;
			char quoteStart = '\0';
			// Quotes and backslashes are dropped from the output. For example, a "b c" splits into
			// the tokens a and b c, and \" gives a literal quote.
			for (int i = 0; i < str.Length; ++i) {
				char ch = str[i];
				// The character after a backslash is kept: tokenBegin is moved onto it so that it
				// is copied with the next chunk.
				if (escaped) {
					escaped = false;
					tokenBegin = i;
					continue;
				}
				if (((ch == '\'') || (ch == '"')) || (ch == '\\')) {
					// Inside quotes, only the matching quote character is special; other quotes
					// and backslashes are copied as they appear.
					if (!inQuotes || (ch == quoteStart)) {
						if (((ch == '\'') || (ch == '"')) && (ch == quoteStart)) {
							inQuotes = false;
							quoteStart = '\0';
						} else if ((ch == '\'') || (ch == '"')) {
							if (quoteStart == '\0') {
								inQuotes = true;
								quoteStart = ch;
							}
						} else {
							escaped = true;
						}
						// Text before the quote or backslash is saved into sb, because the special
						// character itself must be skipped.
						if (tokenBegin < i) {
							if (sb == null)
								sb = new StringBuilder(str, tokenBegin, i - tokenBegin, i - tokenBegin);
							else
								sb.Append(str, tokenBegin, i - tokenBegin);
						} else if (!inQuotes) // i.e. if we DIDN'T just end a quoted section...
							sb = new StringBuilder();
						// The next chunk starts after the special character, which is what removes
						// it from the token.
						tokenBegin = i + 1;
						continue;
					}
				}
				// Whitespace ends a token only outside quotes. A non-null sb ends a token even
				// when it is empty, so "" produces an empty argument.
				if (!inQuotes && char.IsWhiteSpace(str, i)) {
					if ((sb != null) || (tokenBegin < i)) {
						if (sb != null) {
							if (tokenBegin < i) {
								sb.Append(str, tokenBegin, i - tokenBegin); //Append what we've got so far
							}
							yield return sb.ToString();
							sb = null;
						} else {
							yield return str.Substring(tokenBegin, i - tokenBegin);
						}
					}
					tokenBegin = i + 1;
				}
			}
			// Flush the last token when the input ends without trailing whitespace; an unclosed
			// quote just runs to the end of the string.
			if ((sb != null) || (tokenBegin < str.Length)) {
				if (sb != null) {
					if (tokenBegin < str.Length)
						sb.Append(str, tokenBegin, str.Length - tokenBegin);
					yield return sb.ToString();
				} else {
					yield return str.Substring(tokenBegin, str.Length - tokenBegin);
				}
				tokenBegin = str.Length;
			}
		}

		public static readonly string Boolean_1 = new StringBuilder().Append('1').ToString();

		public static readonly string Boolean_0 = new StringBuilder().Append('0').ToString();

		/// <summary>
		/// Both '=' and ':' separate a name from its value, and only the first one counts, so
		/// "-a=b:c" gives name a and value b:c.
		/// </summary>
		private static readonly char[] option_value_separators = new char[] { '=', ':' };

		private static int ValueSeparatorIndex(string s) {
			return s.IndexOfAny(CommandLineParser.option_value_separators);
		}

		private static bool LooksLikeAnOption(string s) {
			if (null == s || 0 == s.Length) return false;
			return '-' == s[0];
		}

		/// <summary>
		/// Splits the arguments in args_src into options and plain arguments.
		/// </summary>
		/// <param name="args_src">The array of arguments passed in</param>
		private void DoParse(string[] args_src) {
			// Build up list of potential non option arguments ...
			List<string> newargs = new List<string>();
			bool allowOptions = true;

			// Unlike the string overload, a null array here throws; null elements would throw on
			// a.Length.
			for (int i = 0; i < args_src.Length; ++i) {
				string a = args_src[i];

				// Have we found an option?
				if (allowOptions && a.Length > 1 && a[0] == '-') {
					// Check for the -- option which means no more options...
					if (a == "--") {
						// Everything after "--" becomes a plain argument, even when it starts with
						// '-'.
						allowOptions = false;
						continue;
					}

					// Reduce a leading '--' to '-'
					if (a[0] == '-' && a[1] == '-')
						a = a.Substring(1);

					// Split across : or =
					string optionName, optionValue;
					// The separator is looked up after any leading "--" has been reduced, so its
					// index stays relative to the single remaining '-'.
					int sep = ValueSeparatorIndex(a);
					if (sep >= 0) {
						optionName = a.Substring(1, sep - 1);
						optionValue = a.Substring(sep + 1);
					} else {
						optionName = a.Substring(1);
						// "-no-x" is stored as x=0, but "-no-x=1" keeps the name "no-x" because a
						// separator skips this branch.
						if (optionName.StartsWith("no-")) {
							optionName = optionName.Substring(3);
							optionValue = Boolean_0;
						} else {
							optionValue = Boolean_1;
						}
					}

					// Each option keeps a list of its values
					_options.Add(optionName, optionValue);
				} else {
					newargs.Add(a);
				}
			}

			_args = newargs.ToArray();

		}
	}
}
