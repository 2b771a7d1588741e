/*
 * Holds a single shared field map for the AutoRentalData SOAP type. The static constructor builds
 * it once, registering sixteen fields, each with the same name passed twice.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class AutoRentalDataCodec
    {
        public static readonly StandardStructCodec<SWR.AutoRentalData> Instance;
        static AutoRentalDataCodec()
        {
            var c = new StandardStructCodec<SWR.AutoRentalData>();
            // Instance is assigned before the fields are added. The runtime runs the static
            // constructor once and blocks other threads until it finishes, so they only see the
            // completed map.
            Instance = c;
            c.AddField("expectedDuration", "expectedDuration");
            c.AddField("agreementNumber", "agreementNumber");
            c.AddField("checkoutDate", "checkoutDate");
            c.AddField("checkinDate", "checkinDate");
            c.AddField("rentalRate", "rentalRate");
            c.AddField("rentalRateUnit", "rentalRateUnit");
            c.AddField("rentalClassId", "rentalClassId");
            c.AddField("noShow", "noShow");
            c.AddField("renterName", "renterName");
            c.AddField("returnLocationId", "returnLocationId");
            c.AddField("returnCity", "returnCity");
            c.AddField("returnState", "returnState");
            c.AddField("returnCountry", "returnCountry");
            c.AddField("extraChargeTypes", "extraChargeTypes");
            c.AddField("extraChargeTotal", "extraChargeTotal");
            c.AddField("extraChargeNotified", "extraChargeNotified");
        }
    }
}
