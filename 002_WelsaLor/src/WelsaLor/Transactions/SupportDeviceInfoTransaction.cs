/*
 * Reads device information from the lane's current POI driver and maps selected attributes onto a
 * transaction response: serial number, model, firmware, EMV flag and battery. Two local functions
 * inside Run capture poiDriver: one makes the driver call and the other looks up attributes by
 * key. The driver call is wrapped so that a busy device becomes an error response.
 */
using MsrLib;
using WelsaLor.PoiDrivers;
using WelsaLor.ResourceStrings;
using System;
using System.Linq;

namespace WelsaLor.Transactions
{
    internal static class SupportDeviceInfoTransaction
    {
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
        {
            if (request == null) { throw new ArgumentNullException(nameof(request)); }
            if (lane == null) { throw new ArgumentNullException(nameof(lane)); }

            lane.StartHybridPosRequest();

            var poiDriver = lane.CurrentPoiDriver;
            // With no driver, there is no device to query, so the lane's detached response is
            // returned at once.
            if (poiDriver == null) { return lane.GetDeviceDetachedResponse(); }

            DevInfoResponse GetResponse()
            {
                // The as cast yields null when the driver returns some other response type.
                return poiDriver.DevInfo(new DevInfoRequest()) as DevInfoResponse;
            }

            string GetAttributeValue(DevInfoResponse response, string key)
            {
                if (response == null) { return null; }

                // SingleOrDefault gives null when the key is absent but throws if the key appears
                // more than once.
                return response.attributes
                    .Where(x => x.key == key)
                    .Select(x => x.value)
                    .SingleOrDefault();
            }

            DevInfoResponse response;
            try
            {
                response = GetResponse();
            }
            catch (MsrDeviceBusyException)
            {
                // A busy device is reported as an Error decision with Transaction_Cancelled and
                // the Device_Busy message.
                return lane.FillErrorResponse(new TransactionResponse(), TransactionDecision.Error.ToShortString(), ErrorCode.Transaction_Cancelled, ResourceStrings.ResourceStrings.Device_Busy);
            }

            // Status fields are copied from the driver's response. Each device field is looked up
            // by its attribute key and stays null when that key is missing.
            return new TransactionResponse
            {
                Decision = response.Decision,
                ErrorCode = response.ErrorCode,
                LaneId = response.LaneId,
                Message = response.Message,
                ProcessorCode = response.ProcessorCode,
                DeviceSerialNumber = GetAttributeValue(response, "AppSerialNumber"),
                DeviceModel = GetAttributeValue(response, "AppProduct"),
                FirmwareVersion = GetAttributeValue(response, "FirmwareVersion"),
                EmvEnabled = GetAttributeValue(response, "EmvEnabled"),
                BatteryLevel = GetAttributeValue(response, "BatteryLevel"),
                BatteryStatus = GetAttributeValue(response, "BatteryStatus")
            };
        }
    }
}
