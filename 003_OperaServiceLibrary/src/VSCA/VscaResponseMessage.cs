/*
 * Adds the COUNTER element to the result fields of VscaResponseBaseMessage and is the base of
 * VscaDeviceRespMessage and VscaPaymentRespMessage. The parameterless constructor leaves every
 * field at its default. The other constructor fills the four result fields through the base
 * constructor and then sets Counter.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "RESPONSE")]
    public class VscaResponseMessage : VscaResponseBaseMessage
    {
        #region Constructor(s)

        internal VscaResponseMessage()
        {
        }

        internal VscaResponseMessage(string responseText, string result, int resultCode, string status, int counter) : base(responseText, result, resultCode, status)
        {
            Counter = counter;
        }
        #endregion

        #region XML Serializable

        /// <summary>
        /// Sequential number for message flow monitoring
        /// </summary>
        [XmlElement("COUNTER")]
        [Category("\t9-Security")]
        public int Counter { get; set; }

        #endregion
    }
}
