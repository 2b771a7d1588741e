/*
 * The NetworkCustomData codec pairs an untyped data array with a plain code field.
 * NetworkDataCodec uses it as the element codec for customData.
 */
namespace Synolix.Codec.Standard
{
	public static class NetworkCustomDataCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkCustomData> Instance;

		static NetworkCustomDataCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkCustomData>();
			Instance = v;

			// fields
			v.AddArrayField("data", "data");
			v.AddField("code", "code");
		}
	}
}
