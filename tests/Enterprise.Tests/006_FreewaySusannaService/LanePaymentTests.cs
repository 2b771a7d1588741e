using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FreewayGateway;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Mock;
using MsrLib.SigCap;
using WelsaLor;
using WelsaLor.PoiDrivers;
using WelsaLor.TransFlow;
using Xunit;

namespace Enterprise.Tests.FreewaySusannaService
{
    /// <summary>
    /// The payment a lane runs for beginPayment: the payment driver takes the terminal's events as
    /// the kernel raises them, sends the authorisation to the gateway and reports its answer.
    /// </summary>
    public class LanePaymentTests
    {
        /// <summary>The gateway's side: approves every authorisation and counts them.</summary>
        private class ApprovingGateway : AlsaNiaProcessor
        {
            public int Authorized, SigCaps;
            public readonly ManualResetEventSlim FollowedUp = new ManualResetEventSlim();

            public PaymentProcessorResponseData Authorize(PaymentStateData psd, CardSwipeEvents e, bool allowSaf, bool forceOffline)
            {
                Authorized++;
                return FinalAuthorizationResult;
            }

            public PaymentProcessorResponseData FinalAuthorizationResult { get; } = new PaymentProcessorResponseData
            {
                IsApproved = true,
                HostResponseData = new HostResponseData { AuthorizationResult = AuthorizationStatus.OnlineApproval, ApprovedAmount = 12.34m, ApprovalCode = "123456" }
            };

            public PaymentProcessorResponseData ApproveOffline(PaymentReferralResult referralResult, bool forceOffline) => throw new NotSupportedException();
            public PaymentProcessorResponseData PosStoreApproveOffline(PaymentReferralResult referralResult, bool useEmvChipApproval) => throw new NotSupportedException();
            public PaymentProcessorResponseData Abort(string reversalReasonCode, string decisionCode, string errorCode, string errorMessage) => throw new NotSupportedException();
            public void Followup() => FollowedUp.Set();
            public void UpdateFollowupSigCap(string signature) => SigCaps++;
            public void UpdateFollowupMsrResults(MsrOperationEventArgs e, bool supportsOfflineChipApproval) { }
            public void UpdateOfflineChipData(CardSwipeEvents e) { }
            public bool DidTransaction => Authorized > 0;
            public string LastTransactionId => null;
            public PaymentProcessorResponseData KeyExchange(PaymentStateData psd, CardSwipeEvents e) => throw new NotSupportedException();
            public DccRateResponseData GetDccRate(PaymentStateData psd, CardSwipeEvents e) => null;
            public bool HasCredentialsForKeyExchange => false;
        }

        private class NoPos : AlsaNiaDriverCallbacks
        {
            public Task<PaymentReferralResult> CallForAuthorizationAsync(PaymentDriverEvent referralData, CancellationToken cancellationToken) => throw new NotSupportedException();
            public Task<SignatureResult> VerifySignatureAsync(PaymentDriverEvent verifySignatureData, CancellationToken cancellationToken) => throw new NotSupportedException();
        }

        private class SigningPos : AlsaNiaDriverCallbacks
        {
            public Task<PaymentReferralResult> CallForAuthorizationAsync(PaymentDriverEvent referralData, CancellationToken cancellationToken) => throw new NotSupportedException();
            public Task<SignatureResult> VerifySignatureAsync(PaymentDriverEvent verifySignatureData, CancellationToken cancellationToken) => Task.FromResult(SignatureResult.Accepted);
        }

        [Fact]
        public void ASwipedSaleIsAuthorisedByTheGatewayAndReportedApproved()
        {
            MsrLibKernel.GetLane(7, true).SetLaneOpen(true);
            MockMsrDevice mock = MsrLibKernel.CreateMockDevice(7, new MsrDeviceProperties { DevicePath = "MOCKLANE7" });
            // The terminal's side: after the card read it asks for authorisation, after the host's
            // answer the payment is complete.
            mock.ContinuePayment += (s, e) =>
            {
                var auth = new MockOperationEventData();
                auth._data.TransactionAmount = 12.34m;
                mock.RaiseAuthorizeEvent(auth);
            };
            mock.AuthorizeCompleted += (s, e) =>
            {
                var done = new MockOperationEventData { Result = MsrOperationResult.Success };
                done._data.OperationComplete = true;
                done._data.TransactionAmount = 12.34m;
                mock.RaisePaymentCompleteEvent(done);
            };
            var gateway = new ApprovingGateway();
            var driver = new MsrLibPaymentDriver(mock.DeviceInstance, gateway);

            Task<PaymentDriverEvent> result = driver.RunPaymentAsync(
                new PaymentDriverPaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m, SuppressSignature = true }, new NoPos());
            var card = new MockOperationEventData();
            card._data.Track2 = (SecretString)";4111111111111111=29121010000012300000?";
            card._data.EntryMode = "swiped";
            mock.RaiseCardReadEvent(card);

            Assert.True(result.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(1, gateway.Authorized);
            Assert.NotNull(result.Result);
            Assert.Equal(PaymentDriverEventType.PaymentApproved, result.Result.EventType);
            Assert.True(result.Result.PaymentResponseData.IsApproved);
        }

