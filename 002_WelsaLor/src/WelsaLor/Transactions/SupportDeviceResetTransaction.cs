/*
 * Asks the lane's current POI driver to reset the device and copies the driver's decision, codes,
 * lane and message into a transaction response. When no driver is attached, it returns the lane's
 * detached response instead.
 */
using WelsaLor.PoiDrivers;
using WelsaLor.ResourceStrings;
using System;

namespace WelsaLor.Transactions
{
    internal static class SupportDeviceResetTransaction
    {
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
        {
            if (request == null) { throw new ArgumentNullException(nameof(request)); }
            if (lane == null) { throw new ArgumentNullException(nameof(lane)); }

            lane.StartHybridPosRequest();

            var poiDriver = lane.CurrentPoiDriver;
            if (poiDriver == null) { return lane.GetDeviceDetachedResponse(); }

            // No exception is caught here, so a busy or failing driver call reaches the caller
            // rather than becoming an error response.
            var response = poiDriver.ResetDevice(new ResetDeviceRequest());

            return new TransactionResponse
            {
                Decision = response.Decision,
                ErrorCode = response.ErrorCode,
                LaneId = response.LaneId,
                Message = response.Message,
                ProcessorCode = response.ProcessorCode
            };
        }
    }
}
