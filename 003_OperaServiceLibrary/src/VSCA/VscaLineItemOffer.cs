/*
 * Offer line adding an offer type, an amount and an OFFER_LINE_ITEM number to the base item
 * fields, which XmlSerializer writes first.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [System.Serializable]
    public class VscaLineItemOffer : VscaLineItemBase
    {
        [XmlElement("TYPE")]
        public OfferType Type { get; set; }

        [XmlElement("OFFER_AMOUNT")]
        public decimal Amount { get; set; }

        [XmlElement("OFFER_LINE_ITEM")]
        public int OfferLineItemID { get; set; }
    }
}
