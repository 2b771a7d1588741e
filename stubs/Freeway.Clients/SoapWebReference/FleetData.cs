// Stands in for the SOAP data type FleetData of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class FleetData
    {
        public string userId { get; set; }
        public string vehicleId { get; set; }
        public string vehicleTag { get; set; }
        public string driverId { get; set; }
        public string odo { get; set; }
        public string dlNum { get; set; }
        public string dlState { get; set; }
        public string dlName { get; set; }
        public string poNumber { get; set; }
        public string invoiceNum { get; set; }
        public string tripNum { get; set; }
        public string unitNum { get; set; }
        public string trailerHours { get; set; }
        public string dob { get; set; }
        public string zip { get; set; }
        public string misc1 { get; set; }
        public string misc2 { get; set; }
        public string cashBack { get; set; }
        public string jobNum { get; set; }
        public string maintId { get; set; }
        public string dept { get; set; }
        public string vin { get; set; }
        public string tractorNum { get; set; }
        public string hubo { get; set; }
        public string trailerNum { get; set; }
        public string custom1 { get; set; }
        public string custom2 { get; set; }
    }
}
