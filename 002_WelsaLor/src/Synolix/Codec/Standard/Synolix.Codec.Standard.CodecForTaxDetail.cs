/*
 * The TaxDetail codec has one field, tax, an array with TaxDetailItemCodec.Instance as its element
 * codec. ItemCodec and PurchaseTotalsCodec share this instance.
 */
namespace Synolix.Codec.Standard
{
	public static class TaxDetailCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.TaxDetail> Instance;

		static TaxDetailCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.TaxDetail>();
			Instance = v;

			// fields
			v.AddArrayField<Freeway.Clients.SoapWebReference.TaxDetailItem>("tax", "tax", TaxDetailItemCodec.Instance);
		}
	}
}
