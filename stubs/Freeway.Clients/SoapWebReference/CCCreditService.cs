// Stands in for the SOAP data type CCCreditService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class CCCreditService
    {
        public string transType { get; set; }
        public string offlineCode { get; set; }
        public string returnBalance { get; set; }
        public string businessDate { get; set; }
        public string billPayment { get; set; }
        public string recurring { get; set; }
        public string commerceIndicator { get; set; }
        public string partialPaymentId { get; set; }
        public string lastPaymentFlag { get; set; }
        public string industryDatatype { get; set; }
        public string run { get; set; }
        public string offline { get; set; }
    }
}
