using System;
using System.Collections.Generic;
using System.Linq;
using MsrLib;
using RamLib;
using static RamLib.RamMsrDevice;

namespace RbaLib.RamMsrDevice.Command.Ecr {

	/// <summary>
	/// Base class for entries added to an ECR screen's form layout.
	/// </summary>
	internal abstract class Entry {
		/// <summary>
		/// Gets the layout entry's representation in ECR form command format.
		/// </summary>
		public abstract byte[] ToBytes();
	}

	/// <summary>
	/// Represents an entry in an ECR form layout containing only text that doesn't display on the
	/// screen, but can be returned as an auto-enter string when the form is confirmed.
	/// </summary>
	internal class TextEntry : Entry {
		public readonly string Text;
		public TextEntry(string text) {
			Text = text;
		}

		/// <summary>
		/// Gets the layout entry's representation in ECR form command format.
		/// </summary>
		public override byte[] ToBytes() {
			// Layout: a two-byte big-endian UTF-8 byte count, then the text. The count is the byte
			// length, not the character count.
			var textBytes = System.Text.Encoding.UTF8.GetBytes(Text);
			var entryBytes = new byte[textBytes.Length + 2];
			entryBytes[0] = (byte)(textBytes.Length >> 8);
			entryBytes[1] = (byte)textBytes.Length;
			Array.Copy(textBytes, 0, entryBytes, 2, textBytes.Length);
			return entryBytes;
		}
	}

	/// <summary>
	/// represents a line of text displayed in an ECR form layout.
	/// </summary>
	internal class LineEntry : Entry {
		public readonly Font Font;
		public readonly string Text;
		public LineEntry(Font font, string text) {
			Font = font;
			Text = text;
		}
		/// <summary>
		/// Gets the layout entry's representation in ECR form command format.
		/// </summary>
		public override byte[] ToBytes() {
			// An empty line encodes as a zero length with no font byte. A null Text throws here.
			if (Text.Length == 0)
				return new byte[2];   //No length
			var textBytes = System.Text.Encoding.UTF8.GetBytes(Text);
			// The length prefix counts the font byte too. For example, the text "Hi" gives 00 03,
			// then the font byte, then 'H' and 'i'.
			var entryBytes = new byte[textBytes.Length + 3];
			entryBytes[0] = (byte)((textBytes.Length + 1) >> 8);
			entryBytes[1] = (byte)(textBytes.Length + 1);
			entryBytes[2] = (byte)Font;
			Array.Copy(textBytes, 0, entryBytes, 3, textBytes.Length);
			return entryBytes;
		}

	}

	/// <summary>
	/// Represents a button displayed in an ECR form layout.
	/// </summary>
	internal class ButtonEntry : Entry {
		public readonly Button Button;
		public readonly string Text;
		public ButtonEntry(Button button, string text) {
			Button = button;
			Text = text;
		}
		/// <summary>
		/// Gets the layout entry's representation in ECR form command format.
		/// </summary>
		public override byte[] ToBytes() {
			// A button is encoded as a button code, a two-byte big-endian UTF-8 length, then the
			// text. Empty text yields a zero length, which the default buttons use.
			var textBytes = System.Text.Encoding.UTF8.GetBytes(Text);
			var entryBytes = new byte[textBytes.Length + 3];
			entryBytes[0] = (byte)Button;
			entryBytes[1] = (byte)(textBytes.Length >> 8);
			entryBytes[2] = (byte)textBytes.Length;
			Array.Copy(textBytes, 0, entryBytes, 3, textBytes.Length);
			return entryBytes;
		}

	}

	/// <summary>
	/// Represents a Form message for displaying ECR screens. All ECR screen types (informational,
	/// confirmation, input) inherit from this one.
	/// </summary>
	internal abstract class EcrScreen : RamDoubleByteLengthCommand {
		internal EcrScreen(byte p1, byte ins, byte[] data) : base(0x10, p1, ins, data) {
		}

