using System;

namespace MsrLib {
	/// <summary>
	/// What to prompt the cardholder for in a user-input operation: the kind of input, the prompt,
	/// its format and limits, and how the entry is protected.
	/// </summary>
	[Serializable]
	public class UserInputOptions : FormDisplayOptions {
		private UserInputMode _mode;
		private UserInputPrompt _prompt;
		private string _customPrompt;
		private UserInputFormat _format;
		private string _customFormat;
		private char _maskCharacter;
		private int _minInputLength;
		private int _maxInputLength;
		private string[] _menuItems;
		private SecurityMode _securityMode;
		private bool _restoreState = true;

		public UserInputMode Mode { get { return _mode; } set { _mode = value; } }

		public UserInputPrompt Prompt { get { return _prompt; } set { _prompt = value; } }

		/// <summary>
		/// The prompt text when Prompt is Custom.
		/// </summary>
		public string CustomPrompt { get { return _customPrompt; } set { _customPrompt = value; } }

		public UserInputFormat Format { get { return _format; } set { _format = value; } }

		/// <summary>
		/// The input format when Format is Custom.
		/// </summary>
		public string CustomFormat { get { return _customFormat; } set { _customFormat = value; } }

		/// <summary>
		/// The character shown in place of each entered character when the entry is masked.
		/// </summary>
		public char MaskCharacter { get { return _maskCharacter; } set { _maskCharacter = value; } }

		public int MinInputLength { get { return _minInputLength; } set { _minInputLength = value; } }

		public int MaxInputLength { get { return _maxInputLength; } set { _maxInputLength = value; } }

		/// <summary>
		/// The entries of a Menu prompt.
		/// </summary>
		public string[] MenuItems { get { return _menuItems; } set { _menuItems = value; } }

		public SecurityMode SecurityMode { get { return _securityMode; } set { _securityMode = value; } }

		/// <summary>
		/// Put the device's previous screen back when the operation ends (the default).
		/// </summary>
		public bool RestoreState { get { return _restoreState; } set { _restoreState = value; } }
	}
}
