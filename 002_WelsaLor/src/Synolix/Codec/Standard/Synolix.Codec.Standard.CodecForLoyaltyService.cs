/*
 * Builds the LoyaltyService codec with six plain fields. Like the other service codecs here, it
 * ends with run.
 */
namespace Synolix.Codec.Standard
{
	public static class LoyaltyServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.LoyaltyService> Instance;

		static LoyaltyServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.LoyaltyService>();
			Instance = v;

			// fields
			v.AddField("cardType", "cardType");
			v.AddField("cardNumber", "cardNumber");
			v.AddField("appId", "appId");
			v.AddField("idBlock", "idBlock");
			v.AddField("idKsn", "idKsn");
			v.AddField("run", "run");
		}
	}
}
