using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using FreewayGateway;
using MsrLib;
using MsrLib.Mock;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Compatibility;
using WelsaLor.TOR;
using WelsaLor.Transactions;
using WelsaLor.Util;
using Xunit;

namespace Enterprise.Tests.WelsaLorGateway
{
    /// <summary>
    /// A card sale as the checkout side runs it: TransactionDispatcher on a payment lane whose
    /// terminal is the kernel's mock device, the lane's payment flow authorising the card read
    /// with the gateway stand-in named by the freewayUrl setting.
    /// </summary>
    public sealed class TransactionDispatcherSaleTests : IDisposable
    {
        private const int LaneId = 82;

        private readonly GatewayServer _gateway;
        private readonly SynolixLane _lane;
        private readonly MockMsrDevice _mock;

        public TransactionDispatcherSaleTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _gateway = new GatewayServer(port);
            _gateway.Start();
            // The lane reads its settings from the application configuration.
            SetAppSetting("freewayUrl", _gateway.BaseUrl + "Freeway/");
            SetAppSetting("laneTimeout", "10");
            SetAppSetting("binMapURL", _gateway.BaseUrl + "Map/BinMap2.txt");
            TORQueue.CreateInstance(NullMsrLogger.NullLogger);

            // The lane the daemon's lane factory makes, with the mock terminal attached to it.
            MsrDeviceLaneFactory factory = MsrLibKernel.LaneFactory;
            MsrLibKernel.LaneFactory = cp => new SynolixLane(cp);
            _lane = (SynolixLane)MsrLibKernel.GetLane(LaneId, true);
            MsrLibKernel.LaneFactory = factory;
            _lane.SetLaneOpen(true);
            _mock = MsrLibKernel.CreateMockDevice(LaneId, new MsrDeviceProperties { DevicePath = "MOCKDEVICE" });
        }

        public void Dispose()
        {
            _mock.SetDeviceRemoved();
            SetAppSetting("freewayUrl", null);
            SetAppSetting("laneTimeout", null);
            SetAppSetting("binMapURL", null);
            _gateway.Dispose();
        }

        /// <summary>
        /// The setting is put into the application settings as if it stood in the config file.
        /// Mono's web-service client (the program's SOAP proxies) switches the process to the web
        /// configuration system, which keeps one settings collection; it is switched here first.
        /// </summary>
        private static void SetAppSetting(string key, string value)
        {
            new CardStorService().Dispose();
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
            if (value == null)
                settings.Remove(key);
            else
                settings[key] = value;
        }

        /// <summary>
        /// The terminal's side: the card is swiped once the payment begins, the authorisation
        /// follows the card read, and the payment completes after the host's answer.
        /// </summary>
        private void Terminal(string track2, decimal amount)
        {
            _mock.BeginPayment += (s, e) => ThreadPool.QueueUserWorkItem(_ =>
            {
                var card = new MockOperationEventData();
                card._data.Track2 = (SecretString)track2;
                card._data.EntryMode = "swiped";
                card._data.CardType = "credit";
                _mock.RaiseCardReadEvent(card);
            });
            _mock.ContinuePayment += (s, e) =>
            {
                var auth = new MockOperationEventData();
                auth._data.Track2 = (SecretString)track2;
                auth._data.EntryMode = "swiped";
                auth._data.CardType = "credit";
                auth._data.TransactionAmount = amount;
                _mock.RaiseAuthorizeEvent(auth);
            };
            // The payment ends once the terminal's last event has been taken: the signature after
            // an approval, else the host's answer (the kernel holds one pending event at a time).
            Action<bool> complete = approved =>
            {
                var done = new MockOperationEventData { Result = approved ? MsrOperationResult.Success : MsrOperationResult.Declined };
                done._data.OperationComplete = true;
                done._data.TransactionAmount = amount;
                _mock.RaisePaymentCompleteEvent(done);
            };
            _mock.AuthorizeCompleted += (s, e) =>
            {
                if (!e.HostResponseData.IsApproved)
                {
                    complete(false);
                    return;
                }
                // The signature the terminal took, passed on for information as the RBA driver does.
                var sig = new MockOperationEventData { SigCapData = new MsrLib.SigCap.SimpleSigCapData(new[] { new SigCapPoint(10, 20), new SigCapPoint(20, 10) }) };
                sig._data.NotificationType = MsrEventNotificationType.Informational;
                _mock.RaiseSignatureEvent(sig, true);
            };
            _mock.SignatureVerifyCompleted += (s, e) => complete(true);
        }

        private TransactionResponse Sale(string track2, decimal amount, bool dcc = false)
        {
            Terminal(track2, amount);
            var request = new TransactionRequest
            {
                ClientId = "1",
                StoreId = "100",
                TerminalId = "7",
                LaneId = LaneId,
                TransactionAmount = amount,
                TransactionType = TransactionType.Purchase,
                TransactionMode = TransactionMode.SaleMode,
                PromptForDcc = dcc,
            };
            return TransactionDispatcher.Dispatch(request, _lane);
        }

