/*
 * Holds one shared field map for the AdminService SOAP type, built once in the static constructor
 * with serviceType, termCaps and run each registered under an identical name pair.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class AdminServiceCodec
    {
        public static readonly StandardStructCodec<SWR.AdminService> Instance;
        static AdminServiceCodec()
        {
            var c = new StandardStructCodec<SWR.AdminService>();
            Instance = c;
            c.AddField("serviceType", "serviceType");
            c.AddField("termCaps", "termCaps");
            c.AddField("run", "run");
        }
    }
}
