using System;
using System.Xml.Serialization;

namespace MsrLib
{
	/// <summary>
	/// This class descibes the contents of the display for a customer device before a
	/// signature capture session begins.
	/// </summary>
	[Serializable]
	public class LineItemDisplayOptions
	{
		private LineItemDisplayMode _mode;
		private String _customForm;
		private String _customPrompt;
		private String[] _displayLines;
		private object _customFormParameters;

		public LineItemDisplayMode Mode
		{
			get { return _mode; }
			set { _mode = value; }
		}

		/// <summary>
		/// Top-level message shown on the display if CustomForm mode is chosen
		/// </summary>
		public String CustomPrompt
		{
			get { return _customPrompt; }
			set { _customPrompt = value; }
		}

		/// <summary>
		/// Custom HTML form to be printed on the display if CustomForm mode is chosen
		/// </summary>
		public String CustomForm
		{
			get { return _customForm; }
			set { _customForm = value; }
		}

		/// <summary>
		/// Lines to be printed on the display if SimpleText mode is chosen
		/// </summary>
		public String[] DisplayLines
		{
			get { return _displayLines; }
			set { _displayLines = value; }
		}

		/// <summary>
		/// Object to be inserted into the CustomForm template if CustomForm mode is chosen
		/// </summary>
		public Object CustomFormParameters
		{
			get { return _customFormParameters; }
			set { _customFormParameters = value; }
		}
	}
}
