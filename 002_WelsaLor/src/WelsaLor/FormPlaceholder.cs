using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// A value put into a named field of a device form; a button state, when set, shows, hides or
    /// keeps the button of that id.
    /// </summary>
    [XmlType("ph")]
    public class FormPlaceholder
    {
        private ButtonState _buttonState;

        [XmlAttribute("id")]
        public string id { get; set; }

        [XmlAttribute("value")]
        public string value { get; set; }

        /// <summary>
        /// Setting it marks it specified, so only placeholders that name a state change a button.
        /// </summary>
        [XmlAttribute("buttonState")]
        public ButtonState buttonState
        {
            get { return _buttonState; }
            set { _buttonState = value; buttonStateSpecified = true; }
        }

        [XmlIgnore]
        public bool buttonStateSpecified { get; set; }
    }
}
