/*
 * Builds the ShipFrom codec with eighteen plain fields, from company through ssn, each passing its
 * name twice.
 */
namespace Synolix.Codec.Standard
{
	public static class ShipFromCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.ShipFrom> Instance;

		static ShipFromCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.ShipFrom>();
			Instance = v;

			// fields
			v.AddField("company", "company");
			v.AddField("title", "title");
			v.AddField("firstName", "firstName");
			v.AddField("middleName", "middleName");
			v.AddField("lastName", "lastName");
			v.AddField("suffix", "suffix");
			// street1 to street4 are four separate fields; no array form is used for them here.
			v.AddField("street1", "street1");
			v.AddField("street2", "street2");
			v.AddField("street3", "street3");
			v.AddField("street4", "street4");
			v.AddField("city", "city");
			v.AddField("state", "state");
			v.AddField("postalCode", "postalCode");
			v.AddField("country", "country");
			v.AddField("phoneNumber", "phoneNumber");
			v.AddField("faxNumber", "faxNumber");
			v.AddField("email", "email");
			// The list up to ssn matches ShipToCodec field for field and in the same order, so a
			// change here may need the same change there.
			v.AddField("ssn", "ssn");
		}
	}
}
