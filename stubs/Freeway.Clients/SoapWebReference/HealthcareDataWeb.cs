// Stands in for the SOAP data type HealthcareDataWeb of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class HealthcareDataWeb
    {
        public string totalAmount { get; set; }
        public string rx { get; set; }
        public string vision { get; set; }
        public string clinic { get; set; }
        public string dental { get; set; }
    }
}
