// Stands in for the SOAP data type Item of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class Item
    {
        public string discountAmount { get; set; }
        public string discountFlag { get; set; }
        public string taxIncludedFlag { get; set; }
        public string productCode { get; set; }
        public string productUPC { get; set; }
        public string productSKU { get; set; }
        public string productName { get; set; }
        public string productDescription { get; set; }
        public string productMake { get; set; }
        public string productModel { get; set; }
        public string productPartNumber { get; set; }
        public string commodityCode { get; set; }
        public string productYear { get; set; }
        public string productSerial1 { get; set; }
        public string productSerial2 { get; set; }
        public string productSerial3 { get; set; }
        public string customerAssetId { get; set; }
        public string unitPrice { get; set; }
        public string quantity { get; set; }
        public string totalAmount { get; set; }
        public string taxAmount { get; set; }
        public string promoCode { get; set; }
        public string freightAmount { get; set; }
        public string unitOfMeasure { get; set; }
        public string saleCode { get; set; }
        public string customFormatId { get; set; }
        public string custom1 { get; set; }
        public string custom2 { get; set; }
        public string custom3 { get; set; }
        public string custom4 { get; set; }
        public string custom5 { get; set; }
        public string custom6 { get; set; }
        public string custom7 { get; set; }
        public string custom8 { get; set; }
        public string custom9 { get; set; }
        public string payAlloc { get; set; }
        public string allocCode { get; set; }
        public string eidIndicator { get; set; }
        public string origUnitPrice { get; set; }
        public string origTotalAmount { get; set; }
        public EIDDetail[] eidDetail { get; set; }
        public TaxDetail taxDetail { get; set; }
        public string id { get; set; }
        public string tag { get; set; }
    }
}
