/*
 * Builds the PromoService codec with nine plain fields, ending in run.
 */
namespace Synolix.Codec.Standard
{
	public static class PromoServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.PromoService> Instance;

		static PromoServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.PromoService>();
			Instance = v;

			// fields
			v.AddField("options", "options");
			v.AddField("action", "action");
			v.AddField("scenarioCode", "scenarioCode");
			v.AddField("programCode", "programCode");
			v.AddField("quickPromo", "quickPromo");
			// forceCode and forceMessage are also registered by EfvOptionsCodec, and each codec
			// adds its own entry for them.
			v.AddField("forceCode", "forceCode");
			v.AddField("forceMessage", "forceMessage");
			v.AddField("validationCode", "validationCode");
			v.AddField("run", "run");
		}
	}
}
