/*
 * TRANSACTION message carrying running totals plus a LINE_ITEMS block, used for add and remove
 * requests.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [System.Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaLineItemMessage : VscaLineItemMessageBase
    {
        public VscaLineItemMessage()
        {
            // XmlSerializer keeps this object when LINE_ITEMS is absent, so LineItemManager loops
            // over empty lists.
            LineItems = new VscaLineItems();
        }

        [XmlElement("LINE_ITEMS")]
        [System.ComponentModel.Category("	2-Common")]
        public VscaLineItems LineItems { get; set; }
    }
}
