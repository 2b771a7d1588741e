// Stands in for the SOAP data type NetworkData of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class NetworkData
    {
        public string network { get; set; }
        public string stan { get; set; }
        public string aci { get; set; }
        public string tdcc { get; set; }
        public string pcode { get; set; }
        public string vcode { get; set; }
        public string downgradeCode { get; set; }
        public string cvcError { get; set; }
        public string dataError { get; set; }
        public string authSource { get; set; }
        public string responseCode { get; set; }
        public string productId { get; set; }
        public string programId { get; set; }
        public string merchantAdvice { get; set; }
        public string serviceOption { get; set; }
        public string fleetPrompts { get; set; }
        public NetworkCustomData[] customData { get; set; }
        public string mac { get; set; }
        public string posSeqNum { get; set; }
        public string macKey { get; set; }
        public string pinKey { get; set; }
        public string fieldKey { get; set; }
        public string transDate { get; set; }
        public string transTime { get; set; }
        public string hostControlData { get; set; }
    }
}
