// Stands in for the SOAP data type VendControlService of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name and the callers read, as properties.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class VendControlService
    {
        public VendProductList products { get; set; }
    }
}
