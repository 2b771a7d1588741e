/*
 * Creates a Chase Paymentech Canada host support object and passes the kernel, logger, storage
 * helper and device properties straight through.
 */
namespace MsrLib
{
	internal class ChasePaymentechCanadaHostSupportFactory : HostSupportFactoryInternal
	{
		public override HostSupportInternal CreateInstance(MsrLibKernelImpl kernel, Logging.IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties devprops)
		{
			return new ChasePaymentechCanadaHostSupport(kernel, logger, lsh, devprops);
		}
	}
}