        [Fact]
        public void ASignatureTheTerminalSendsWithTheCompletedPaymentGoesToTheGatewayOnce()
        {
            MsrLibKernel.GetLane(11, true).SetLaneOpen(true);
            MockMsrDevice mock = MsrLibKernel.CreateMockDevice(11, new MsrDeviceProperties { DevicePath = "MOCKLANE11" });
            mock.ContinuePayment += (s, e) => mock.RaiseAuthorizeEvent(new MockOperationEventData());
            mock.AuthorizeCompleted += (s, e) =>
            {
                var done = new MockOperationEventData { Result = MsrOperationResult.Success, SigCapData = new SimpleSigCapData(new[] { new SigCapPoint(1, 2) }) };
                done._data.OperationComplete = true;
                mock.RaisePaymentCompleteEvent(done);
            };
            var gateway = new ApprovingGateway();
            new MsrLibPaymentDriver(mock.DeviceInstance, gateway).RunPaymentAsync(
                new PaymentDriverPaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m }, new SigningPos());
            var card = new MockOperationEventData();
            card._data.Track2 = (SecretString)";4111111111111111=29121010000012300000?";
            mock.RaiseCardReadEvent(card);

            Assert.True(gateway.FollowedUp.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(1, gateway.SigCaps);
        }

        [Fact]
        public void ACardReadBeforeBeginPaymentGetsItsAmount()
        {
            MsrLibKernel.GetLane(9, true).SetLaneOpen(true);
            MockMsrDevice mock = MsrLibKernel.CreateMockDevice(9, new MsrDeviceProperties { DevicePath = "MOCKLANE9" });
            // The terminal goes on with the payment options the lane gives it after the card read.
            var amount = new TaskCompletionSource<decimal>();
            mock.ContinuePayment += (s, e) => amount.TrySetResult(e.Options.TenderAmount);
            var engine = new MsrLibPaymentFlowEngine(1, mock.DeviceInstance, null);

            engine.BeginRead(new BeginReadRequest { TransType = TransType.Payment });
            var card = new MockOperationEventData();
            card._data.Track2 = (SecretString)";4111111111111111=29121010000012300000?";
            card._data.EntryMode = "swiped";
            mock.RaiseCardReadEvent(card);
            engine.BeginPayment(new BeginPaymentRequest
            {
                TransMode = TransMode.Sale,
                TenderAmount = 12.34m,
                Template = new ServerRequestTemplate { POSRequest = new POSRequest { RequestType = POSRequestType.Sale, ChargeAmount = 12.34m } }
            });

            Assert.True(amount.Task.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(12.34m, amount.Task.Result);
        }

        [Fact]
        public void ALaneDeclineKeepsTheGatewaysReason()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            using (var gateway = new GatewayServer(port))
            {
                gateway.Start();
                // The step-by-step payment's processor reaches the gateway named by freewayUrl.
                new CardStorService().Dispose();
                NameValueCollection settings = ConfigurationManager.AppSettings;
                typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
                settings["freewayUrl"] = gateway.BaseUrl + "Freeway/";
                try
                {
                    MsrLibKernel.GetLane(8, true).SetLaneOpen(true);
                    MockMsrDevice mock = MsrLibKernel.CreateMockDevice(8, new MsrDeviceProperties { DevicePath = "MOCKLANE8" });
                    // The terminal asks to authorise an expired card and, declined by the host,
                    // fails the payment as the RBA driver does.
                    mock.ContinuePayment += (s, e) =>
                    {
                        var auth = new MockOperationEventData();
                        auth._data.Track2 = (SecretString)";4012888888881881=20011010000000000000?";
                        auth._data.EntryMode = "swiped";
                        auth._data.CardType = "credit";
                        auth._data.TransactionAmount = 12.34m;
                        mock.RaiseAuthorizeEvent(auth);
                    };
                    mock.AuthorizeCompleted += (s, e) =>
                    {
                        var failed = new MockOperationEventData { Result = MsrOperationResult.HostDecline };
                        failed._data.OperationComplete = true;
                        mock.FailOperation(failed);
                    };
                    var template = new POSRequest { RequestType = POSRequestType.Sale, ChargeAmount = 12.34m, MerchantReferenceCode = "LANEDECLINE" };
                    var driver = new MsrLibPaymentDriver(mock.DeviceInstance, new PosRequestPaymentProcessor(template, null, NullMsrLogger.NullLogger));

                    Task<PaymentDriverEvent> result = driver.RunPaymentAsync(
                        new PaymentDriverPaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m, SuppressSignature = true }, new NoPos());
                    var card = new MockOperationEventData();
                    card._data.Track2 = (SecretString)";4012888888881881=20011010000000000000?";
                    card._data.EntryMode = "swiped";
                    mock.RaiseCardReadEvent(card);

                    Assert.True(result.Wait(TimeSpan.FromSeconds(20)));
                    Assert.Equal(PaymentDriverEventType.PaymentDeclined, result.Result.EventType);
                    var reply = (POSResponse)result.Result.PaymentResponseData.ResponseObject;
                    Assert.Equal("R", reply.Decision);
                    Assert.Equal("202", reply.ErrorCode);
                }
                finally
                {
                    settings.Remove("freewayUrl");
                }
            }
        }
    }
}
