// Stands in for the SOAP data type Card of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class Card
    {
        public string accountNumber { get; set; }
        public string accountType { get; set; }
        public string cardType { get; set; }
        public string tokenSubtype { get; set; }
        public string subtype { get; set; }
        public string issuer { get; set; }
        public string cvIndicator { get; set; }
        public string cvNumber { get; set; }
        public string expirationMonth { get; set; }
        public string expirationYear { get; set; }
        public string issueNumber { get; set; }
        public string nameOnCard { get; set; }
        public string startMonth { get; set; }
        public string startYear { get; set; }
        public string serviceRestrictionCode { get; set; }
        public string pinKsn { get; set; }
        public string pinBlock { get; set; }
        public string voucherNumber { get; set; }
        public string plData1 { get; set; }
        public string plData2 { get; set; }
        public string pass { get; set; }
    }
}
