using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MsrLib
{
	/// <summary>
	/// Reads an INI stream line by line and reports section starts, key/value entries, section ends
	/// and the end of file to one callback, in file order.
	/// </summary>
	internal sealed class IniFileParser
	{
		private readonly TextReader r;
		private readonly IniFileParserCallback cb;
		private readonly IniFileParserPerLineCallback cbPerLine;

		private int _lineNumber;
		private string section_class;
		private string section_name;
		/// <summary>
		/// Matches a whole line of the form "[...]" with optional surrounding blanks; the bracketed
		/// text may hold a "Class:Name" pair.
		/// </summary>
		private static readonly Regex SectionNameRegex = new Regex (@"^\s*\[([^]]+)\]\s*$"); // Class:Name

		private IniFileParser (TextReader tr, IniFileParserCallback callback, IniFileParserPerLineCallback perLineCallback)
		{
			r = tr;
			cb = callback;
			cbPerLine = perLineCallback;
			_lineNumber = 0;
		}

		/// <summary>
		/// Every line read bumps the counter, so after a line is read _lineNumber is that line's
		/// 1-based number.
		/// </summary>
		private string ReadLine()
		{
			string line = r.ReadLine();
			++_lineNumber;
			return line;
		}

		/// <summary>
		/// Cuts the line at the first ';' outside double quotes. A ';' inside quotes is kept as
		/// text.
		/// </summary>
		private static string StripComments (string s)
		{
			bool inQuotes = false;
			int last_non_blank = 0;
			for (int i = 0; i < s.Length; ++i)
			{
				Char c = s [i];
				if (c == '"')
				{
					inQuotes = !inQuotes;
					continue;
				}

				if (inQuotes)
					continue;

				// The cut stops at the index of the last non-blank character, so that character is
				// dropped too: for "ab ;x" last_non_blank is 1 and the result is "a".
				if (c == ';')
					return s.Substring (0, last_non_blank);

				if (c != ' ')
					last_non_blank = i;
			}

			return s;
		}

		/// <summary>
		/// Returns null for empty or blank lines and for lines whose first non-blank character is
		/// ';'; otherwise splits at the first '=' into a trimmed key and value.
		/// </summary>
		private static IniFileEntry ParseKeyValueLine(string input)
		{
			if (input.Length == 0)
				return null;

			StringScanner ss = new StringScanner(input);
			while (ss.CharsLeft > 0 && Char.IsWhiteSpace(ss.PeekChar))
				ss.ReadChar();
			if (ss.CharsLeft == 0 || ss.PeekChar == ';')
				return null;

			IniFileEntry ipe = new IniFileEntry();
			ipe.EntryType = IniEntryType.Entry;
			ipe.RawLine = input;

			int p = ss.Offset;
			// Columns are 1-based, so a key starting at offset 0 reports column 1.
			int col = ss.Offset + 1;
			int v_last_nonwhitespace = 0;
			bool seenKeyValueSeparator = false;

			while (ss.CharsLeft > 0)
			{
				Char c = ss.ReadChar();

				if (!seenKeyValueSeparator)
				{
					if (c == '=')
					{
						seenKeyValueSeparator = true;

						ipe.KeyColumn = col;
						// v_last_nonwhitespace holds the offset just after the last non-blank
						// character, so the key ends before any trailing blanks in front of '='.
						ipe.Key = input.Substring(p, v_last_nonwhitespace - p);

						while (ss.CharsLeft > 0 && Char.IsWhiteSpace(ss.PeekChar))
							ss.ReadChar();

						p = ss.Offset;
						col = ss.Offset + 1;
					}
					else if (!Char.IsLetterOrDigit(c) && c != ' ' && c != '.' && c != '_' && c != '-' && c != ',')
					{
						// if we see a non-key/value character, skip ahead; what we're processing may be
						// bogus or not at all what we expected, but don't abandon it yet since it may
						// still pan out. For example, with "1; this is a comment = 123", we'd end up
						// with an entry of key=this Value=123.  However, "-1.99" would succeed as a
						// key with a null value
						seenKeyValueSeparator = true;
					}
				}

				if (!Char.IsWhiteSpace (c))
					v_last_nonwhitespace = ss.Offset;
			}

			ipe.ValueColumn = col;
			// With no '=' the scan never moved p, so the whole trimmed line becomes the value and
			// the key stays null.
			if (p < input.Length)
				ipe.Value = input.Substring(p, v_last_nonwhitespace - p);

			return ipe;
		}

		private void Parse()
		{
			string line;
			while ((line = ReadLine()) != null)
			{
				// do per-line callback BEFORE section end callback so we can add blank lines at the end
				if (cbPerLine != null)
					cbPerLine.Invoke (line);

				// A section header closes the previous section before it opens the new one, so
				// SectionEnd always comes before the next SectionStart.
				Match m = SectionNameRegex.Match(line);
				if (m.Success)
				{
					EndSection();

					string full_section_name = m.Groups [1].Value;
					// Only the first ':' splits the name: "a:b:c" gives class "a" and name "b:c".
					// With no ':' the class is the empty string.
					int n = full_section_name.IndexOf (':');
					if (n < 0)
					{
						section_class = String.Empty;
						section_name = full_section_name;
					}
					else
					{
						section_class = full_section_name.Substring (0, n);
						section_name = full_section_name.Substring (n + 1);
					}

					StartSection();
				}
				else if (section_name != null)
				{
					IniFileEntry ipe = ParseKeyValueLine(line);
					if (ipe != null)
					{
						ipe.SectionClass = section_class;
						ipe.SectionName = section_name;
						ipe.LineNumber = _lineNumber;
						cb(ipe);
					}
				}
			}

			// The last section is closed at end of input, then FileEnd is always reported, even
			// for an empty stream.
			EndSection();
			EndFile();
		}

		private void EndSection()
		{
			if (section_name == null)
				return;

			IniFileEntry ipe = new IniFileEntry();
			ipe.SectionClass = section_class;
			ipe.SectionName = section_name;
			// The section ended on the line before the header that closed it. At end of file the
			// counter also counted the final null read, so the same minus one applies.
			ipe.LineNumber = _lineNumber - 1;
			ipe.EntryType = IniEntryType.SectionEnd;

			cb(ipe);
		}

		private void EndFile()
		{
			IniFileEntry ipe = new IniFileEntry();
			ipe.LineNumber = _lineNumber;
			ipe.EntryType = IniEntryType.FileEnd;
			cb(ipe);
		}

		private void StartSection()
		{
			if (section_name == null)
				return;

			IniFileEntry ipe = new IniFileEntry ();
			ipe.SectionClass = section_class;
			ipe.SectionName = section_name;
			ipe.LineNumber = _lineNumber;
			ipe.EntryType = IniEntryType.SectionStart;
			cb (ipe);
		}

		/// <summary>
		/// Call the specified callback for each line of the INI file in order, including section start/end.
		/// </summary>
		public static void Parse(TextReader tr, IniFileParserCallback callback)
		{
			IniFileParser p = new IniFileParser (tr, callback, null);
			p.Parse();
		}

		/// <summary>
		/// Call the specified callback for each line of the INI file in order, including section start/end;
		/// while allowing to update ini file before send.
		/// </summary>
		public static void ParseAndUpdate(TextReader tr, IniFileParserCallback callback, IniFileParserPerLineCallback perLineCalback, Action finalizeCalback)
		{
			if (tr != null)
			{
				IniFileParser p = new IniFileParser (tr, callback, perLineCalback);
				p.Parse ();
			}
			// The finalize callback runs even when tr is null and nothing was parsed.
			finalizeCalback ();
		}
	}
}
