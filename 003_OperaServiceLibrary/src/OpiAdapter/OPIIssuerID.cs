/*
 * Defines the XML shape of an issuer map for XmlSerializer: a root OpiIssuers element holds
 * repeated Issuer elements, each with priority, IssuerName, Network and CardType attributes and an
 * IssuerId read from the element text.
 */
using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    [XmlRoot("OpiIssuers")]
    public class OPIIssuerIDMapElements
    {
        [XmlElement("Issuer")]
        public OPIIssuerIDMapElement[] Issuer { get; set; }
    }

    public class OPIIssuerIDMapElement
    {
        [XmlAttribute("priority")]
        public int priority { get; set; }

        [XmlAttribute("IssuerName")]
        public string IssuerName { get; set; }

        [XmlAttribute("Network")]
        public string Network { get; set; }

        [XmlAttribute("CardType")]
        public string CardType { get; set; }

        [XmlText]
        public IssuerId ID { get; set; }
    }
}
