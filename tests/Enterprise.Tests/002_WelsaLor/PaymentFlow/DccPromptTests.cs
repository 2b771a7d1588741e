using MsrLib;
using MsrLib.Mock;
using WelsaLor;
using WelsaLor.PoiDrivers;
using Xunit;

namespace Enterprise.Tests.WelsaLorPaymentFlow
{
    /// <summary>
    /// The cardholder's answer on an RBA terminal's DCC form, as the lane's DCC handler takes it.
    /// </summary>
    public class DccPromptTests
    {
        [Fact]
        public void CancelOnTheDccFormKeepsTheHomeCurrency()
        {
            MsrLibKernel.GetLane(84, true).SetLaneOpen(true);
            MockMsrDevice mock = MsrLibKernel.CreateMockDevice(84, new MsrDeviceProperties { DevicePath = "MOCKLANE84", Driver = "rba" });
            // The terminal has no labelled DCC form; the cardholder presses cancel, as the RBA driver reports it.
            mock.OnIoctl = (code, arg) => null;
            mock.GetUserInput = (s, e) => e.EventData = new MockOperationEventData
            {
                EventType = MsrEventType.KeyPressed, Key = MsrDeviceKeys.Cancel, Result = MsrOperationResult.UserCancel
            };
            DCCHandler handler = DCCHandlers.Get(mock.DeviceInstance, false, false);
            handler.RateDetails = new DccRateResponseData { foreignCurrencyAlpha = "EUR", rate = "0.945369", margin = "3.5", foreignAmount = "11.67" };

            handler.ShowDccPrompt(new PaymentOptions { Amount = 12.34m }, new DccPromptRequest(12.34m, DccPromptStyle.Retail, handler.RateDetails));

            Assert.Equal(DccElectionStatus.Canceled, handler.ElectionStatus);
        }
    }
}
