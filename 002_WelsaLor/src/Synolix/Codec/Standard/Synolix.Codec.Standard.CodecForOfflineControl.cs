/*
 * Builds the OfflineControl codec with two plain fields, dtk and retryCount, each passing its name
 * twice.
 */
namespace Synolix.Codec.Standard
{
	public static class OfflineControlCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.OfflineControl> Instance;

		static OfflineControlCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.OfflineControl>();
			Instance = v;

			// fields
			v.AddField("dtk", "dtk");
			v.AddField("retryCount", "retryCount");
		}
	}
}
