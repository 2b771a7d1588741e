/*
 * Holds one shared field map for the ClientMetadata SOAP type. The static constructor builds it
 * once, registering twelve fields, each under the same name twice.
 */
using SWR = Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class ClientMetadataCodec
    {
        public static readonly StandardStructCodec<SWR.ClientMetadata> Instance;
        static ClientMetadataCodec()
        {
            var c = new StandardStructCodec<SWR.ClientMetadata>();
            // Publishing Instance before the AddField calls is invisible to other threads, which
            // the runtime blocks until the static constructor returns.
            Instance = c;
            c.AddField("applicationName", "applicationName");
            c.AddField("applicationVersion", "applicationVersion");
            c.AddField("workstationId", "workstationId");
            c.AddField("applicationUser", "applicationUser");
            c.AddField("environment", "environment");
            c.AddField("library", "library");
            c.AddField("libraryVersion", "libraryVersion");
            c.AddField("securityLibrary", "securityLibrary");
            c.AddField("securityLibraryVersion", "securityLibraryVersion");
            c.AddField("testRun", "testRun");
            c.AddField("testCase", "testCase");
            c.AddField("poiDeviceIdentifier", "poiDeviceIdentifier");
        }
    }
}
