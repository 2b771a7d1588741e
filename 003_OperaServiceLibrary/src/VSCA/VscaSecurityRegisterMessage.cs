/*
 * Register TRANSACTION request that adds ENTRY_CODE, KEY and REG_VER to VscaRequestBaseMessage. It
 * skips VscaStandardMessage, so unlike the payment, session and test-MAC requests it carries no
 * COUNTER, MAC or MAC_LABEL elements.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaSecurityRegisterMessage : VscaRequestBaseMessage
    {
        #region XML Serializable

        [XmlElement("ENTRY_CODE")]
        [Category("\t2-Common")]
        public string EntryCode { get; set; }

        [XmlElement("KEY")]
        [Category("\t1-Required Input")]
        public string Key { get; set; }

        /// <remarks>
        /// Undocumented feature
        /// </remarks>
        [XmlElement("REG_VER")]
        public string RegVer { get; set; }

        #endregion

    }
}
