/*
 * Builds the MobileService codec with fifteen plain fields, the last being run. Instance is
 * published before any of them are added.
 */
namespace Synolix.Codec.Standard
{
	public static class MobileServiceCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.MobileService> Instance;

		static MobileServiceCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.MobileService>();
			Instance = v;

			// fields
			v.AddField("featureFlags1", "featureFlags1");
			v.AddField("featureFlags2", "featureFlags2");
			v.AddField("functionCode", "functionCode");
			v.AddField("checkId", "checkId");
			v.AddField("acceptTip", "acceptTip");
			v.AddField("openTab", "openTab");
			v.AddField("paymentSessionId", "paymentSessionId");
			v.AddField("mhaCallbackKey", "mhaCallbackKey");
			// qrseq is registered all lower-case, while paySeq and confirmPaySeq use camel case.
			// The strings are passed exactly as written.
			v.AddField("qrseq", "qrseq");
			v.AddField("barData", "barData");
			v.AddField("barType", "barType");
			v.AddField("confirmPaySeq", "confirmPaySeq");
			v.AddField("paySeq", "paySeq");
			v.AddField("appliedDiscountAmount", "appliedDiscountAmount");
			v.AddField("run", "run");
		}
	}
}
