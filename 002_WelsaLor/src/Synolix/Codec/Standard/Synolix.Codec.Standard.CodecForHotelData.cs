/*
 * Creates the HotelData codec once and registers twelve plain fields in a fixed order, using the
 * same name for both arguments each time.
 */
namespace Synolix.Codec.Standard
{
	public static class HotelDataCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.HotelData> Instance;

		static HotelDataCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.HotelData>();
			Instance = v;

			// fields
			v.AddField("expectedDuration", "expectedDuration");
			v.AddField("folioNumber", "folioNumber");
			v.AddField("noShow", "noShow");
			v.AddField("programCode", "programCode");
			// checkinDate and checkoutDate are registered like every other field here, with no
			// codec or format argument passed for them.
			v.AddField("checkinDate", "checkinDate");
			v.AddField("checkoutDate", "checkoutDate");
			v.AddField("extraChargeTypes", "extraChargeTypes");
			v.AddField("roomRate", "roomRate");
			v.AddField("roomRateUnit", "roomRateUnit");
			v.AddField("roomTax", "roomTax");
			v.AddField("extraChargeTotal", "extraChargeTotal");
			v.AddField("renterName", "renterName");
		}
	}
}
