using System;

namespace MsrLib {
	/// <summary>
	/// What the device shows while an operation runs: lines of text (fixed or scrolling) and the
	/// parameters of a custom form.
	/// </summary>
	[Serializable]
	public class UpdateDisplayOptions {
		private string[] _displayLines;
		private LineDisplayMode _lineDisplayMode;
		private object _customFormParameters;

		/// <summary>
		/// Lines shown on the device; null leaves the display as it is.
		/// </summary>
		public string[] DisplayLines { get { return _displayLines; } set { _displayLines = value; } }

		public LineDisplayMode LineDisplayMode { get { return _lineDisplayMode; } set { _lineDisplayMode = value; } }

		/// <summary>
		/// Clear the line display before the new lines are shown.
		/// </summary>
		public bool ClearLineDisplay { get; set; }

		/// <summary>
		/// Values inserted into the custom form.
		/// </summary>
		public object CustomFormParameters { get { return _customFormParameters; } set { _customFormParameters = value; } }
	}
}
