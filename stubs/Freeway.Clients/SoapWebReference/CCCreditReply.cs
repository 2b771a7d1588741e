// Stands in for the SOAP data type CCCreditReply of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class CCCreditReply
    {
        public string reasonCode { get; set; }
        public string amount { get; set; }
        public string accountBalance { get; set; }
        public string authorizationCode { get; set; }
        public string cardType { get; set; }
        public string chipData { get; set; }
        public string processorResponseCode { get; set; }
        public string processorResponseMessage { get; set; }
        public string processorTransactionID { get; set; }
        public string reconciliationID { get; set; }
    }
}
