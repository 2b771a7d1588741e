/*
 * The SessionService codec registers one field, run, the same shape as MessageServiceCodec.
 */
namespace Synolix.Codec.Standard
{
	public static class SessionServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.SessionService> Instance;

		static SessionServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.SessionService>();
			Instance = v;

			// fields
			v.AddField("run", "run");
		}
	}
}
