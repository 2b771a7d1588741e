using System.Collections.Generic;
using MsrLib;
using MsrLib.Mock;
using MsrLib.SigCap;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// A sale on the kernel's mock terminal: card read, authorisation answered with a
    /// HostResponseData, signature, payment complete.
    /// </summary>
    public class MockDeviceSaleTests
    {
        [Fact]
        public void SaleRunsThroughCardReadAuthorisationSignatureAndPaymentComplete()
        {
            MsrLibKernel.GetLane(5, true).SetLaneOpen(true);
            MockMsrDevice mock = MsrLibKernel.CreateMockDevice(5, new MsrDeviceProperties { DevicePath = "MOCKDEVICE" });
            HostResponseData hostAnswerSeen = null;
            SignatureVerificationResult verdictSeen = SignatureVerificationResult.Unspecified;

            // The terminal's side: after the card read comes the authorisation, after the host's
            // answer the signature, after the verdict the end of the payment.
            mock.ContinuePayment += (s, e) =>
            {
                var auth = new MockOperationEventData();
                auth._data.TransactionAmount = 12.34m;
                auth._data.CardType = "visa";
                mock.RaiseAuthorizeEvent(auth);
            };
            mock.AuthorizeCompleted += (s, e) =>
            {
                hostAnswerSeen = e.HostResponseData;
                var sig = new MockOperationEventData { SigCapData = new SimpleSigCapData(new[] { new SigCapPoint(1, 2), new SigCapPoint(3, 4) }) };
                mock.RaiseSignatureEvent(sig, true);
            };
            mock.SignatureVerifyCompleted += (s, e) =>
            {
                verdictSeen = e.Result;
                var done = new MockOperationEventData { Result = MsrOperationResult.Success };
                done._data.OperationComplete = true;
                done._data.TransactionAmount = 12.34m;
                mock.RaisePaymentCompleteEvent(done);
            };

            var hrd = new HostResponseData { AuthorizationResult = AuthorizationStatus.OnlineApproval, ApprovedAmount = 12.34m, ApprovalCode = "123456" };
            var seen = new List<MsrEventType>();
            MsrOperationEventArgs last = null, cardRead = null;
            var options = new PaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m, TenderAmount = 12.34m, EnableCardReadEvent = true };
            using (IMsrPaymentOperation op = mock.DeviceInstance.OpenPaymentOperation(options))
            {
                op.Event += (s, e) =>
                {
                    seen.Add(e.EventType);
                    last = e;
                    switch (e.EventType)
                    {
                        case MsrEventType.CardRead:
                            cardRead = e;
                            e.GetEventCallbacks<ICardReadEventCallbacks>().UpdatePaymentOptions(options);
                            break;
                        case MsrEventType.Authorize:
                            Assert.Equal(MsrEventNotificationType.ResponseRequired, e.NotificationType);
                            e.GetEventCallbacks<IAuthorizeEventCallbacks>().ProcessAuthResponse(hrd);
                            break;
                        case MsrEventType.SignatureData:
                            Assert.Equal(2, e.SigCapData.GetDataPoints().Length);
                            ((IVerifySignatureEventCallbacks)e.GetEventCallbacks()).SignatureVerified(SignatureVerificationResult.Accept);
                            break;
                    }
                };
                op.Begin();

                var card = new MockOperationEventData();
                card._data.Track2 = (SecretString)";4111111111111111=29121010000012300000?";
                card._data.EntryMode = "swiped";
                mock.RaiseCardReadEvent(card);

                Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 5000, true));
                Assert.True(op.Completed);
            }

            Assert.Equal(new[] { MsrEventType.CardRead, MsrEventType.Authorize, MsrEventType.SignatureData, MsrEventType.PaymentComplete }, seen.ToArray());
            Assert.Same(hrd, hostAnswerSeen);
            Assert.Equal(SignatureVerificationResult.Accept, verdictSeen);
            Assert.Equal(MsrOperationResult.Success, last.Result);
            Assert.Equal("411111******1111", cardRead.GetMaskedPan(6, 4));
            Assert.Equal(AuthorizationStatus.OnlineApproval, mock.PaymentState.AuthorizationStatus);
        }
    }
}
