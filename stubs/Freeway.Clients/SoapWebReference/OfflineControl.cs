// Stands in for the SOAP data type OfflineControl of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class OfflineControl
    {
        public string dtk { get; set; }
        public string retryCount { get; set; }
        public string safSystemId { get; set; }
        public string cao { get; set; }
        public string originalSubmitDate { get; set; }
        public string paymentKey { get; set; }
        public string safRequestId { get; set; }
    }
}
