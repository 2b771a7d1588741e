// Stands in for the SOAP data type DonationDetail of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name and the callers read, as properties.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class DonationDetail
    {
        public string providerId { get; set; }
        public string promptMethod { get; set; }
        public string charityMerchantNumber { get; set; }
    }
}
