/*
 * Handed to onLEDPairSequenceConfirmation so the app can confirm, cancel or restart.
 */
namespace melmelor
{
    public interface LEDPairingConfirmationCallback
    {
        void restartLEDPairingSequence();
        void confirm();
        void cancel();

    }
}
