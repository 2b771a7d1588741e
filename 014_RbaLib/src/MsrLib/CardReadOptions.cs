using System;
using System.Collections.Generic;

namespace MsrLib
{
    /// <summary>
    /// Using this class, a programmer may control prompt and display options for smart card insert and swipe, as well as perform processing on the results.
    /// </summary>
    public class CardReadOptions
    {
        /// <summary>
        /// Backing field for Prompt; null until set, and nothing checks or trims the value on
        /// assignment.
        /// </summary>
        string _message;

        /// <summary>
        /// Gets or sets the prompt message to display when prompting the operator to insert or swipe the customer's card. Defaults to no value.
        /// </summary>
        /// <remarks>
        /// Line breaks in the prompt may be specified by java-esque "\n" constructs (this was never documented).
        /// 
        /// If this value is not specified, the operator may bypass chip insertion operations when using a KPP. (RBA-2257)
        /// </remarks>
        public String Prompt
        {
            get { return _message; }
            set { _message = value; }
        }

        string _formName;

        /// <summary>
        /// Gets or sets the name of an XSLT-based customer keypad entry form to display.
        /// </summary>
        /// <remarks>
        /// The undocumented "Standard" keypad form will be used if not explicitly specified.
        /// </remarks>
        public String FormName
        {
            get { return _formName; }
            set { _formName = value; }
        }

        /// <summary>
        /// Marked as an error, so any code that still reads or writes this property fails to
        /// compile; ForcedEntryMode takes its place.
        /// </summary>
        [Obsolete("Replaced by ForcedEntryMode", true)]
        public bool ForceManualEntry { get; set; }

        /// <summary>
        /// Gets or sets the value of the "Forced entry mode" property in order to temporarily
        /// change the configuration value for a specific card read operation.
        /// </summary>
        /// <remarks>
        /// May be any of the standard values described in <see cref="MsrDevicePropertyValue.ForcedEntryMode_ChipPinEntry_Full"/>
        /// If no value is set, the configured value of "Forced entry mode" will be used for
        /// manual entry mode.
        /// </remarks>
        public String ForcedEntryMode { get; set; }

		/// <summary>
		/// Gets or sets the names of SPIC parameters to display in the custom form.
		/// Has no effect on files configured to use formName="Standard" to use the standard keypad, as the standard keypad controls background graphics.
		/// </summary>
		/// <remarks>
		/// [RBA-1154] This property may not be supported in later versions.
		/// </remarks>
		public String[] DisplayLines
        {
            get { return _displayLines; }
            set { _displayLines = value; }
        }
		/// <summary>
		/// The array is stored and returned by reference, so element changes a caller makes after
		/// assigning it are seen here.
		/// </summary>
		String[] _displayLines;

		/// <summary>
		/// Typed as object, so nothing here checks what kind of value was supplied; the receiving
		/// form gets it as is.
		/// </summary>
		object _customFormParameters;

		/// <summary>
		/// Gets/Sets the value of a parameter that is passed to a custom form. This may be a form-specific value, but a recommended value is a List&lt;SPICParameterValue&gt;.
		/// </summary>
		public object CustomFormParameters
		{
			get { return _customFormParameters; }
			set { _customFormParameters = value; }
		}
    }
}
