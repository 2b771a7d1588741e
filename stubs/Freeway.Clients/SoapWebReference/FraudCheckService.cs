// Stands in for the SOAP data type FraudCheckService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class FraudCheckService
    {
        public string referenceId { get; set; }
        public string option { get; set; }
        public string order { get; set; }
        public string voidThreshold { get; set; }
        public string authData { get; set; }
        public string captchaData { get; set; }
        public string failCount { get; set; }
        public string[] failedRequests { get; set; }
        public string run { get; set; }
    }
}
