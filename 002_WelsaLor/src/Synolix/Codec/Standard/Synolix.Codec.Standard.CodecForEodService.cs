/*
 * The EodService codec gets three plain fields in its static constructor. RequestMessageCodec
 * registers it as its final nested field.
 */
namespace Synolix.Codec.Standard
{
	public static class EodServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.EodService> Instance;

		static EodServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.EodService>();
			Instance = v;

			// fields
			v.AddField("level", "level");
			v.AddField("groupCode", "groupCode");
			v.AddField("run", "run");
		}
	}
}
