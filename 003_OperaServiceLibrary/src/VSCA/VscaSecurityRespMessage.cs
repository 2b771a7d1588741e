/*
 * Security RESPONSE that adds MAC_KEY, MAC_LABEL and ENTRY_CODE to the base result fields. It
 * extends VscaResponseBaseMessage directly, so unlike VscaResponseMessage it has no COUNTER
 * element.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "RESPONSE")]
    public class VscaSecurityRespMessage : VscaResponseBaseMessage
    {
        #region XML Serializable

        [XmlElement("MAC_KEY")]
        [Category("\t9-Security")]
        public string MACKey { get; set; }

        [XmlElement("MAC_LABEL")]
        [Category("\t9-Security")]
        public string MACLabel { get; set; }

        [XmlElement("ENTRY_CODE")]
        [Category("\t9-Security")]
        public string EntryCode { get; set; }

        #endregion
    }
}
