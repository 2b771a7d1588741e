/*
 * Builds the ShipTo codec: ShipFromCodec's eighteen fields in the same order, then
 * shippingCompany, shippingMethod and trackingNumber, for 21 plain fields in all.
 */
namespace Synolix.Codec.Standard
{
	public static class ShipToCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.ShipTo> Instance;

		static ShipToCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.ShipTo>();
			Instance = v;

			// fields
			v.AddField("company", "company");
			v.AddField("title", "title");
			v.AddField("firstName", "firstName");
			v.AddField("middleName", "middleName");
			v.AddField("lastName", "lastName");
			v.AddField("suffix", "suffix");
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
			v.AddField("ssn", "ssn");
			// The fields from here on appear only on ShipTo; ShipFromCodec stops at ssn.
			v.AddField("shippingCompany", "shippingCompany");
			v.AddField("shippingMethod", "shippingMethod");
			v.AddField("trackingNumber", "trackingNumber");
		}
	}
}