		/// <summary>
		/// Frame: FF, instruction, P1, P2, two-byte data length, data, then a 0 end-of-layout byte.
		/// The length field does not count that trailing 0.
		/// </summary>
		public override byte[] ToBytes() {
			if (Data == null || Data.Length == 0)
				return new byte[] { 0xFF, Instruction, Param1, Param2, 0, 0, 0 };
			else {
				var dataLength = Data.Length;
				var bytes = new byte[dataLength + 7];
				bytes[0] = 0xFF;
				bytes[1] = Instruction;
				bytes[2] = Param1;
				bytes[3] = Param2;
				bytes[4] = RamUtil.GetHighByte(dataLength);
				bytes[5] = RamUtil.GetLowByte(dataLength);
				Array.Copy(Data, 0, bytes, 6, dataLength);
				bytes[dataLength + 6] = 0;	//End of layout
				return bytes;
			}
		}

		/// <summary>
		/// Turns a plain string, in special font display format, into a LineEntry object.
		/// </summary>
		/// <param name="line">A string prefaced with (S|M|L|X):, where those letters default to
		/// small, medium, large, and extra-large font size respectively.</param>
		/// <returns>A LineEntry built to the font size indicated by the string, and with the string
		/// data, with the font indication removed (hence the requirement that the second character
		/// of the string parameter be a colon).</returns>
		protected static LineEntry ParseLineEntry(string line) {
			// Both literal backslash-n and real newlines become spaces, so a line entry never
			// spans two lines.
			line = line.Replace("\\n", " ").Replace("\n", " ");
			// A string with no recognised prefix keeps its full text and uses the Large font.
			var font = Font.Large;
			if (line.StartsWith("S:")) {
				line = line.Substring(2);
				font = Font.Small;
			} else if (line.StartsWith("M:")) {
				line = line.Substring(2);
				font = Font.Medium;
			} else if (line.StartsWith("L:")) {
				line = line.Substring(2);
				font = Font.Large;
			} else if (line.StartsWith("X:")) {
				line = line.Substring(2);
				font = Font.ExtraLarge;
			}

			return new LineEntry(font, line);
		}

		/// <summary>
		/// Puts the line entry bytes into a list of bytes for a command.
		/// </summary>
		/// <param name="bytes">Bytes list to add entries to</param>
		/// <param name="lines">LineEntry set to add.</param>
		internal static void AddEntriesToCommandBytes(List<byte> bytes, IList<Entry> lines) {
			if (lines != null) {
				// The count is a single byte, so more than 255 entries would wrap. A null list is
				// written as a count of 0.
				bytes.Add((byte)lines.Count);
				foreach (var line in lines)
					bytes.AddRange(line.ToBytes());
			} else
				bytes.Add(0);
		}
	}

	/// <summary>
	/// Represents an ECR screen command that is merely displayed and/or for which there is no
	/// expected entry other than touching or swiping.
	/// </summary>
	/// <remarks>This results in an ECR_TOUCH_INFO command or other similar<para/>
	/// command on the device.</remarks>
	internal class NotificationEcrScreen : EcrScreen {
		private NotificationEcrScreen(byte[] data) : base(0, 0x00, data) { }

		public static NotificationEcrScreen BuildNotificationEcrScreen(LineEntry title, LineEntry[] lineEntries) {
			// A missing title is accepted only if there are lines. A null title is sent as an empty
			// title, and a null lineEntries array throws on its Length
			// check.
			if (title == null || String.IsNullOrEmpty(title.Text))
				if (lineEntries.Length == 0)
					throw new MsrFailureException("All ECR forms require either a title or at least one line of text",
						MsrOperationResult.InvalidForm);
			var dataBytes = new List<byte>();
			dataBytes.AddRange((title ?? new LineEntry(Font.Large, String.Empty)).ToBytes());
			AddEntriesToCommandBytes(dataBytes, lineEntries);
			return new NotificationEcrScreen(dataBytes.ToArray());
		}

