// Stands in for the SOAP data type PromoService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class PromoService
    {
        public string options { get; set; }
        public string action { get; set; }
        public string scenarioCode { get; set; }
        public string programCode { get; set; }
        public string quickPromo { get; set; }
        public string forceCode { get; set; }
        public string forceMessage { get; set; }
        public string validationCode { get; set; }
        public string run { get; set; }
    }
}
