// Stands in for the SOAP data type EfvOptions of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class EfvOptions
    {
        public string options { get; set; }
        public string force { get; set; }
        public string forceCode { get; set; }
        public string forceMessage { get; set; }
    }
}