        private static string Future => (DateTime.Now.Year % 100 + 2).ToString("00") + "12";

        [Fact]
        public void CardSaleIsApprovedWithTheGatewaysAuthorisationCode()
        {
            TransactionResponse rsp = Sale(";4111111111111111=" + Future + "101?", 12.34m);

            Assert.Equal("A", rsp.Decision);
            Assert.NotNull(rsp.RequestId);
            Assert.Equal(Authorizer.AuthorizationCode(rsp.RequestId), rsp.ApprovalCode);
            Assert.Equal(12.34m, rsp.ApprovedAmount);
            Assert.True(rsp.SigCaptured);
        }

        [Fact]
        public void V1SaleFromTheFrontEndIsRunOnTheLaneItNames()
        {
            Terminal(";4111111111111111=" + Future + "101?", 12.34m);
            var request = new TransactionRequestV1
            {
                StoreId = "100",
                TerminalId = "7",
                LaneId = LaneId,
                TransactionAmount = 12.34m,
                TransactionType = TransactionType.Purchase,
                TransactionMode = TransactionMode.SaleMode,
            };
            var rsp = (TransactionResponseV1)new SynolixDispatcher(new ConfigHelper(new NullConfigProvider())).Dispatch(request);

            Assert.Equal("A", rsp.Decision);
            Assert.Equal(12.34m, rsp.ApprovedAmount);
        }

        /// <summary>The agent's client (WeldeFen): takes the foreign currency when the lane shows the DCC offer.</summary>
        private class ForeignCurrencyChooser : ISusannaCallBacks
        {
            public string[] Offer;
            public void DisplayDCC(string[] lines)
            {
                Offer = lines;
                // The cardholder answers after the lane has started waiting for the buttons.
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(1500); new SusannaAgent().UseDCC(true); });
            }
            public void UpdateDeviceState(DeviceState state) { }
            public void WriteLogEntry(LogLevel level, string log) { }
            public void UpdateSignature(object blob) { }
            public void DisplayFileWriteProgress(int total, int written) { }
            public void UpdateDCCPrompt() { }
            public void DisplayOnDeviceSettings(string[] dccInfo) { }
        }

        [Fact]
        public void SaleWithDccAcceptedIsApprovedWithTheForeignAmountAndRate()
        {
            _gateway.Authorizer.DccRates = DccRates.Parse("401200 978 EUR 2 0.9134 3.5");
            string bins = Path.GetTempFileName();
            File.Delete(bins);
            SetAppSetting("binRangeFile", bins);
            SetAppSetting("binRangeURL", _gateway.BaseUrl + "DCC/BinRanges.txt");
            var ui = new ForeignCurrencyChooser();
            SusannaAgent.dispatcher = ui;
            try
            {
                TransactionResponse rsp = Sale(";4012000033330026=" + Future + "101?", 12.34m, dcc: true);

                Assert.Equal("A", rsp.Decision);
                Assert.Equal(12.34m, rsp.ApprovedAmount);
                Assert.Contains("EUR", ui.Offer[5]);
                Assert.Equal("11.67", rsp.ForeignAmount);
                Assert.Equal("0.945369", rsp.ExchangeRate);
                Assert.Equal("EUR", rsp.ForeignCurrencyAlpha);
            }
            finally
            {
                SusannaAgent.dispatcher = null;
                SetAppSetting("binRangeFile", null);
                SetAppSetting("binRangeURL", null);
                File.Delete(bins);
            }
        }

        [Fact]
        public void SaleWithAnExpiredCardIsDeclined()
        {
            TransactionResponse rsp = Sale(";4111111111111111=0112101?", 12.34m);

            Assert.Equal("R", rsp.Decision);
            Assert.Equal(Authorizer.ReasonExpired, rsp.ErrorCode);
            Assert.Null(rsp.ApprovalCode);
        }

        [Fact]
        public void SignatureRequestAnswersWithTheTerminalsSignature()
        {
            _mock.SetFeatureStatus(MsrDeviceFeature.SigCap, MsrDeviceFeatureStatus.Supported);
            var request = new TransactionRequest { ClientId = "1", StoreId = "100", TerminalId = "7", LaneId = LaneId, GetSignature = true };
            TransactionResponse rsp = TransactionDispatcher.Dispatch(request, _lane);

            Assert.True(rsp.SigCaptured);
            Assert.Equal(SignatureFormatType.sde308200, rsp.SignatureFormat);
            Assert.NotEmpty(Convert.FromBase64String(rsp.Signature));
        }
    }
}
