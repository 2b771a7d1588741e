/*
 * Builds the MessageService codec, which registers only the run field, the same single field that
 * SessionServiceCodec has.
 */
namespace Synolix.Codec.Standard
{
	public static class MessageServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.MessageService> Instance;

		static MessageServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.MessageService>();
			Instance = v;

			// fields
			v.AddField("run", "run");
		}
	}
}
