// Stands in for the SOAP data type HotelData of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class HotelData
    {
        public string expectedDuration { get; set; }
        public string folioNumber { get; set; }
        public string noShow { get; set; }
        public string programCode { get; set; }
        public string checkinDate { get; set; }
        public string checkoutDate { get; set; }
        public string extraChargeTypes { get; set; }
        public string roomRate { get; set; }
        public string roomRateUnit { get; set; }
        public string roomTax { get; set; }
        public string extraChargeTotal { get; set; }
        public string renterName { get; set; }
    }
}
