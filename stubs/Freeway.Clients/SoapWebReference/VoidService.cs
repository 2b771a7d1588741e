// Stands in for the SOAP data type VoidService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class VoidService
    {
        public string reason { get; set; }
        public string run { get; set; }
        public string offline { get; set; }
    }
}
