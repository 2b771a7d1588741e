/*
 * Builds the InquiryService codec with three plain fields, verifyMode, fields and run, each
 * passing its name twice.
 */
namespace Synolix.Codec.Standard
{
	public static class InquiryServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.InquiryService> Instance;

		static InquiryServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.InquiryService>();
			Instance = v;

			// fields
			v.AddField("verifyMode", "verifyMode");
			v.AddField("fields", "fields");
			v.AddField("run", "run");
		}
	}
}
