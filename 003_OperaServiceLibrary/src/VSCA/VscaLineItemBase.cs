/*
 * Fields shared by merchandise and offer lines: LINE_ITEM_ID, SKU, description and font colour
 * value; LineItemManager keys its dictionaries on ID, so IDs must be unique per kind.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [System.Serializable]
    public abstract class VscaLineItemBase
    {
        [XmlElement("LINE_ITEM_ID")]
        [System.ComponentModel.Category("	1-Required Input")]
        public int ID { get; set; }

        [XmlElement("SKU")]
        public string SKU { get; set; }

        [XmlElement("DESCRIPTION")]
        [System.ComponentModel.Category("	2-Common")]
        public string Description { get; set; }

        [XmlElement("FONT_COL_VALUE")]
        public decimal FontColorValue { get; set; }
    }
}
