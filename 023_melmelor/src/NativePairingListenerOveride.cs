using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace melmelor
{
    /// <summary>
    /// If the application wants to verify and confirm the pairing
    /// the notification will be send to the application through the instance
    /// of <code>LEDPairingConfirmationCallback</code>.
    /// The instance of the <code>LEDPairingConfirmationCallback</code> has 
    /// <code>comfirm</code> and <code>cancel</code> methods.
    /// Using <code>confirm</code> and <code>cancel</code> of the
    /// <code>LEDPairingConfirmationCallback</code>, the application can confirm or cancel
    /// the pairing.
    /// </summary>

    public class NativePairingListenerOveride : LEDPairingConfirmationCallback
    {


        /// <summary>
        /// The native entry points take no arguments and act on the pairing currently in progress.
        /// </summary>
        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void confirmPairing();


        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void cancelPairing();

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void restartLEDPairingSequenceNative();

        /// <summary>
        /// Asks the native layer to show the LED sequence again.
        /// </summary>
        public void restartLEDPairingSequence()
        {
            restartLEDPairingSequenceNative();
        }


        /// <summary>
        /// Runs on a worker task, so it returns before native confirmation has finished.
        /// </summary>
        public void confirm()
        {

            var t1 = Task.Run(() => confirmPairing());

        }


        /// <summary>
        /// Unlike confirm, this runs on the calling thread and blocks until the native call
        /// returns.
        /// </summary>
        public void cancel()
        {
            cancelPairing();
        }
    }
}
