/*
 * TRANSACTION request that adds only MAC_LABEL to VscaRequestBaseMessage; because it skips
 * VscaStandardMessage, it sends no COUNTER or MAC.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaSecurityUnRegisterMessage : VscaRequestBaseMessage
    {
        #region XML Serializable

        [XmlElement("MAC_LABEL")]
        [Category("\t1-Required Input")]
        public string MACLabel { get; set; }

        #endregion
    }
}
