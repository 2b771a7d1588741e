/*
 * Holds the EIDDetail codec and registers its five plain fields. InvoiceDiscountDetailCodec and
 * ItemCodec both pass this same instance to AddArrayField.
 */
namespace Synolix.Codec.Standard
{
	public static class EIDDetailCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.EIDDetail> Instance;

		static EIDDetailCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.EIDDetail>();
			Instance = v;

			// fields
			v.AddField("discountKey", "discountKey");
			v.AddField("code", "code");
			v.AddField("qty", "qty");
			v.AddField("offset", "offset");
			v.AddField("totalAmount", "totalAmount");
		}
	}
}
