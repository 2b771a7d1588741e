/*
 * Reacts to the device going idle by setting the lane UI state to Closed; a null lane throws
 * ArgumentNullException.
 */
using System;

namespace WelsaLor.Transactions.PaymentFlow
{
    internal static class DeviceIdleEventHandler
    {
        internal static void OnPaymentEvent(SynolixLane lane) {
            if (lane == null)
                throw new ArgumentNullException("lane");
            lane.UpdateUIDeviceState(DeviceState.Closed);
        }
    }
}
