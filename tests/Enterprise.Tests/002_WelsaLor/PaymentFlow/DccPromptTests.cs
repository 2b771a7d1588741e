using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using MsrLib;
using MsrLib.Enums;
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
        /// <summary>The agent's client (WeldeFen): records the callbacks in order.</summary>
        private class AgentClient : ISusannaCallBacks
        {
            public readonly System.Collections.Generic.List<string> Calls = new System.Collections.Generic.List<string>();
            public void DisplayOnDeviceSettings(string[] dccInfo) { Calls.Add(string.Join("|", dccInfo)); }
            public void UpdateDCCPrompt() { Calls.Add("over"); }
            public void DisplayDCC(string[] lines) { }
            public void UpdateDeviceState(DeviceState state) { }
            public void WriteLogEntry(LogLevel level, string log) { }
            public void UpdateSignature(object blob) { }
            public void DisplayFileWriteProgress(int total, int written) { }
        }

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

            var ui = new AgentClient();
            SusannaAgent.dispatcher = ui;
            try
            {
                handler.ShowDccPrompt(new PaymentOptions { Amount = 12.34m }, new DccPromptRequest(12.34m, DccPromptStyle.Retail, handler.RateDetails));
            }
            finally
            {
                SusannaAgent.dispatcher = null;
            }

            Assert.Equal(DccElectionStatus.Canceled, handler.ElectionStatus);
            // The agent's client showed the offer while the terminal asked, then was told the prompt was over.
            Assert.Equal(2, ui.Calls.Count);
            Assert.Contains("0.945369", ui.Calls[0]);
            Assert.Contains("EUR 11.67", ui.Calls[0]);
            Assert.Equal("over", ui.Calls[1]);
        }

        [Fact]
        public void TakingTheForeignCurrencyChargesTheForeignAmountToTheCentWhenTheRateHasNoScale()
        {
            MsrLibKernel.GetLane(85, true).SetLaneOpen(true);
            MockMsrDevice mock = MsrLibKernel.CreateMockDevice(85, new MsrDeviceProperties { DevicePath = "MOCKLANE85", Driver = "rba" });
            mock.OnIoctl = (code, arg) => null;
            // The cardholder presses the foreign-currency button.
            mock.GetUserInput = (s, e) => e.EventData = new MockOperationEventData
            {
                EventType = MsrEventType.FormButton, InputData = new SecuredString("F", SecurityMode.None)
            };
            DCCHandler handler = DCCHandlers.Get(mock.DeviceInstance, false, false);
            handler.RateDetails = new DccRateResponseData { foreignCurrencyAlpha = "EUR", rate = "0.945369", margin = "3.5", foreignAmount = "11.67" };
            var options = new PaymentOptions { Amount = 12.34m };

            handler.ShowDccPrompt(options, new DccPromptRequest(12.34m, DccPromptStyle.Retail, handler.RateDetails));

            Assert.Equal(DccElectionStatus.Accepted, handler.ElectionStatus);
            Assert.Equal(11.67m, options.Amount);
        }

        [Fact]
        public void TheFallbackFormShowsTheMerchantsLocalCurrency()
        {
            MsrLibKernel.GetLane(86, true).SetLaneOpen(true);
            MockMsrDevice mock = MsrLibKernel.CreateMockDevice(86, new MsrDeviceProperties { DevicePath = "MOCKLANE86", Driver = "rba" });
            // The terminal has no labelled DCC form, so the driver writes the fallback form's variables.
            var variables = new Dictionary<string, string>();
            mock.OnIoctl = (code, arg) =>
            {
                if (code == 0x410032)
                    variables[((string[])arg)[0]] = ((string[])arg)[1];
                return null;
            };
            mock.GetUserInput = (s, e) => e.EventData = new MockOperationEventData
            {
                EventType = MsrEventType.FormButton, InputData = new SecuredString("L", SecurityMode.None)
            };
            DCCHandler handler = DCCHandlers.Get(mock.DeviceInstance, false, false);
            handler.RateDetails = new DccRateResponseData { foreignCurrencyAlpha = "EUR", rate = "0.945369", margin = "3.5", foreignAmount = "11.67" };

            new CardStorService().Dispose();
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
            settings["dcc.LocalCurrency"] = "CAD";
            try
            {
                handler.ShowDccPrompt(new PaymentOptions { Amount = 12.34m }, new DccPromptRequest(12.34m, DccPromptStyle.Retail, handler.RateDetails));
            }
            finally
            {
                settings.Remove("dcc.LocalCurrency");
            }

            Assert.Equal(DccElectionStatus.Declined, handler.ElectionStatus);
            Assert.Equal("CAD", variables["000001"]);
            Assert.Equal("EUR", variables["000002"]);
        }

        [Fact]
        public void EntryModeLogicOffersDccOnATapThatNeedsCardholderVerification()
        {
            MsrLibKernel.GetLane(87, true).SetLaneOpen(true);
            MockMsrDevice mock = MsrLibKernel.CreateMockDevice(87, new MsrDeviceProperties { DevicePath = "MOCKLANE87", Driver = "rba" });
            var handler = new DCCEntryMode(mock.DeviceInstance, false, false);

            // dcc.contactlessOnlyAllowedWhenCvmRequired is off (its default), so every tap may be offered DCC.
            var tap = new MsrOperationEventFields { EntryMode = "rfid", CvmOption = CvmRequiredSetting.Required };
            Assert.True(handler.ShouldDoDccLookup(MsrOperationEventArgs.Create(tap), false));
        }
    }
}
