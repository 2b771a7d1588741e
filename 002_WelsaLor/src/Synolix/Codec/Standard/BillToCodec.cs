/*
 * Holds a single shared field map for the BillTo SOAP type. The static constructor registers
 * twenty-three scalar fields, from ipAddress through ssn, each with the same name passed twice.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class BillToCodec
    {
        public static readonly StandardStructCodec<SWR.BillTo> Instance;
        static BillToCodec()
        {
            var c = new StandardStructCodec<SWR.BillTo>();
            // Assigning Instance first is harmless to other threads, because the runtime blocks
            // them until the static constructor has added every field.
            Instance = c;
            // scalars
            c.AddField("ipAddress", "ipAddress");
            c.AddField("customerID", "customerID");
            c.AddField("dateOfBirth", "dateOfBirth");
            c.AddField("driversLicenseNumber", "driversLicenseNumber");
            c.AddField("driversLicenseState", "driversLicenseState");
            c.AddField("company", "company");
            c.AddField("title", "title");
            c.AddField("firstName", "firstName");
            c.AddField("middleName", "middleName");
            c.AddField("lastName", "lastName");
            c.AddField("suffix", "suffix");
            c.AddField("street1", "street1");
            c.AddField("street2", "street2");
            c.AddField("street3", "street3");
            c.AddField("street4", "street4");
            c.AddField("city", "city");
            c.AddField("state", "state");
            c.AddField("postalCode", "postalCode");
            c.AddField("country", "country");
            c.AddField("phoneNumber", "phoneNumber");
            c.AddField("faxNumber", "faxNumber");
            c.AddField("email", "email");
            c.AddField("ssn", "ssn");
        }
    }
}
