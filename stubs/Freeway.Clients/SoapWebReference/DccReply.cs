// Stands in for the SOAP data type DccReply of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class DccReply
    {
        public string reasonCode { get; set; }
        public string supported { get; set; }
        public string foreignAmount { get; set; }
        public string foreignCurrency { get; set; }
        public string foreignCurrencyAlpha { get; set; }
        public string foreignCurrencyScale { get; set; }
        public string rate { get; set; }
        public string margin { get; set; }
        public string rateLifetime { get; set; }
        public string rateSource { get; set; }
        public string rateTimestamp { get; set; }
        public string processorResponseCode { get; set; }
        public string hostData { get; set; }
    }
}
