/*
 * The MerchantDefinedData codec registers formatId followed by twenty numbered plain fields,
 * field1 through field20.
 */
namespace Synolix.Codec.Standard
{
	public static class MerchantDefinedDataCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.MerchantDefinedData> Instance;

		static MerchantDefinedDataCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.MerchantDefinedData>();
			// Each numbered field needs its own AddField call. Nothing loops over a count, so
			// adding field21 would take another line here.
			Instance = v;

			// fields
			v.AddField("formatId", "formatId");
			v.AddField("field1", "field1");
			v.AddField("field2", "field2");
			v.AddField("field3", "field3");
			v.AddField("field4", "field4");
			v.AddField("field5", "field5");
			v.AddField("field6", "field6");
			v.AddField("field7", "field7");
			v.AddField("field8", "field8");
			v.AddField("field9", "field9");
			v.AddField("field10", "field10");
			v.AddField("field11", "field11");
			v.AddField("field12", "field12");
			v.AddField("field13", "field13");
			v.AddField("field14", "field14");
			v.AddField("field15", "field15");
			v.AddField("field16", "field16");
			v.AddField("field17", "field17");
			v.AddField("field18", "field18");
			v.AddField("field19", "field19");
			v.AddField("field20", "field20");
		}
	}
}
