/*
 * Holds one RECEIPT element of a payment response as a list of TEXTLINE strings, one entry per
 * repeated element, in document order. The constructor starts TextLines as an empty list rather
 * than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "RECEIPT")]
    public class VscaPaymentRespReceipt
    {
        #region Constructor(s)

        public VscaPaymentRespReceipt()
        {
            TextLines = new List<string>();
        }

        #endregion

        #region XML Serializable

        /// <summary>
        /// Text data of receipt to print
        /// </summary>
        [XmlElement("TEXTLINE")]
        public List<string> TextLines { get; set; }

        #endregion
    }
}
