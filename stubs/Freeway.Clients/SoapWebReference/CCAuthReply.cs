// Stands in for the SOAP data type CCAuthReply of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class CCAuthReply
    {
        public string reasonCode { get; set; }
        public string amount { get; set; }
        public string partialAmount { get; set; }
        public string amountDelta { get; set; }
        public string accountBalance { get; set; }
        public string authorizationCode { get; set; }
        public string authorizedDateTime { get; set; }
        public string requestDateTime { get; set; }
        public string avsCode { get; set; }
        public string avsCodeRaw { get; set; }
        public string cvCode { get; set; }
        public string cvCodeRaw { get; set; }
        public string cardType { get; set; }
        public string chipData { get; set; }
        public string processorResponseCode { get; set; }
        public string processorResponseMessage { get; set; }
        public string processorTransactionID { get; set; }
        public string reconciliationID { get; set; }
    }
}
