// Stands in for the SOAP data type MobileService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class MobileService
    {
        public string featureFlags1 { get; set; }
        public string featureFlags2 { get; set; }
        public string functionCode { get; set; }
        public string checkId { get; set; }
        public string acceptTip { get; set; }
        public string openTab { get; set; }
        public string paymentSessionId { get; set; }
        public string mhaCallbackKey { get; set; }
        public string qrseq { get; set; }
        public string barData { get; set; }
        public string barType { get; set; }
        public string confirmPaySeq { get; set; }
        public string paySeq { get; set; }
        public string appliedDiscountAmount { get; set; }
        public string run { get; set; }
    }
}
