/*
 * Holds one shared field map for the CCFollowupService SOAP type, whose static constructor
 * registers a single field, run.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class CCFollowupServiceCodec
    {
        public static readonly StandardStructCodec<SWR.CCFollowupService> Instance;
        static CCFollowupServiceCodec()
        {
            var c = new StandardStructCodec<SWR.CCFollowupService>();
            Instance = c;
            // scalars
            c.AddField("run", "run");
        }
    }
}
