// Stands in for the SOAP data type VoidReply of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class VoidReply
    {
        public string reasonCode { get; set; }
        public string amount { get; set; }
        public string partialAmount { get; set; }
        public string prevRequestID { get; set; }
        public string requestDateTime { get; set; }
        public string processorResponseCode { get; set; }
        public string processorResponseMessage { get; set; }
        public string processorTransactionID { get; set; }
        public string reconciliationID { get; set; }
    }
}
