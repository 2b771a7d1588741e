// Stands in for the SOAP data type Pos of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class Pos
    {
        public string registerNumber { get; set; }
        public string entryMode { get; set; }
        public string track1 { get; set; }
        public string track2 { get; set; }
        public string track3 { get; set; }
        public string trackKsn { get; set; }
        public string sequenceNumber { get; set; }
        public string cardPresent { get; set; }
        public string track1e { get; set; }
        public string track2e { get; set; }
        public string track1len { get; set; }
        public string track2len { get; set; }
        public string tracke { get; set; }
        public string encMode { get; set; }
        public string msrType { get; set; }
        public string paymentDate { get; set; }
        public string chipData { get; set; }
        public string issuerScriptResults { get; set; }
        public string caps { get; set; }
        public string fallbackReason { get; set; }
        public string sigData { get; set; }
    }
}
