/*
 * Builds the NetworkData codec, registering 24 plain fields and one array, customData, whose
 * element codec is NetworkCustomDataCodec.Instance.
 */
namespace Synolix.Codec.Standard
{
	public static class NetworkDataCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkData> Instance;

		static NetworkDataCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.NetworkData>();
			Instance = v;

			// fields
			v.AddField("network", "network");
			v.AddField("stan", "stan");
			v.AddField("aci", "aci");
			v.AddField("tdcc", "tdcc");
			v.AddField("pcode", "pcode");
			v.AddField("vcode", "vcode");
			v.AddField("downgradeCode", "downgradeCode");
			v.AddField("cvcError", "cvcError");
			v.AddField("dataError", "dataError");
			v.AddField("authSource", "authSource");
			v.AddField("responseCode", "responseCode");
			v.AddField("productId", "productId");
			v.AddField("programId", "programId");
			v.AddField("merchantAdvice", "merchantAdvice");
			v.AddField("serviceOption", "serviceOption");
			v.AddField("fleetPrompts", "fleetPrompts");
			// Accessing NetworkCustomDataCodec.Instance runs that static constructor beforehand if
			// needed, so the nested codec already has data and code registered when it is passed.
			v.AddArrayField<Freeway.Clients.SoapWebReference.NetworkCustomData>("customData", "customData", NetworkCustomDataCodec.Instance);
			v.AddField("mac", "mac");
			v.AddField("posSeqNum", "posSeqNum");
			// macKey, pinKey and fieldKey use the same two-name AddField form as every other plain
			// field here.
			v.AddField("macKey", "macKey");
			v.AddField("pinKey", "pinKey");
			v.AddField("fieldKey", "fieldKey");
			v.AddField("transDate", "transDate");
			v.AddField("transTime", "transTime");
			v.AddField("hostControlData", "hostControlData");
		}
	}
}
