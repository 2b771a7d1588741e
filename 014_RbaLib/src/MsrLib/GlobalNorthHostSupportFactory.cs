/*
 * Creates a new GlobalNorthHostSupport on every call, passing on the kernel, logger and local
 * storage helper.
 */
namespace MsrLib {
	internal class GlobalNorthHostSupportFactory : HostSupportFactoryInternal {
		public override HostSupportInternal CreateInstance(MsrLibKernelImpl kernel, Logging.IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties props) {
			return new GlobalNorthHostSupport(kernel, logger, lsh);
		}
	}
}
