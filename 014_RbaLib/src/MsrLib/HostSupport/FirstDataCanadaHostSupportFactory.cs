/*
 * Creates the host support object for this host, passing kernel, logger, local storage helper and
 * device properties straight through.
 */
using MsrLib.Logging;

namespace MsrLib.HostSupport
{
    internal class FirstDataCanadaHostSupportFactory : HostSupportFactoryInternal
    {
        public override HostSupportInternal CreateInstance(MsrLibKernelImpl kernel, IMsrLogger logger, MsrLib.LocalStorageHelper lsh, MsrLib.MsrDeviceProperties devprops)
        {
            return new FirstDataCanadaHostSupport(kernel, logger, lsh, devprops);
        }
    }
}
