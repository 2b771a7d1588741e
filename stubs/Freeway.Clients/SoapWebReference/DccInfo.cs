// Stands in for the SOAP data type DccInfo of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class DccInfo
    {
        public string enabled { get; set; }
        public string exchangeRate { get; set; }
        public string foreignAmount { get; set; }
        public string foreignCurrency { get; set; }
        public string hostData { get; set; }
    }
}
