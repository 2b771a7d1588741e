// Stands in for the SOAP data type PurchaseTotals of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class PurchaseTotals
    {
        public TaxDetail taxDetail { get; set; }
        public string currency { get; set; }
        public string discountTotal { get; set; }
        public string dutyTotal { get; set; }
        public string freightTotal { get; set; }
        public string taxTotal { get; set; }
        public string tipAmount { get; set; }
        public string debitSurcharge { get; set; }
        public string cashBackAmount { get; set; }
        public string overtender { get; set; }
        public string invoiceTotal { get; set; }
        public string eidAmount { get; set; }
        public string chargeAmount { get; set; }
        public string donationTotal { get; set; }
        public DonationDetail donationDetail { get; set; }
    }
}
