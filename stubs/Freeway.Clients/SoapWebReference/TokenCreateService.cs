// Stands in for the SOAP data type TokenCreateService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class TokenCreateService
    {
        public string type { get; set; }
        public string disableVerification { get; set; }
        public string posData { get; set; }
        public string dynExp { get; set; }
        public string run { get; set; }
    }
}
