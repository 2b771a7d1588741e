/*
 * Merchandise line adding UPC, quantity, unit price and extended price to the base item fields.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [System.Serializable]
    public class VscaLineItemMerchandise : VscaLineItemBase
    {
        [XmlElement("UPC")]
        public string UPC { get; set; }

        [XmlElement("QUANTITY")]
        [System.ComponentModel.Category("	2-Common")]
        public int Quantity { get; set; }

        [XmlElement("UNIT_PRICE")]
        [System.ComponentModel.Category("	2-Common")]
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Stored as sent; nothing here or in LineItemManager checks it against quantity times unit
        /// price.
        /// </summary>
        [XmlElement("EXTENDED_PRICE")]
        [System.ComponentModel.Category("	2-Common")]
        public decimal TotalPrice { get; set; }
    }
}
