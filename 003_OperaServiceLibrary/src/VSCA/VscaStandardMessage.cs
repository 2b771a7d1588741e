/*
 * Adds the COUNTER, MAC and MAC_LABEL elements to VscaRequestBaseMessage. It is the base of the
 * payment, session and test-MAC requests, so all of those serialize these three elements. Counter
 * is an int and is written as 0 when it is not set, while XmlSerializer leaves out a null MAC or
 * MACLabel.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaStandardMessage : VscaRequestBaseMessage
    {
        #region XML Serializable

        /// <summary>
        /// Sequential Number
        /// </summary>
        [XmlElement("COUNTER")]
        [Category("\t4-Security")]
        public int Counter { get; set; }

        /// <summary>
        /// Message Authentication Response
        /// </summary>
        [XmlElement("MAC")]
        [Category("\t4-Security")]
        public string MAC { get; set; }

        /// <summary>
        /// MAC Key Identifier
        /// </summary>
        [XmlElement("MAC_LABEL")]
        [Category("\t4-Security")]
        public string MACLabel { get; set; }
        #endregion
    }
}
