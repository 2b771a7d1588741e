using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    /// <summary>
    /// Capture request; adds the tender fields to the amount and manual-entry flags.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaPaymentCaptureMessage : VscaPaymentMessage
    {
        #region XML Serializable

        /// <summary>
        /// Data cleared from PINpad for Tender 1
        /// </summary>
        [XmlElement("POS_TENDER1")]
        [Category("\t2-Common")]
        public string PosTender1 { get; set; }

        /// <summary>
        /// Action for Tender 1
        /// </summary>
        [XmlElement("TENDER1_ACTION")]
        [Category("\t2-Common")]
        public string Tender1Action { get; set; }

        #endregion
    }
}
