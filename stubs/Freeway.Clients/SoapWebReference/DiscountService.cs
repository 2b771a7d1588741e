// Stands in for the SOAP data type DiscountService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name and the callers read, as properties.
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
