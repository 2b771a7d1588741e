/*
 * Gives a host-support implementation that adds no host-specific behaviour. It offers no MAC
 * calculator or Interac sequence number, asks for no action after authorization or a bad response,
 * and ignores key loads. It requests a follow-up only when issuer script results are present. A
 * nested factory builds it from the kernel and logger, ignoring the storage helper and device
 * properties it receives.
 */
namespace MsrLib {
    using MsrLib.Logging;

    using DeviceProperties = MsrLib.MsrDeviceProperties;

    internal class DefaultHostSupport : HostSupportInternal {

        public DefaultHostSupport(MsrLibKernelImpl kernel, IMsrLogger logger) : base(kernel, logger) { }

        public override MacCalculator MacCalculator { get { return null; } }

        public override HostSupportAction AfterBadAuthResponse(PaymentState bb, HostResponseData result) {
            return HostSupportAction.None;
        }

        public override HostSupportAction AfterAuthorize(PaymentState bb, HostResponseData result) {
            return HostSupportAction.None;
        }

        public override void AfterKeyLoad(PaymentState state, HostResponseData hrd, bool isKeyExchange) {
            // no-op
        }

        public override string InteracSequenceNumber { get { return null; } }

        public override bool IsFollowupRequired(PaymentState state, MsrOperationEventFields f) {
            // A non-null value alone decides here; its contents are not inspected.
            if (f.IssuerScriptResults != null) return true;
            return false;
        }

        public static readonly HostSupportFactoryInternal Factory = new DefaultHostSupportFactory();

        private class DefaultHostSupportFactory : HostSupportFactoryInternal {
            public override HostSupportInternal CreateInstance(MsrLibKernelImpl kernel, IMsrLogger logger, LocalStorageHelper lsh, DeviceProperties props) {
                return new DefaultHostSupport(kernel, logger);
            }
        }
    }
}
