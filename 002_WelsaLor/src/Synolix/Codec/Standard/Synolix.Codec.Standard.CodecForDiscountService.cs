/*
 * The shared DiscountService codec is built once, at type initialization, with three fields whose
 * first and second name arguments are identical.
 */
namespace Synolix.Codec.Standard
{
	public static class DiscountServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.DiscountService> Instance;

		static DiscountServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.DiscountService>();
			Instance = v;

			// fields
			v.AddField("scenarioCode", "scenarioCode");
			v.AddField("options", "options");
			v.AddField("run", "run");
		}
	}
}
