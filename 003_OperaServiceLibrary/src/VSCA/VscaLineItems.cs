/*
 * Body of LINE_ITEMS: XmlElement on each list writes every item as a repeated MERCHANDISE or OFFER
 * element with no wrapper, and the constructor starts both lists empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [System.Serializable]
    public class VscaLineItems
    {
        public VscaLineItems()
        {
            Merchandises = new List<VscaLineItemMerchandise>();
            Offer = new List<VscaLineItemOffer>();
        }

        [XmlElement("MERCHANDISE")]
        public List<VscaLineItemMerchandise> Merchandises { get; set; }

        [XmlElement("OFFER")]
        public List<VscaLineItemOffer> Offer { get; set; }
    }
}
