// Stands in for the SOAP data type ReceiptData of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class ReceiptData
    {
        public string pan { get; set; }
        public string networkLabel { get; set; }
        public string[] receiptMessages { get; set; }
    }
}
