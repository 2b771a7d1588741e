// Stands in for the SOAP data type InvoiceHeader of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class InvoiceHeader
    {
        public string invoiceNumber { get; set; }
        public string invoiceDate { get; set; }
        public string merchantDescriptor { get; set; }
        public string merchantDescriptorContact { get; set; }
        public string merchantDescriptorUrl { get; set; }
        public string purchaserCode { get; set; }
        public string purchaserOrderDate { get; set; }
        public string goodsIndicator { get; set; }
        public string customerPO { get; set; }
        public string productCodeStandard { get; set; }
        public string eidIndicator { get; set; }
    }
}