		/// <summary>
		/// This allows for a form to be constructed from a set of labeled strings in the device UI<para/>
		/// collection or translated strings.
		/// </summary>
		/// <param name="texts">An array of all string texts in the form: separated by \n characters. The first line<para/>
		/// should be in the form (S|M|L|X)T:text and subsequent lines should be in the form (S|M|L|X)L:text. All <\n>'s in strings are converted automatically to \n characters<para/>
		/// Empty lines are discarded</param>
		/// <returns>NotificationEcrScreen object representing the specified form</returns>
		public static NotificationEcrScreen BuildNotificationEcrScreen(string texts) {
			// Only lines starting with T: or L: are taken as markers. Any other line is parsed for
			// a font prefix and kept only if text remains. A later T: replaces an earlier one.
			var lines = texts.Replace("\\n", "\n").Split(new char[] { '\n' });
			var title = new LineEntry(Font.Large, String.Empty);
			var dataLines = new List<LineEntry>();
			for (var i = 0; i < lines.Length; i++) {
				if (lines[i].StartsWith("T:"))
					title = ParseLineEntry(lines[i].Substring(2));
				else if (lines[i].StartsWith("L:")) {
					var line = ParseLineEntry(lines[i].Substring(2));
					dataLines.Add(line);
				} else {
					var line = ParseLineEntry(lines[i]);
					if (!string.IsNullOrEmpty(line.Text))
						dataLines.Add(line);
				}
			}

			var dataBytes = new List<byte>();
			dataBytes.AddRange(title.ToBytes());
			AddEntriesToCommandBytes(dataBytes, dataLines.ToArray());
			return new NotificationEcrScreen(dataBytes.ToArray());
		}

/// <summary>
/// Every string becomes a Large-font line, including empty strings, which encode as zero-length
/// entries. The title is always empty.
/// </summary>
public static NotificationEcrScreen BuildNotificationEcrScreen(string[] text) {
			var title = new LineEntry(Font.Large, String.Empty);
			var dataLines = new List<LineEntry>();
			foreach (var line in text)
				dataLines.Add(new LineEntry(Font.Large, line));

			var dataBytes = new List<byte>();
			dataBytes.AddRange(title.ToBytes());
			AddEntriesToCommandBytes(dataBytes, dataLines.ToArray());
			return new NotificationEcrScreen(dataBytes.ToArray());
		}
	}

	/// <summary>
	/// Represents an ECR screen that has options displayed for the user.
	/// </summary>
	/// <remarks>This results in an ECR_CONFIRM_PROMPT command and some other similar commands on the device.</remarks>
	internal class ConfirmationPromptEcrScreen : EcrScreen {
		private ConfirmationPromptEcrScreen(byte[] data, byte p2) : base(1, p2, data) { }

