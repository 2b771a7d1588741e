/*
 * Void TRANSACTION request. It derives from VscaPaymentMessageBase rather than VscaPaymentMessage,
 * so it has no amount, manual-entry or force elements, and it adds CTROUTD as a plain string.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaPaymentVoidMessage : VscaPaymentMessageBase
    {
        #region XML Serializable

        /// <summary>
        /// ReferenceData
        /// </summary>
        [XmlElement("CTROUTD")]
        [Category("\t1-Required Input")]
        public string CTROUTD { get; set; }

        #endregion
    }
}
