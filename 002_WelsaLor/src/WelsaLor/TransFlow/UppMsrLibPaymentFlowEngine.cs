/*
 * Builds a UppMsrLibPaymentDriver in place of the base payment driver. A null gateway is replaced
 * with NullPaymentProcessor.Instance, so the driver always receives a processor.
 */
using MsrLib;

namespace WelsaLor.TransFlow
{
    class UppMsrLibPaymentFlowEngine : MsrLibPaymentFlowEngine
    {
        public UppMsrLibPaymentFlowEngine(int seqnumStart, IMsrDeviceInstance device, AlsaNiaProcessor gateway)
            : base(seqnumStart, device, gateway)
        {
        }

        protected override WelsaLor.PoiDrivers.MsrLibPaymentDriver CreatePaymentEngine(IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            return new WelsaLor.PoiDrivers.UppMsrLibPaymentDriver(device, gateway ?? NullPaymentProcessor.Instance);
        }
    }
}
