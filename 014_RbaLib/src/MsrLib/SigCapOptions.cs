using System;

namespace MsrLib {
	/// <summary>
	/// What the device shows while it captures a signature.
	/// </summary>
	[Serializable]
	public class SigCapOptions {
		private string _prompt;
		private string[] _displayLines;

		public string Prompt { get { return _prompt; } set { _prompt = value; } }

		public string[] DisplayLines { get { return _displayLines; } set { _displayLines = value; } }
	}
}
