/*
 * TRANSACTION message that adds a card input method, three display text lines and a POS_RECON
 * value, each as a string child element, to the standard message fields.
 */
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [System.Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaDeviceMessage : VscaStandardMessage
    {
        [XmlElement("CARD_INPUT_METHOD")]
        [System.ComponentModel.Category("	2-Common")]
        public new string CardInputMethod { get; set; }

        [XmlElement("DISPLAY_TEXT1")]
        public string DisplayText1 { get; set; }

        [XmlElement("DISPLAY_TEXT2")]
        public string DisplayText2 { get; set; }

        [XmlElement("DISPLAY_TEXT3")]
        public string DisplayText3 { get; set; }

        [XmlElement("POS_RECON")]
        public string PosRecon { get; set; }
    }
}
