/*
 * Turns an argument specification string into an array of formatted argument strings.
 * _SplitArgvSpec cuts the spec at whitespace outside double quotes, and _Parse passes each piece
 * through _BuildArg. _BuildArg first replaces each {<@name} with that variable's text. It then
 * resolves backslash escapes and rewrites each brace expression into a numbered String.Format
 * placeholder, collecting the values from the IArgvBuilderVariableProvider. Values marked with '*'
 * are decoded by UnobscureValue, and a recognised pad mode after the comma wraps the value in
 * PadToFormatter. The constructor runs the split and the parse at once, so the results are ready
 * for GetFormattedArguments as soon as it returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RbaLib
{
	internal class ArgvBuilder
	{
		/// <summary>
		/// A '%' after the brace (and after an optional '*') selects SpecialVar. '@' or no sigil
		/// selects ConfigVar. Both kinds reach the provider's GetVariable together with the trimmed
		/// name.
		/// </summary>
		public enum VarType
		{
			SpecialVar = 1,
			ConfigVar,
		}

		/// <summary>
		/// Holds index positions of one brace expression within SourceString. AlignStartIdx points
		/// at the ',' and FormatStringStartIdx at the ':'. Since a '{' always comes before them, an
		/// index of 0 means the part was not seen.
		/// </summary>
		private class BraceExpression
		{
			public string SourceString;
			public bool LiteralBrace;
			public bool Obscured;
			public VarType VarType;
			public string VarName;
			public int VarNameStartIdx, VarNameEndIdx;
			public int AlignStartIdx, AlignLength;
			public int FormatStringStartIdx, FormatStringLength;
			public int ExprEndIdx;

			public BraceExpression(string sourceString)
			{
				SourceString = sourceString;
			}

			public void StartVarName(int index)
			{
				VarNameStartIdx = index;
			}

			/// <summary>
			/// Only the first call records the end, so the name stops at the first ',', ':' or '}'
			/// even though later Start and End calls run through this chain again.
			/// </summary>
			void EndVarName(int index)
			{
				if (VarNameEndIdx == 0) {
					VarNameEndIdx = index;
					VarName = SourceString.Substring(VarNameStartIdx, index - VarNameStartIdx).Trim();
				}
			}

			public void StartAlign(int index)
			{
				EndVarName(index);
				AlignStartIdx = index;
			}

			void EndAlign(int index)
			{
				EndVarName(index);
				// AlignLength counts the comma itself, so ",>5" gives a length of 3.
				if (AlignStartIdx > 0 && AlignLength == 0) {
					AlignLength = index - AlignStartIdx;
				}
			}

			public void StartFormat(int index)
			{
				EndAlign(index);
				FormatStringStartIdx = index;
			}

			void EndFormat(int index)
			{
				EndAlign(index);
				if (FormatStringStartIdx > 0 && FormatStringLength == 0) {
					FormatStringLength = index - FormatStringStartIdx;
				}
			}

			public void EndExpression(int index)
			{
				EndFormat(index);
				// ExprEndIdx is one past the closing '}', which lets callers use it as an
				// exclusive end.
				ExprEndIdx = index + 1;
			}

			/// <summary>
			/// Returns where the text after the alignment begins: the end of the alignment, else
			/// the ':', else the '}'.
			/// </summary>
			public int GetAlignEndIndex()
			{
				if (AlignLength > 0) {
					return AlignStartIdx + AlignLength;
				} else if (FormatStringStartIdx > 0) {
					return FormatStringStartIdx;
				} else {
					return ExprEndIdx - 1;
				}
			}

			public string GetFormatString()
			{
				if (FormatStringLength == 0) {
					return null;
				} else {
					// Skips the ':' itself, so ":X4" yields "X4". It returns null when no format
					// part was seen.
					return SourceString.Substring(FormatStringStartIdx + 1, FormatStringLength - 1);
				}
			}
		}

		/// <summary>
		/// _split_args holds the raw pieces from _SplitArgvSpec, and _fmt_args holds their
		/// formatted results in the same order.
		/// </summary>
		public string[] _split_args;
		public string[] _fmt_args;

		string _argv_spec;
		IArgvBuilderVariableProvider _config;

        /// <summary>
        /// Splits at whitespace that is outside double quotes and drops the quote characters. For
        /// example, a "b c" d gives a, b c and d. It returns null for null or whitespace-only
        /// input, and an empty pair of quotes adds no argument.
        /// </summary>
        public static string[] _SplitArgvSpec(string argv_spec)
        {
            if (argv_spec == null)
            {
                return null;
            }

            argv_spec = argv_spec.Trim();
            if (argv_spec.Length == 0)
            {
                return null;
            }

            List<string> results = new List<string>();
            StringBuilder buffer = new StringBuilder();
            bool quote = false;
            for (int i = 0; i < argv_spec.Length; i++)
            {
                char ch = argv_spec[i];
                if (!quote && Char.IsWhiteSpace(ch))
                {
                    if (buffer.Length > 0)
                    {
                        results.Add(buffer.ToString());
                        buffer.Length = 0;
                    }
                }
                else if (ch == '"')
                {
                    // A quote only toggles the mode, so whitespace between quotes is kept inside
                    // the current argument.
                    quote = !quote;
                }
                else
                {
                    buffer.Append(ch);
                }
            }

            if (buffer.Length > 0)
            {
                results.Add(buffer.ToString());
            }

            return results.ToArray();
        }

		/// <summary>
		/// Returns a new array, so callers cannot change the stored results.
		/// </summary>
		public string[] GetFormattedArguments()
		{
			return (string[])_fmt_args.Clone();
		}

		public ArgvBuilder(string argv_spec, IArgvBuilderVariableProvider config)
		{
			_argv_spec = argv_spec;
			_config = config;
			_split_args = ArgvBuilder._SplitArgvSpec(argv_spec);
			this._Parse();
		}

		public static string FormatArgument(string argspec, IArgvBuilderVariableProvider config)
		{
			return _BuildArg(argspec, config);
		}

		/// <summary>
		/// Leaves _fmt_args null when the spec produced no pieces. Otherwise each piece is
		/// formatted in order against the same provider.
		/// </summary>
		public void _Parse()
		{
			_fmt_args = null;

			string[] split_args = this._split_args;
			if (split_args == null || split_args.Length == 0) {
				return;
			}

			string[] results = new string[split_args.Length];
			for (int i = 0; i < results.Length; i++) {
				results[i] = _BuildArg(split_args[i], _config);
			}
			this._fmt_args = results;
		}

		/// <summary>
		/// idx points at the opening '{'. The method returns null when the text ends before a
		/// closing '}', and the caller turns that into an exception.
		/// </summary>
		static BraceExpression parse_brace_expression(string s, int idx)
		{
			BraceExpression be = new BraceExpression(s);

			int n = s.Length;

			idx++;
			if (idx >= n) {
				return null;
			}

			char ch = s[idx++];

			// "{{" is an escaped brace, not a variable.
			if (ch == '{') {
				be.LiteralBrace = true;
				return be;
			}

			if (ch == '*') {
				if (idx >= n) {
					return null;
				}
				be.Obscured = true;
				ch = s[idx++];
			}

			switch (ch)
			{
			case '%':
				be.VarType = VarType.SpecialVar;
				break;
			case '@':
			default:
                // Without an '@', the character just read is the first character of the name, so
                // the index steps back to include it.
                if (ch != '@') idx--;   // @ is optional
				be.VarType = VarType.ConfigVar;
				break;
			}

			int varNameIdx = idx;
			be.StartVarName(varNameIdx);

			for (; idx < n; idx++) {
				ch = s[idx];

				if (ch == ',') {
					be.StartAlign(idx);
				} else if (ch == ':') {
					be.StartFormat(idx);
				} else if (ch == '}') {
					// A '}' directly followed by another '}' does not end the expression; the scan
					// moves on.
					if (idx + 1 >= n || s[idx+1] != '}') {
						be.EndExpression(idx);
						return be;
					}
				}
			}

			return null;
		}

		static Object GetObjectForBraceExpression(BraceExpression be, IArgvBuilderVariableProvider config)
		{
			return config.GetVariable(be.VarType, be.VarName);
		}

		/// <summary>
		/// Replaces length characters at start with splicestr. For example, splicing "X" into
		/// "ab{c}d" at 2 with length 3 gives "abXd".
		/// </summary>
		static string splice_string(string oldstr, string splicestr, int start, int length)
		{
			StringBuilder b = new StringBuilder(oldstr.Length + splicestr.Length - length);
			if (start > 0) {
				b.Append(oldstr, 0, start);
			}
			b.Append(splicestr);

			if (start + length < oldstr.Length) {
				b.Append(oldstr, start + length, oldstr.Length - (start + length));
			}

			return b.ToString();
		}

		#region Obscured variables

		static readonly string rot13_src = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
		static readonly string rot13_dst = "NOPQRSTUVWXYZABCDEFGHIJKLMnopqrstuvwxyzabcdefghijklm";

		/// <summary>
		/// Each character found in rot13_src is swapped for the character at the same position in
		/// rot13_dst. All other characters are copied unchanged.
		/// </summary>
		static void do_rot13(StringBuilder dst, string src)
		{
			for (int i = 0, n = src.Length; i < n; i++) {
				char ch = src[i];
				int k = rot13_src.IndexOf(ch);
				if (k >= 0) {
					ch = rot13_dst[k];
				}
				dst.Append(ch);
			}
		}

		/// <summary>
		/// Output is the prefix "11" followed by the mapped text. UnobscureValue reads the prefix
		/// and applies the same mapping again to reverse it.
		/// </summary>
		public static string ObscureValue(object value)
		{
			if (value == null) {
				return null;
			}

			string s = Convert.ToString(value);
			StringBuilder sb = new StringBuilder(2 + s.Length);

			sb.Append("11"); // Encoding method 1 = rot13 with no delimiter char

			do_rot13(sb, s);

			return sb.ToString();
		}

		static string Unobscure_Rot13(string value)
		{
			StringBuilder b = new StringBuilder(value.Length);
			do_rot13(b, value);
			return b.ToString();
		}

		public static string UnobscureValue(object value)
		{
			if (value == null) {
				return null;
			}

			string s = value.ToString();

			if (s.Length == 0) {
				return String.Empty;
			}

			if (s.Length < 2) {
				throw new InvalidOperationException("Invalid obscured value [too short]");
			}

			if (s[0] < '1' || s[0] > '9') {
				throw new InvalidOperationException("Invalid obscured value [invalid prefix]");
			}

			// The first digit gives how many digits follow that hold the encoding type. For
			// "11abc", the width is 1, the type is 1, and "abc" is decoded.
			int prefix_width = s[0] - '0';
			int encoding_type = Int32.Parse(s.Substring(1, prefix_width));
			if (encoding_type == 1) {
				return Unobscure_Rot13(s.Substring(1 + prefix_width));
			} else {
				throw new InvalidOperationException("Can't decode obscured value with encoding type " + encoding_type);
			}
		}

		#endregion

		#region <obsolete> Padding to text length

		enum PadToAlignMode
		{
			None, Left, Center, Right,
		}

		/// <summary>
		/// Formats the wrapped value, then pads or cuts it to _padLength. A null value becomes
		/// _padLength spaces. Any format string after the alignment in the spec arrives here as
		/// format.
		/// </summary>
		class PadToFormatter : IFormattable
		{
			readonly object _value;
			readonly PadToAlignMode _align;
			readonly int _padLength;

			public PadToFormatter(object value, PadToAlignMode align, int padLength)
			{
				_value = value;
				_align = align;
				_padLength = padLength;
			}

			public string ToString(string format, IFormatProvider formatProvider)
			{
				string result = null;

				if (formatProvider != null) {
					ICustomFormatter formatter = (ICustomFormatter)formatProvider.GetFormat(typeof(ICustomFormatter));
					if (formatter != null) {
						result = formatter.Format(format, _value, formatProvider);
					}
				}

				if (result == null) {
					if (_value is IFormattable) {
						result = ((IFormattable)_value).ToString(format, formatProvider);
					} else if (_value != null) {
						result = _value.ToString();
					}
				}

				if (result == null) {
					result = new String(' ', _padLength);
				} else {
					result = PadTo(result, _padLength, _align);
				}

				return result;
			}
		}

		/// <summary>
		/// Fits s into exactly length characters. Right alignment puts the spaces or the cut at the
		/// front; Center splits them; Left and None use the end. For example, "abc" Center 5 gives
		/// " abc ", and "abcdefg" Right 5 gives "cdefg".
		/// </summary>
		static string PadTo(string s, int length, PadToAlignMode align)
		{
			int remainder = length - s.Length;

			if (remainder == 0) {
				return s;
			} else if (remainder == length) {
				return new String(' ', length);
			}

			int prepad_width = 0;
			switch (align)
			{
			case PadToAlignMode.Center: prepad_width = remainder / 2; break;
			case PadToAlignMode.Right: prepad_width = remainder; break;
			}

			if (prepad_width != 0) {
				if (prepad_width < 0) {
					s = s.Substring(-prepad_width);
				} else if (prepad_width > 0) {
					s = new StringBuilder(prepad_width + s.Length).Append(' ', prepad_width).Append(s).ToString();
				}
				remainder -= prepad_width;
			}

			if (remainder < 0) {
				s = s.Substring(0, length);
			} else if (remainder > 0) {
				s = s.PadRight(length);
			}

			return s;
		}

		/// <summary>
		/// Maps the character after the comma to a pad mode. Any other character gives None, which
		/// leaves the alignment to String.Format.
		/// </summary>
		static PadToAlignMode GetAlignMode(char ch)
		{
			switch (ch)
			{
			case '<': case 'L': case 'l':
				return PadToAlignMode.Left;
			case '>': case 'R': case 'r':
				return PadToAlignMode.Right;
			case 'C': case 'c': case '|':
				return PadToAlignMode.Center;

			default:
				return PadToAlignMode.None;
			}
		}

		#endregion

		public static string _BuildArg(string argspec, IArgvBuilderVariableProvider config)
		{
			StringBuilder sb = new StringBuilder();
			List<object> fmt_args = new List<object>();

			// The match restarts from the start of the string after each splice, so replaced text
			// that itself contains {<@name} is expanded too. More than 50 substitutions throw.
			int indirect_recursion = 50;
			Regex simpleIndirectRegex = new Regex(@"\{<\@(\w+)\}");
			Match m = simpleIndirectRegex.Match(argspec);
			while (m.Success && indirect_recursion >= 0) {
				indirect_recursion--;

				// A null variable is replaced by nothing.
				string varValue = Convert.ToString(config.GetVariable(VarType.ConfigVar, m.Groups[1].Value));
				if (varValue == null) {
					varValue = String.Empty;
				}
				argspec = splice_string(argspec, varValue, m.Groups[0].Index, m.Groups[0].Length);
				m = simpleIndirectRegex.Match(argspec);
			}

			if (indirect_recursion < 0) {
				throw new InvalidOperationException("ArgvBuilder: Indirect expression recursion limit exceeded");
			}

			for (int i = 0, n = argspec.Length; i < n; i++) {
				char ch = argspec[i];

				if (ch == '\\') {

					if (++i >= n) {
						throw new InvalidOperationException("Invalid argspec: Dangling \\ at end");
					}

					int unicode;
					switch (argspec[i]) {
					case '\\':
						sb.Append('\\');
						break;
					case 'x':
						if (i + 2 >= n) {
							throw new InvalidOperationException("Invalid argspec: incomplete \\x expression at end");
						}
						unicode = Int32.Parse(argspec.Substring(i + 1, 2), NumberStyles.HexNumber);
						sb.Append((char)unicode);
						i += 2;
						break;
					case 'u':
						if (i + 4 >= n) {
							throw new InvalidOperationException("Invalid argspec: incomplete \\u expression at end");
						}
						unicode = Int32.Parse(argspec.Substring(i + 1, 4), NumberStyles.HexNumber);
						sb.Append((char)unicode);
						i += 4;
						break;
					case 'n':
						sb.Append('\n');
						break;
					case 'r':
						sb.Append('\r');
						break;
					case 't':
						sb.Append('\t');
						break;
					default:
						throw new InvalidOperationException(String.Format("Invalid argspec: Unknown escape sequence \\{0}", argspec[i]));
					}

				} else if (ch == '{') {

					// The '{' is copied, and the expression is then rewritten as a placeholder
					// number plus the rest of the expression.
					sb.Append('{');

					BraceExpression be = parse_brace_expression(argspec, i);
					if (be == null) {
						throw new InvalidOperationException(String.Format("Invalid argspec: Invalid brace expression at position {0}", i));
					}

					if (be.LiteralBrace) {
						sb.Append('{');
						// Appending a second '{' keeps "{{" in the format string, and
						// String.Format turns it into one brace.
						i++;
						continue;
					}

					Object value = GetObjectForBraceExpression(be, config);
					if (be.Obscured) {
						value = UnobscureValue(value);
					}

					// The placeholder number is the value's position in fmt_args.
					sb.Append(fmt_args.Count);
					PadToAlignMode align_mode = PadToAlignMode.None;
					int endIndex;
					// A pad needs the comma, a mode character and at least one digit, so the
					// length must be over 2. ",10" maps to None and passes through as a
					// String.Format alignment.
					if (be.AlignLength > 2) {
						align_mode = GetAlignMode(argspec[be.AlignStartIdx + 1]);
					}
					if (align_mode != PadToAlignMode.None) {
                        string intstr = argspec.Substring(be.AlignStartIdx + 2, be.AlignLength - 2);
                        int padLength;
                        if (!Int32.TryParse(intstr, NumberStyles.Integer, CultureInfo.InvariantCulture, out padLength))
                        {
                            throw new InvalidOperationException(String.Format("Invalid argspec: Invalid pad size '{0}' at position {1}", intstr, be.AlignStartIdx + 2));
                        }
						value = new PadToFormatter(value, align_mode, padLength);
						endIndex = be.GetAlignEndIndex();
					} else {
						// Without a pad mode, everything from the name's end onwards (",10",
						// ":X4", "}") is copied, giving for example "{0:X4}".
						endIndex = be.VarNameEndIdx;
					}

					sb.Append(argspec, endIndex, be.ExprEndIdx - endIndex);

					fmt_args.Add(value);
					// Set to the index of the '}', so the loop's increment moves past it.
					i = be.ExprEndIdx - 1;

				} else {

					sb.Append(ch);

				}
			}

			// Any "{{" or "}}" left in the text is turned into a single brace here, together with
			// the placeholder substitution.
			return String.Format(sb.ToString(), fmt_args.ToArray());
		}
	}
}
