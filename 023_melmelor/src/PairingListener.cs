/*
 * Pairing outcome callbacks. The LED-sequence step passes the sequences along with a callback to
 * confirm, cancel or restart.
 */
using System.Collections.Generic;

namespace melmelor
{
    public interface PairingListener
    {
        void onPairSucceeded();
        void onPairFailed();
        void onLEDPairSequenceConfirmation(List<LEDSequence> sequences, LEDPairingConfirmationCallback confirmationCallback);
        void onPairCancelled();
    }
}
