/*
 * Serializes card details for transaction events as a cardData XML element, with one child element
 * per property.
 */
using System.Xml.Serialization;

namespace WelsaLor.TransFlow.Events
{
    /// <summary>
    /// Reveals card information (card reading is associated with a non-urgent payment request)
    /// </summary>
    [XmlRoot("cardData")]
    [XmlType("cardData")]
    public class CardEventData
    {
        [XmlElement("entryMode")]
        public string EntryMode { get; set; }

        /// <summary>
        /// A bool is always written, as true or false.
        /// </summary>
        [XmlElement("encrypted")]
        public bool Encrypted { get; set; }

        [XmlElement("aid")]
        public string Aid { get; set; }

        [XmlElement("bin")]
        public string Bin { get; set; }

        [XmlElement("nameOnCard")]
        public string NameOnCard { get; set; }

        [XmlElement("track1Masked")]
        public string Track1Masked { get; set; }

        [XmlElement("track2Masked")]
        public string Track2Masked { get; set; }

        /// <summary>
        /// Clear track elements sit beside the masked ones. XmlSerializer omits any string element
        /// whose value is null, so only populated tracks appear.
        /// </summary>
        [XmlElement("track1")]
        public string Track1 { get; set; }

        [XmlElement("track2")]
        public string Track2 { get; set; }

        [XmlElement("track3")]
        public string Track3 { get; set; }

        [XmlElement("panMasked")]
        public string PanMasked { get; set; }
    }
}
