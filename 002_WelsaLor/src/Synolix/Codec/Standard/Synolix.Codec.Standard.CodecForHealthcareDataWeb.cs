/*
 * Five plain fields make up the HealthcareDataWeb codec. RequestMessageCodec registers it under
 * the name healthcareData rather than the type's own name.
 */
namespace Synolix.Codec.Standard
{
	public static class HealthcareDataWebCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.HealthcareDataWeb> Instance;

		static HealthcareDataWebCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.HealthcareDataWeb>();
			Instance = v;

			// fields
			v.AddField("totalAmount", "totalAmount");
			v.AddField("rx", "rx");
			v.AddField("vision", "vision");
			v.AddField("clinic", "clinic");
			v.AddField("dental", "dental");
		}
	}
}
