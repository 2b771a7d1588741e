/*
 * Groups the agent database, the device and content reader factories, and the logger in one
 * object.
 */
namespace Atlas.PalEngine
{
    public class PalExecutionContext
    {
        public IPalAgentDatabase AgentDatabase;
        public IPalDeviceAdapterFactory DeviceFactory;
        public IPalLogger Logger;
        public IPalPackageContentReaderFactory PackageContentReaderFactory;
    }
}
