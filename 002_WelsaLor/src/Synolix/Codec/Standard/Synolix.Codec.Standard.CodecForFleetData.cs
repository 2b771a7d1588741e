/*
 * Builds the shared FleetData codec and registers 27 plain fields, none nested and none arrays, so
 * this static constructor reads no other codec class.
 */
namespace Synolix.Codec.Standard
{
	public static class FleetDataCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.FleetData> Instance;

		static FleetDataCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.FleetData>();
			// Instance is set before the fields are added. Code on the same thread that reached
			// FleetDataCodec.Instance from inside this constructor would see a codec holding only
			// the fields added so far.
			Instance = v;

			// fields
			v.AddField("userId", "userId");
			v.AddField("vehicleId", "vehicleId");
			v.AddField("vehicleTag", "vehicleTag");
			v.AddField("driverId", "driverId");
			v.AddField("odo", "odo");
			v.AddField("dlNum", "dlNum");
			v.AddField("dlState", "dlState");
			v.AddField("dlName", "dlName");
			v.AddField("poNumber", "poNumber");
			v.AddField("invoiceNum", "invoiceNum");
			v.AddField("tripNum", "tripNum");
			v.AddField("unitNum", "unitNum");
			v.AddField("trailerHours", "trailerHours");
			v.AddField("dob", "dob");
			v.AddField("zip", "zip");
			v.AddField("misc1", "misc1");
			v.AddField("misc2", "misc2");
			v.AddField("cashBack", "cashBack");
			v.AddField("jobNum", "jobNum");
			v.AddField("maintId", "maintId");
			v.AddField("dept", "dept");
			v.AddField("vin", "vin");
			v.AddField("tractorNum", "tractorNum");
			v.AddField("hubo", "hubo");
			v.AddField("trailerNum", "trailerNum");
			v.AddField("custom1", "custom1");
			v.AddField("custom2", "custom2");
		}
	}
}
