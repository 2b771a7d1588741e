// Stands in for the SOAP data type RestaurantData of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class RestaurantData
    {
        public string foodSubtotal { get; set; }
        public string beverageSubtotal { get; set; }
    }
}
