// Stands in for the SOAP data type DonationDetail of the Freeway gateway client (outside code):
// the members the callers use.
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
