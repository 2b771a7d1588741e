// Stands in for the SOAP data type CCCaptureService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class CCCaptureService
    {
        public string purchasingLevel { get; set; }
        public string isSplitTransaction { get; set; }
        public string businessDate { get; set; }
        public string partialPaymentId { get; set; }
        public string lastPaymentFlag { get; set; }
        public string industryDatatype { get; set; }
        public string run { get; set; }
    }
}
