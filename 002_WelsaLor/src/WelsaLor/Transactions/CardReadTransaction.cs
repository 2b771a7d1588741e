/*
 * Runs a card-read request. It validates its arguments, starts the hybrid POS request and marks
 * the UI as awaiting a swipe. It then hands off to GetCardRead.GetTrackData, asking it to clear
 * display lines when StartHybridPosRequest returned false.
 */
using System;

namespace WelsaLor.Transactions
{
    internal static class CardReadTransaction
    {
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (lane == null)
            {
                throw new ArgumentNullException(nameof(lane));
            }

            var clearLines = !lane.StartHybridPosRequest();

            lane.UpdateUIDeviceState(DeviceState.AwaitingSwipe);

            return GetCardRead.GetTrackData(request, lane, clearLines);
        }
    }
}
