/*
 * Creates the Upp payment flow engine for an Rba-based flow manager.
 */
using MsrLib;
using MsrLib.Logging;

namespace WelsaLor.TransFlow
{
    class UppTransactionFlowManager : RbaTransactionFlowManager
    {
        public UppTransactionFlowManager(bool isOnline, SynolixLane lane)
            : base(isOnline, lane)
        {
        }

        protected override MsrLibPaymentFlowEngine CreateMsrLibPaymentFlowEngine(int seqnumStart, IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            // Starts at CurrentEventSeqnum rather than seqnumStart. Passing a null gateway makes
            // the engine fall back to NullPaymentProcessor.
            return new UppMsrLibPaymentFlowEngine(CurrentEventSeqnum, device, null);
        }
    }
}
