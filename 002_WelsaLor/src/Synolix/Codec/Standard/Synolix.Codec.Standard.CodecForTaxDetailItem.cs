/*
 * Builds the TaxDetailItem codec, the element type of TaxDetail's tax array, with two plain
 * fields, type and amount.
 */
namespace Synolix.Codec.Standard
{
	public static class TaxDetailItemCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.TaxDetailItem> Instance;

		static TaxDetailItemCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.TaxDetailItem>();
			Instance = v;

			// fields
			v.AddField("type", "type");
			v.AddField("amount", "amount");
		}
	}
}
