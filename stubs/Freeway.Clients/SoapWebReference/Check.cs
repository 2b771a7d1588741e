// Stands in for the SOAP data type Check of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class Check
    {
        public string achAccepted { get; set; }
        public string readerStatus { get; set; }
        public string checkType { get; set; }
        public string fullMicr { get; set; }
        public string bankTransitNumber { get; set; }
        public string accountNumber { get; set; }
        public string checkNumber { get; set; }
    }
}
