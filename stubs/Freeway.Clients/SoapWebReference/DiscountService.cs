// Stands in for the SOAP data type DiscountService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class DiscountService
    {
        public string scenarioCode { get; set; }
        public string options { get; set; }
        public string run { get; set; }
    }
}
