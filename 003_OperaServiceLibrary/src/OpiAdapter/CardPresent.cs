using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// OPI CardPresent: whether the card is at the terminal or the payment is mail/telephone order.
    /// </summary>
    public enum CardPresent
    {
        /// <summary>Not set: the element is left out of the XML.</summary>
        NONE,
        [XmlEnum("0")]
        NotPresent,
        [XmlEnum("1")]
        Present,
        [XmlEnum("2")]
        MOTO,
        [XmlEnum("3")]
        RecurringMOTO,
        [XmlEnum("4")]
        InstallmentMOTO,
    }
}
