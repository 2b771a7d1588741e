// Stands in for the SOAP data type LoyaltyService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class LoyaltyService
    {
        public string cardType { get; set; }
        public string cardNumber { get; set; }
        public string appId { get; set; }
        public string idBlock { get; set; }
        public string idKsn { get; set; }
        public string run { get; set; }
    }
}
