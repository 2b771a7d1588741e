/*
 * Reuses the MsrLib payment driver unchanged, except that it reports support for DCC prompting and
 * forced card swipe.
 */
using MsrLib;

namespace WelsaLor.PoiDrivers
{
    internal class UppMsrLibPaymentDriver : MsrLibPaymentDriver
    {
        protected override bool SupportsDccPrompting => true;
        public override bool SupportsForcedCardSwipe => true;

        public UppMsrLibPaymentDriver(
            IMsrDeviceInstance device, AlsaNiaProcessor gateway)
            : base(device, gateway)
        {            
        }
   }
}
