/*
 * TRANSACTION message for changing one existing merchandise line named by LINE_ITEM_ID;
 * LineItemManager replaces quantity and both prices, and keeps the stored description when
 * DESCRIPTION is absent.
 */
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [System.Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaLineItemOverrideMessage : VscaLineItemMessageBase
    {
        [XmlElement("LINE_ITEM_ID")]
        public int ID { get; set; }

        [XmlElement("DESCRIPTION")]
        public string Description { get; set; }

        [XmlElement("QUANTITY")]
        public int Quantity { get; set; }

        [XmlElement("UNIT_PRICE")]
        public decimal UnitPrice { get; set; }

        [XmlElement("EXTENDED_PRICE")]
        public decimal TotalPrice { get; set; }
    }
}
