/*
 * The Pos codec registers twenty-one plain fields, none nested, in the order of the calls below.
 */
namespace Synolix.Codec.Standard
{
	public static class PosCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.Pos> Instance;

		static PosCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.Pos>();
			Instance = v;

			// fields
			v.AddField("registerNumber", "registerNumber");
			v.AddField("entryMode", "entryMode");
			v.AddField("track1", "track1");
			v.AddField("track2", "track2");
			v.AddField("track3", "track3");
			v.AddField("trackKsn", "trackKsn");
			v.AddField("sequenceNumber", "sequenceNumber");
			v.AddField("cardPresent", "cardPresent");
			// track1e, track2e, track1len, track2len and tracke are registered as their own fields
			// beside track1 to track3. Nothing here links a length field to its track.
			v.AddField("track1e", "track1e");
			v.AddField("track2e", "track2e");
			v.AddField("track1len", "track1len");
			v.AddField("track2len", "track2len");
			v.AddField("tracke", "tracke");
			v.AddField("encMode", "encMode");
			v.AddField("msrType", "msrType");
			v.AddField("paymentDate", "paymentDate");
			v.AddField("chipData", "chipData");
			v.AddField("issuerScriptResults", "issuerScriptResults");
			v.AddField("caps", "caps");
			v.AddField("fallbackReason", "fallbackReason");
			v.AddField("sigData", "sigData");
		}
	}
}
