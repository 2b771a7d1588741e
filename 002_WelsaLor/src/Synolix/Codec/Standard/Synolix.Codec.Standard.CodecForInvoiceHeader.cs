/*
 * Builds the InvoiceHeader codec and registers eleven plain fields. No nested codec is referenced,
 * so no other codec class is initialized from here.
 */
namespace Synolix.Codec.Standard
{
	public static class InvoiceHeaderCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.InvoiceHeader> Instance;

		static InvoiceHeaderCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.InvoiceHeader>();
			Instance = v;

			// fields
			v.AddField("invoiceNumber", "invoiceNumber");
			v.AddField("invoiceDate", "invoiceDate");
			v.AddField("merchantDescriptor", "merchantDescriptor");
			v.AddField("merchantDescriptorContact", "merchantDescriptorContact");
			v.AddField("merchantDescriptorUrl", "merchantDescriptorUrl");
			v.AddField("purchaserCode", "purchaserCode");
			v.AddField("purchaserOrderDate", "purchaserOrderDate");
			v.AddField("goodsIndicator", "goodsIndicator");
			v.AddField("customerPO", "customerPO");
			v.AddField("productCodeStandard", "productCodeStandard");
			// eidIndicator is also registered on ItemCodec. Each codec adds it separately under
			// the same name.
			v.AddField("eidIndicator", "eidIndicator");
		}
	}
}
