/*
 * Creates the single StandardStructCodec for DccService in the static constructor and registers
 * three plain fields, each passing the same name twice.
 */
namespace Synolix.Codec.Standard
{
	public static class DccServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.DccService> Instance;

		static DccServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.DccService>();
			Instance = v;

			// fields
			v.AddField("bin", "bin");
			v.AddField("amount", "amount");
			v.AddField("run", "run");
		}
	}
}
