// Stands in for the SOAP data type EIDDetail of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class EIDDetail
    {
        public string discountKey { get; set; }
        public string code { get; set; }
        public string qty { get; set; }
        public string offset { get; set; }
        public string totalAmount { get; set; }
    }
}
