/*
 * The InvoiceDiscountDetail codec has a single field, discount, an EIDDetail array with
 * EIDDetailCodec.Instance as its element codec. Reading that field runs EIDDetailCodec's static
 * constructor first if it has not yet run.
 */
namespace Synolix.Codec.Standard
{
	public static class InvoiceDiscountDetailCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.InvoiceDiscountDetail> Instance;

		static InvoiceDiscountDetailCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.InvoiceDiscountDetail>();
			Instance = v;

			// fields
			v.AddArrayField<Freeway.Clients.SoapWebReference.EIDDetail>("discount", "discount", EIDDetailCodec.Instance);
		}
	}
}
