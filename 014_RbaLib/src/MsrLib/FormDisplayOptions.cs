using System;

namespace MsrLib {
	/// <summary>
	/// This class inherits from <see cref="UpdateDisplayOptions" /> and enables the
	/// usage of a custom screen when updating the pinpad's display.
	/// </summary>
	[Serializable]
	public abstract class FormDisplayOptions : UpdateDisplayOptions {
        /// <summary>
        /// Null means no custom form was set. These fields are serialized along with the base
        /// options.
        /// </summary>
        private string _customForm;
        /// <summary>
        /// Controls whether the SREDKey response lines are shown after the input screen.
        /// </summary>
        private bool _appendDisplayLines;
        /// <summary>
        /// Controls whether the display lines are cleared once input arrives.
        /// </summary>
        private bool _clearDisplayLinesAfterInput;

		/// <summary>
		/// This property accepts a string value that indicates the form (screen) to be displayed on the pinpad
		/// </summary>
		public string CustomForm { get { return _customForm; } set { _customForm = value; } }
		
		/// <summary>
		/// Append the display lines returned from the SREDKey after user input option flag.
		/// </summary>
		/// <remarks>When set to true, this flag will append the display lines from the SREDKey response
		/// after the user input screen.</remarks>
		public bool AppendDisplayLines { get { return _appendDisplayLines; } set { _appendDisplayLines = value; } }
		
        /// <summary>
        /// This property accepts a boolean value that indicates whether to clear the display lines after receiving user input
        /// </summary>
        public bool ClearDisplayLinesAfterInput { get { return _clearDisplayLinesAfterInput; } set { _clearDisplayLinesAfterInput = value; } }
    }
}