		/// <summary>
		/// Creates a new ConfirmationPromptEcrScreen object.
		/// </summary>
		/// <param name="title">Parsed representation of the title slot of the form. This can be null</param>
		/// <param name="lineEntries">Parsed representations of the line entries of the form. Can be
		/// null, but then must specify a menu (using the <paramref name="menuEntries"/> parameter)</param>
		/// <param name="buttonEntries">Parsed representation of the buttons of the form. If the form
		/// is null or empty, <paramref name="defaultButtons"/> is used to select the default buttons.</param>
		/// <param name="menuEntries">Parsed representation of the inputs of the form. If null or
		/// empty, the form is not a menu. This property and the <paramref name="title"/> must not
		/// both be null.</param>
		/// <param name="timeout">Optional. The number of seconds a user has to take action on (or touch) the
		/// form before the form is automatically dismissed. Must be a number between 0 and 32767,
		/// inclusive, or 65535 to use the device's timeout.</param>
		/// <param name="defaultButtons">Button values that are used if the <paramref name="buttonEntries"/>
		/// array is null or empty.</param>
		/// <remarks>This only works with a complete sentence, with separate display and auto-enter
		/// fields specified in the form.</remarks>
		public static ConfirmationPromptEcrScreen BuildConfirmationPromptEcrScreen(LineEntry title, LineEntry[] lineEntries,
			ButtonEntry[] buttonEntries, TextEntry[] menuEntries, UInt16? timeout,
			params Button[] defaultButtons) {
			// When no buttons are given, the passed defaults are used, or Cancel and Enter if none
			// are passed. Either way each button has empty text.
			if (buttonEntries == null || buttonEntries.Length == 0) {
				if (defaultButtons == null || defaultButtons.Length == 0)
					buttonEntries = new ButtonEntry[] { new ButtonEntry(Button.Cancel, String.Empty), new ButtonEntry(Button.Enter, String.Empty) };
				else {
					var defaultButtonEntries = new List<ButtonEntry>();
					foreach (var entry in defaultButtons)
						defaultButtonEntries.Add(new ButtonEntry(entry, String.Empty));
					buttonEntries = defaultButtonEntries.ToArray();
				}
			}

			// This check runs after the button defaults are filled, but before title and lines are
			// encoded. A null lineEntries array throws here when the title is empty.
			if (title == null || String.IsNullOrEmpty(title.Text))
				if (lineEntries.Length == 0)
					throw new MsrFailureException("All ECR forms require either a title or at least one line of text",
						MsrOperationResult.InvalidForm);

			// A missing timeout becomes 0xFFFF, the device default. It is written big-endian after
			// the button list.
			var cmdTimeout = (timeout.HasValue) ? timeout.Value : (UInt16)0xFFFF;
			var dataBytes = new List<byte>();
			dataBytes.AddRange((title ?? new LineEntry(Font.Large, String.Empty)).ToBytes());
			AddEntriesToCommandBytes(dataBytes, lineEntries);
			AddEntriesToCommandBytes(dataBytes, buttonEntries);
			dataBytes.Add((byte)(cmdTimeout >> 8));
			dataBytes.Add((byte)cmdTimeout);
			byte displayOptions = 0;
			// A non-empty menu sets display option 0x03, which is sent as P2. The menu list and a
			// trailing begin byte are appended only in that case.
			if (menuEntries != null && menuEntries.Length > 0) {
				displayOptions = 0x03;
				AddEntriesToCommandBytes(dataBytes, menuEntries);
				dataBytes.Add(0x00);  //Menu begin argument (only choice)
			}
			return new ConfirmationPromptEcrScreen(dataBytes.ToArray(), displayOptions);
		}

