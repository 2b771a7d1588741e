// Stands in for the SOAP data type ReplyMessage of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlRoot("replyMessage", Namespace = SoapNamespaces.Freeway)]
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class ReplyMessage
    {
        public string decision { get; set; }
        public string reasonCode { get; set; }
        public string requestID { get; set; }
        public CCAuthReply ccAuthReply { get; set; }
        public CCCaptureReply ccCaptureReply { get; set; }
        public CCCreditReply ccCreditReply { get; set; }
        public VoidReply voidReply { get; set; }
        public DccReply dccReply { get; set; }
        public TokenCreateReply tokenCreateReply { get; set; }
        public TokenInformation tokenInformation { get; set; }
        public NetworkData networkData { get; set; }
        public ReceiptData receiptData { get; set; }
        public CheckReceiptData checkReceiptData { get; set; }
    }
}
