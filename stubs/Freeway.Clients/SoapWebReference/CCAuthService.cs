// Stands in for the SOAP data type CCAuthService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class CCAuthService
    {
        public string transType { get; set; }
        public string allowPartial { get; set; }
        public string returnBalance { get; set; }
        public string authType { get; set; }
        public string verbalAuthCode { get; set; }
        public string ecom3ds { get; set; }
        public string cavv { get; set; }
        public string xid { get; set; }
        public string origAuthAmount { get; set; }
        public string enableAVS { get; set; }
        public string offline { get; set; }
        public string offlineCode { get; set; }
        public string estimated { get; set; }
        public string installmentNumber { get; set; }
        public string installmentCount { get; set; }
        public string billPayment { get; set; }
        public string recurring { get; set; }
        public string commerceIndicator { get; set; }
        public string partialPaymentId { get; set; }
        public string lastPaymentFlag { get; set; }
        public string industryDatatype { get; set; }
        public string run { get; set; }
        public string scaUpgrade { get; set; }
    }
}