		/// <summary>
		/// Creates a new ConfirmationPromptEcrScreen object, with the form content obtained from the
		/// formLines argument.
		/// </summary>
		/// <param name="header">Optional, but required if all the form lines start with B:. If you
		/// need a title with fewer than 10 characters, you can add a T: entry to the form.</param>
		/// <param name="formLines">Array of lines of text to display on the form. See the remarks<para/>
		/// section for the format of this data.</param>
		/// <param name="currentLanguageCode">ISO-639-2 language code of the current language. This
		/// is used after the \\P entry is discovered in the form lines.</param>
		/// <param name="defaultLanguageCode">ISO-639-2 language code to use by default. This is used
		/// after the \\P entry is discovered in the form lines.</param>
		/// <param name="placeholders">A dictionary with key values for placefolder names that are<para/>
		/// available in the form lines and values to replace them with before sending to the device.</param>
		/// <param name="timeout">Optional. The number of seconds a user has to take action on (or touch) the
		/// form before the form is automatically dismissed. Must be a number between 0 and 32767,
		/// inclusive, or 65535 to use the device's timeout.</param>
		/// <param name="owner">The RamMsrDevice that owns the RamForm object. Used for logging,
		/// but in good coding, should also be the owner of this object (the ConfirmationPromptEcrScreen instance)<para/>
		/// once this constructor is finished being executed.</param>
		/// <param name="defaultButtons">Button values that are used if the form lines don't contain
		/// B: entries.</param>
		/// <returns>A new ConfirmationPromptEcrScreen object representing the specified<para/>
		/// form.</returns>
		/// <remarks>This only works with a complete sentence, with separate display and auto-enter
		/// fields specified in the form.</remarks>
		public static ConfirmationPromptEcrScreen BuildConfirmationPromptEcrScreen(string header, string[] formLines,
			string currentLanguageCode, string defaultLanguageCode, IDictionary<string, string> placeholders,
			UInt16? timeout, RamLib.RamMsrDevice owner, params Button[] defaultButtons) {

			if (formLines == null || formLines.Length == 0)
				throw new ArgumentNullException("formLines");

			// The header, when given, is placed before the form lines so RamForm treats it as the
			// first line.
			var linesToPass = new List<string>(formLines.Length + (header == null ? 0 : 1));
			if (header != null)
				linesToPass.Add(header);
			linesToPass.AddRange(formLines);

			var form = new RamForm(currentLanguageCode, defaultLanguageCode, owner);
			form.Load(linesToPass.ToArray(), placeholders, true, true);

			formLines = form.GetPlainTextLines();

			// The title is parsed from an empty string, so with no T: line the title is an empty
			// Large-font entry.
			var title = ParseLineEntry(String.Empty);
			var dataLines = new List<LineEntry>();
			var buttonEntries = new List<ButtonEntry>();

			var menuEntries = new List<TextEntry>();
			for (var i = 0; i < formLines.Length; i++) {
				if (formLines[i].StartsWith("T:"))
					title = ParseLineEntry(formLines[i].Substring(2));
				else if (formLines[i].StartsWith("B:")) {
					var button = ParseButtonEntry(formLines[i]);
					buttonEntries.Add(button);
				} else if (formLines[i].StartsWith("L:")) {
					var line = ParseLineEntry(formLines[i].Substring(2));
					dataLines.Add(line);
				} else if (formLines[i].StartsWith("M:")) {
					var textEntry = ParseMenuEntry(formLines[i].Substring(2));
					// Menu entries that are blank or only whitespace are dropped. Line entries are
					// dropped only when empty after prefix parsing.
					if (!string.IsNullOrEmpty(textEntry.Text?.Trim()))
						menuEntries.Add(textEntry);
				} else {
					var line = ParseLineEntry(formLines[i]);
					if (!string.IsNullOrEmpty(line.Text))
						dataLines.Add(line);
				}
			}
			return BuildConfirmationPromptEcrScreen(title, dataLines.ToArray(), buttonEntries.ToArray(), menuEntries.ToArray(),
				timeout, defaultButtons);
		}

		/// <summary>
		/// Creates a new ButtonEntry object based on a string in the form ({E|H|N|P|X|B}:)(S|M|L|X):text
		/// </summary>
		/// <param name="line">String to be parsed for button entry</param>
		/// <returns>A new ButtonEntry object, based on a string in the form<para/>
		/// ({E|H|N|P|X|B}:)(S|M|L|X):text</returns>
		private static ButtonEntry ParseButtonEntry(string line) {
			// The leading "B:" was already matched by the caller and is stripped here. An unknown
			// type letter leaves the text intact and defaults to Enter.
			line = line.Substring(2);
			var type = Button.Enter;
			if (line.StartsWith("E:")) {
				line = line.Substring(2);
				type = Button.Enter;
			} else if (line.StartsWith("H:")) {
				line = line.Substring(2);
				type = Button.Home;
			} else if (line.StartsWith("N:")) {
				line = line.Substring(2);
				type = Button.Next;
			} else if (line.StartsWith("P:")) {
				line = line.Substring(2);
				type = Button.Previous;
			} else if (line.StartsWith("X:")) {
				line = line.Substring(2);
				type = Button.Cancel;
			} else if (line.StartsWith("B:")) {
				line = line.Substring(2);
				type = Button.Clear;
			}
			return new ButtonEntry(type, line);
		}

		private static TextEntry ParseMenuEntry(string line) {
			line = line.Replace("\\n", " ").Replace("\n", " ");
			return new TextEntry(line);
		}
	}
}
