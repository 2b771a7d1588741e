/*
 * Builds one shared StandardStructCodec for DccInfo the first time the class is used, and
 * registers five plain fields on it, each passing the same name twice.
 */
namespace Synolix.Codec.Standard
{
	public static class DccInfoCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.DccInfo> Instance;

		static DccInfoCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.DccInfo>();
			Instance = v;

			// fields
			v.AddField("enabled", "enabled");
			v.AddField("exchangeRate", "exchangeRate");
			v.AddField("foreignAmount", "foreignAmount");
			v.AddField("foreignCurrency", "foreignCurrency");
			v.AddField("hostData", "hostData");
		}
	}
}
