/*
 * Builds the PurchaseTotals codec. taxDetail is registered first, as a nested TaxDetail through
 * TaxDetailCodec.Instance, followed by twelve plain fields.
 */
namespace Synolix.Codec.Standard
{
	public static class PurchaseTotalsCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.PurchaseTotals> Instance;

		static PurchaseTotalsCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.PurchaseTotals>();
			Instance = v;

			// fields
			v.AddField<Freeway.Clients.SoapWebReference.TaxDetail>("taxDetail", "taxDetail", TaxDetailCodec.Instance);
			v.AddField("currency", "currency");
			v.AddField("discountTotal", "discountTotal");
			v.AddField("dutyTotal", "dutyTotal");
			v.AddField("freightTotal", "freightTotal");
			v.AddField("taxTotal", "taxTotal");
			v.AddField("tipAmount", "tipAmount");
			v.AddField("debitSurcharge", "debitSurcharge");
			v.AddField("cashBackAmount", "cashBackAmount");
			v.AddField("overtender", "overtender");
			v.AddField("invoiceTotal", "invoiceTotal");
			v.AddField("eidAmount", "eidAmount");
			// taxTotal, invoiceTotal and chargeAmount are registered as given; no total is derived
			// from other fields during this setup.
			v.AddField("chargeAmount", "chargeAmount");
		}
	}
}
