// Stands in for the SOAP data type EodService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class EodService
    {
        public string level { get; set; }
        public string groupCode { get; set; }
        public string run { get; set; }
    }
}
