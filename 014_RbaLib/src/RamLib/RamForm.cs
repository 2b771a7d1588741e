using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RbaLib;

namespace RamLib
{
	/// <summary>
	/// Resolves the text of a RAM form or prompt for the cardholder's language. In a line, `n`
	/// (a number between back quotes) is the terminal's prompt n in the current language (else the
	/// default language), `NAME` is the placeholder value NAME, and &lt;ESC&gt;xx is the display
	/// control byte xx (hex). Markup text keeps the control bytes, plain text drops them.
	/// </summary>
	internal class RamForm
	{
		private const string ESC_MARKER = "<ESC>";

		private readonly string _currentLanguageCode;
		private readonly string _defaultLanguageCode;
		private readonly RamMsrDevice _owner;
		private readonly List<string> _lines = new List<string>();
		private bool _stripControls;

		public RamForm(string currentLanguageCode, string defaultLanguageCode, RamMsrDevice owner)
		{
			_currentLanguageCode = currentLanguageCode;
			_defaultLanguageCode = defaultLanguageCode;
			_owner = owner;
		}

		/// <summary>
		/// Loads the form's lines. plainText: the form goes to a plain-text command (keypad, menu,
		/// screen lines), so control bytes are dropped; keepEmptyLines keeps lines that come out
		/// empty, for forms whose lines are read by position.
		/// </summary>
		public void Load(string[] lines, IDictionary<string, string> placeholders, bool plainText, bool keepEmptyLines)
		{
			_lines.Clear();
			_stripControls = plainText;
			if (lines == null)
				return;

			foreach (string line in lines)
			{
				string text = Resolve(line ?? string.Empty, placeholders);
				foreach (string part in text.Replace("\\n", "\n").Split('\n'))
				{
					if (keepEmptyLines || part.Length > 0)
						_lines.Add(part);
				}
			}
		}

		public void Load(TextReader textReader, IDictionary<string, string> placeholders)
		{
			var lines = new List<string>();
			string line;
			while ((line = textReader.ReadLine()) != null)
				lines.Add(line);
			Load(lines.ToArray(), placeholders, false, true);
		}

		public string GetMarkupText()
		{
			return string.Join("\n", _lines.ConvertAll(ToMarkup).ToArray());
		}

		public string[] GetPlainTextLines()
		{
			return _lines.ConvertAll(ToPlain).ToArray();
		}

		public string GetPlainText()
		{
			return string.Join("\n", GetPlainTextLines());
		}

		/// <summary>
		/// Prompt promptId in the current language, else the default language, else defaultText.
		/// </summary>
		public static string GetPromptText(string promptId, string currentLanguageCode, string defaultLanguageCode, string defaultText, RamMsrDevice owner)
		{
			int id;
			if (!int.TryParse(promptId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
				return defaultText;

			foreach (string language in new[] { currentLanguageCode, defaultLanguageCode })
			{
				RamPromptFile prompts;
				if (!string.IsNullOrEmpty(language) && owner != null && owner.RamPrompts.TryGetValue(language, out prompts))
					return prompts[id];
			}
			return defaultText;
		}

		/// <summary>
		/// A prompt given as a number is that prompt's text; any other prompt stays as it is.
		/// </summary>
		public static string ParsePrompt(string prompt, string currentLanguageCode, string defaultLanguageCode, RamMsrDevice owner)
		{
			if (string.IsNullOrEmpty(prompt))
				return prompt;
			return GetPromptText(prompt.Trim(), currentLanguageCode, defaultLanguageCode, prompt, owner);
		}

		private string Resolve(string line, IDictionary<string, string> placeholders)
		{
			var sb = new StringBuilder();
			int start = 0;
			while (start < line.Length)
			{
				int open = line.IndexOf('`', start);
				int close = open < 0 ? -1 : line.IndexOf('`', open + 1);
				if (close < 0)
				{
					sb.Append(line, start, line.Length - start);
					break;
				}

				sb.Append(line, start, open - start);
				string name = line.Substring(open + 1, close - open - 1);
				string value;
				if (placeholders != null && placeholders.TryGetValue(name, out value))
					sb.Append(value);
				else
					sb.Append(GetPromptText(name, _currentLanguageCode, _defaultLanguageCode, name, _owner));
				start = close + 1;
			}
			return sb.ToString();
		}

		private string ToMarkup(string line)
		{
			if (_stripControls)
				return ToPlain(line);
			var sb = new StringBuilder();
			int start = 0;
			int i;
			while ((i = line.IndexOf(ESC_MARKER, start, StringComparison.Ordinal)) >= 0 && i + ESC_MARKER.Length + 2 <= line.Length)
			{
				sb.Append(line, start, i - start);
				sb.Append('\u001b');
				sb.Append((char)Convert.ToInt32(line.Substring(i + ESC_MARKER.Length, 2), 16));
				start = i + ESC_MARKER.Length + 2;
			}
			sb.Append(line, start, line.Length - start);
			return sb.ToString();
		}

		private static string ToPlain(string line)
		{
			int i;
			while ((i = line.IndexOf(ESC_MARKER, StringComparison.Ordinal)) >= 0)
				line = line.Remove(i, Math.Min(ESC_MARKER.Length + 2, line.Length - i));
			return line;
		}
	}
}
