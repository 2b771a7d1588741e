/*
 * Builds the shared EfvOptions codec with four plain fields. As in every codec here, Instance is
 * assigned before any field is added.
 */
namespace Synolix.Codec.Standard
{
	public static class EfvOptionsCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.EfvOptions> Instance;

		static EfvOptionsCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.EfvOptions>();
			Instance = v;

			// fields
			v.AddField("options", "options");
			v.AddField("force", "force");
			v.AddField("forceCode", "forceCode");
			v.AddField("forceMessage", "forceMessage");
		}
	}
}
