// Stands in for the SOAP data type AutoRentalData of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class AutoRentalData
    {
        public string expectedDuration { get; set; }
        public string agreementNumber { get; set; }
        public string checkoutDate { get; set; }
        public string checkinDate { get; set; }
        public string rentalRate { get; set; }
        public string rentalRateUnit { get; set; }
        public string rentalClassId { get; set; }
        public string noShow { get; set; }
        public string renterName { get; set; }
        public string returnLocationId { get; set; }
        public string returnCity { get; set; }
        public string returnState { get; set; }
        public string returnCountry { get; set; }
        public string extraChargeTypes { get; set; }
        public string extraChargeTotal { get; set; }
        public string extraChargeNotified { get; set; }
    }
}
