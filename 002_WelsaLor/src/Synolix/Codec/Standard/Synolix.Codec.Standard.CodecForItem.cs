/*
 * Builds the codec for Item, the element type of RequestMessage's items array. It registers 42
 * plain fields and two nested ones: eidDetail as an EIDDetail array and taxDetail as a single
 * TaxDetail.
 */
namespace Synolix.Codec.Standard
{
	public static class ItemCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.Item> Instance;

		static ItemCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.Item>();
			Instance = v;

			// fields
			v.AddField("discountAmount", "discountAmount");
			v.AddField("discountFlag", "discountFlag");
			v.AddField("taxIncludedFlag", "taxIncludedFlag");
			v.AddField("productCode", "productCode");
			v.AddField("productUPC", "productUPC");
			v.AddField("productSKU", "productSKU");
			v.AddField("productName", "productName");
			v.AddField("productDescription", "productDescription");
			v.AddField("productMake", "productMake");
			v.AddField("productModel", "productModel");
			v.AddField("productPartNumber", "productPartNumber");
			v.AddField("commodityCode", "commodityCode");
			v.AddField("productYear", "productYear");
			v.AddField("productSerial1", "productSerial1");
			v.AddField("productSerial2", "productSerial2");
			v.AddField("productSerial3", "productSerial3");
			v.AddField("customerAssetId", "customerAssetId");
			// unitPrice, quantity and totalAmount are independent registrations; nothing in this
			// codec setup derives one from the others.
			v.AddField("unitPrice", "unitPrice");
			v.AddField("quantity", "quantity");
			v.AddField("totalAmount", "totalAmount");
			v.AddField("taxAmount", "taxAmount");
			v.AddField("promoCode", "promoCode");
			v.AddField("freightAmount", "freightAmount");
			v.AddField("unitOfMeasure", "unitOfMeasure");
			v.AddField("saleCode", "saleCode");
			v.AddField("customFormatId", "customFormatId");
			v.AddField("custom1", "custom1");
			v.AddField("custom2", "custom2");
			v.AddField("custom3", "custom3");
			v.AddField("custom4", "custom4");
			v.AddField("custom5", "custom5");
			v.AddField("custom6", "custom6");
			v.AddField("custom7", "custom7");
			v.AddField("custom8", "custom8");
			v.AddField("custom9", "custom9");
			v.AddField("payAlloc", "payAlloc");
			v.AddField("allocCode", "allocCode");
			v.AddField("eidIndicator", "eidIndicator");
			v.AddField("origUnitPrice", "origUnitPrice");
			v.AddField("origTotalAmount", "origTotalAmount");
			// Reading EIDDetailCodec.Instance completes that class's static constructor first if
			// needed, so a fully populated EIDDetail codec is passed. It is the same object
			// InvoiceDiscountDetailCodec uses.
			v.AddArrayField<Freeway.Clients.SoapWebReference.EIDDetail>("eidDetail", "eidDetail", EIDDetailCodec.Instance);
			// TaxDetailCodec in turn holds a tax array built on TaxDetailItemCodec, so this line
			// can run two levels of codec initialization before returning.
			v.AddField<Freeway.Clients.SoapWebReference.TaxDetail>("taxDetail", "taxDetail", TaxDetailCodec.Instance);
			v.AddField("id", "id");
			v.AddField("tag", "tag");
		}
	}
}
