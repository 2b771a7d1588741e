// Stands in for the SOAP data type VendProduct of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class VendProduct
    {
        public string id { get; set; }
        public string tag { get; set; }
        public string productCode { get; set; }
        public string unitOfMeasure { get; set; }
        public string unitPrice { get; set; }
        public string maxQty { get; set; }
        public string options { get; set; }
        public string priceCode { get; set; }
    }
}
