/*
 * Routes native pairing events to a PairingListener. Success, failure and cancel are passed
 * straight through. The LED confirmation event is unpacked from native strings into LEDSequence
 * objects and handed over together with a NativePairingListenerOveride, whose confirm and cancel
 * let the application answer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;


namespace melmelor
{
    public class NativePairingListener
    {
        private PairingListener pairingListener;

        public NativePairingListener(PairingListener pairingListener)
        {
            this.pairingListener = pairingListener;
        }

        public void onNativePairSucceeded()
        {
            pairingListener.onPairSucceeded();
        }

        public void onNativePairFailed()
        {
            pairingListener.onPairFailed();
        }

        public void onNativeLEDPairSequenceConfirmation(IntPtr sequencesString)
        {
            // Exactly ten string pointers are copied, so the native array must hold at least ten
            // entries.
            IntPtr[] sequences = new IntPtr[10];
            Marshal.Copy(sequencesString, sequences, 0, 10);

            List<LEDSequence> sequenceList = new List<LEDSequence>();

            for (int i = 0; i < 10; i++)
            {
                String sequenceText = Marshal.PtrToStringAnsi(sequences[i]);

                char[] delim = { ',' };
                // Each entry is comma-separated, and a field counts as on only when it is exactly
                // "1". An entry with fewer than four fields throws IndexOutOfRangeException.
                string[] seq = sequenceText.Split(delim);

                bool blueOn = (seq[0] == "1") ? true : false;
                bool yellowOn = (seq[1] == "1") ? true : false;
                bool orangeOn = (seq[2] == "1") ? true : false;
                bool redOn = (seq[3] == "1") ? true : false;

                LEDSequence ledSeq = new LEDSequence(yellowOn, orangeOn, redOn, blueOn);

                sequenceList.Add(ledSeq);
            }

            NativePairingListenerOveride overide = new NativePairingListenerOveride();


            // The listener runs on a thread-pool thread, so this native callback returns without
            // waiting for the application's decision.
            var t1 = Task.Run(() => pairingListener.onLEDPairSequenceConfirmation(sequenceList, overide));


        }

        public void onNativePairCancelled()
        {
            pairingListener.onPairCancelled();
        }
    }
}
