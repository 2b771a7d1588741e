// Stands in for the SOAP data type TokenInformation of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class TokenInformation
    {
        public string token { get; set; }
        public string tokenExpiration { get; set; }
        public string accountNumberMasked { get; set; }
        public string brand { get; set; }
        public string cardType { get; set; }
        public string cardExpirationMonth { get; set; }
        public string cardExpirationYear { get; set; }
    }
}
