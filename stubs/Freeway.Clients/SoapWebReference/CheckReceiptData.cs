// Stands in for the SOAP data type CheckReceiptData of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class CheckReceiptData
    {
        public string achTransactionStatus { get; set; }
        public string approvalCode { get; set; }
        public string denialRecordNumber { get; set; }
        public string merchantId { get; set; }
        public string responseCheckNumber { get; set; }
        public string returnCheckFee { get; set; }
        public string returnCheckNote { get; set; }
        public string terminalId { get; set; }
        public string traceId { get; set; }
    }
}
