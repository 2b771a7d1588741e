/*
 * Builds the FraudCheckService codec with eight plain fields and one array field, failedRequests,
 * that is registered without an element codec.
 */
namespace Synolix.Codec.Standard
{
	public static class FraudCheckServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.FraudCheckService> Instance;

		static FraudCheckServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.FraudCheckService>();
			Instance = v;

			// fields
			v.AddField("referenceId", "referenceId");
			v.AddField("option", "option");
			v.AddField("order", "order");
			v.AddField("voidThreshold", "voidThreshold");
			v.AddField("authData", "authData");
			v.AddField("captchaData", "captchaData");
			v.AddField("failCount", "failCount");
			// This array registration passes no generic type argument and no codec, unlike the
			// typed AddArrayField calls elsewhere, so it triggers no other codec class's
			// initializer.
			v.AddArrayField("failedRequests", "failedRequests");
			v.AddField("run", "run");
		}
	}
}
