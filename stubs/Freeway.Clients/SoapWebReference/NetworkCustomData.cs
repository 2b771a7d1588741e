// Stands in for the SOAP data type NetworkCustomData of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name and the callers read, as properties.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class NetworkCustomData
    {
        public string[] data { get; set; }
        public string code { get; set; }
    }
}
