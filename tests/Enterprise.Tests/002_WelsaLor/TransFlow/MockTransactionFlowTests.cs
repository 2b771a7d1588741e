using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using WelsaLor.TransFlow;
using WelsaLor.TransFlow.Events;
using Xunit;

namespace Enterprise.Tests.WelsaLorTransFlow
{
    /// <summary>
    /// The step-by-step payment flow driven as the Direct-POI server drives it, on the mock flow
    /// manager whose engine gets its events from the test instead of a device.
    /// </summary>
    public class MockTransactionFlowTests
    {
        private static MockTransactionFlowManager SignedOn(out int cookie)
        {
            var mgr = new MockTransactionFlowManager(true);
            Assert.Equal("A", mgr.DispatchSignOn(new SignOnRequest()).Decision);
            cookie = mgr.DispatchBeginTrans(new BeginTransRequest()).tranCookie;
            Assert.NotEqual(0, cookie);
            return mgr;
        }

        private static WaitEventResponse Wait(MockTransactionFlowManager mgr, int cookie, int seq)
        {
            return mgr.DispatchWaitEvent(new WaitEventRequest { tranCookie = cookie, SequenceNumber = seq, TimeoutMs = 2000 });
        }

        [Fact]
        public void ReadPayReferralAndEndPaymentStepByStep()
        {
            var mgr = SignedOn(out int cookie);

            Assert.Equal("A", mgr.DispatchBeginRead(new BeginReadRequest { tranCookie = cookie }).Decision);
            Assert.Equal(TransactionState.PaymentFlow, mgr.CurrentState.State);

            var card = new TransactionEventData { Card = new CardEventData { Bin = "476173" } };
            mgr.PostEventFromUI(new TransactionEvent(TransactionEventType.PaymentCard, card));
            var e1 = Wait(mgr, cookie, 0);
            Assert.Equal("A", e1.Decision);
            Assert.Equal(TransactionEventType.PaymentCard, e1.EventType);
            Assert.Equal("476173", e1.EventData.Card.Bin);

            Assert.Equal("A", mgr.DispatchBeginPayment(new BeginPaymentRequest { tranCookie = cookie }).Decision);
            // The referral comes while the POS waits: a callback still pending when a wait starts
            // is settled (declined) by that wait.
            var waiting = Task.Run(() => Wait(mgr, cookie, e1.SequenceNumber));
            Thread.Sleep(200);
            mgr.PostEventFromUI(new TransactionEvent(TransactionEventType.PaymentReferral, new TransactionEventData()));
            var e2 = waiting.Result;
            Assert.Equal(TransactionEventType.PaymentReferral, e2.EventType);
            Assert.Equal(e1.SequenceNumber + 1, e2.SequenceNumber);
            Assert.True(mgr.Engine.IsBlockedByCallback);

            Assert.Equal("A", mgr.DispatchCompleteReferral(new CompleteReferralRequest { tranCookie = cookie }).Decision);
            Assert.False(mgr.Engine.IsBlockedByCallback);

            mgr.PostEventFromUI(new TransactionEvent(TransactionEventType.PaymentApproved, new TransactionEventData()));
            Assert.Equal(TransactionEventType.PaymentApproved, Wait(mgr, cookie, e2.SequenceNumber).EventType);

            Assert.Equal("A", mgr.DispatchEndPayment(new EndPaymentRequest { tranCookie = cookie }).Decision);
            Assert.Equal(TransactionState.TransActive, mgr.CurrentState.State);
        }

        [Fact]
        public void AWaitWithoutAcknowledgingGetsTheSameEventAgain()
        {
            var mgr = SignedOn(out int cookie);
            mgr.DispatchBeginRead(new BeginReadRequest { tranCookie = cookie });
            mgr.PostEventFromUI(new TransactionEvent(TransactionEventType.PaymentCard, new TransactionEventData()));
            mgr.PostEventFromUI(new TransactionEvent(TransactionEventType.PaymentDeclined, new TransactionEventData()));

            var first = Wait(mgr, cookie, 0);
            var again = Wait(mgr, cookie, 0);
            Assert.Equal(first.SequenceNumber, again.SequenceNumber);
            Assert.Equal(TransactionEventType.PaymentCard, again.EventType);
            Assert.Equal(TransactionEventType.PaymentDeclined, Wait(mgr, cookie, first.SequenceNumber).EventType);
        }

        [Fact]
        public void WaitingWithNoEventTimesOut()
        {
            var mgr = SignedOn(out int cookie);
            mgr.DispatchBeginRead(new BeginReadRequest { tranCookie = cookie });

            var rsp = mgr.DispatchWaitEvent(new WaitEventRequest { tranCookie = cookie, TimeoutMs = 50 });
            Assert.Equal("F", rsp.Decision);
            Assert.Equal("3128", rsp.ErrorCode);
        }

        [Fact]
        public void StepsWithAStaleCookieAreRefused()
        {
            var mgr = SignedOn(out int cookie);
            mgr.DispatchBeginRead(new BeginReadRequest { tranCookie = cookie });

            var wait = Wait(mgr, cookie + 1, 0);
            Assert.Equal("E", wait.Decision);
            Assert.Equal("3148", wait.ErrorCode);
            Assert.Equal("3148", mgr.DispatchEndPayment(new EndPaymentRequest { tranCookie = cookie + 1 }).ErrorCode);
            Assert.Equal(TransactionState.PaymentFlow, mgr.CurrentState.State);
        }

        [Fact]
        public void SigningOffMidPaymentEndsThePaymentAndThenSignsOff()
        {
            var mgr = SignedOn(out int cookie);
            mgr.DispatchBeginPayment(new BeginPaymentRequest { tranCookie = cookie });
            Assert.Equal(TransactionState.PaymentFlow, mgr.CurrentState.State);

            Assert.Equal("A", mgr.DispatchSignOff(new SignOffRequest()).Decision);
            Assert.Equal(TransactionState.Offline, mgr.CurrentState.State);
        }

        [Fact]
        public void SteppingOutsideATransactionIsAnInvalidTransition()
        {
            var mgr = new MockTransactionFlowManager(true);
            var rsp = mgr.DispatchCompleteSignature(new CompleteSignatureRequest { tranCookie = 0 });
            Assert.NotEqual("A", rsp.Decision);
        }

        [Fact]
        public void TheWaitEventAnswerCarriesTheEventTypeByItsXmlName()
        {
            var rsp = new WaitEventResponse(7, new TransactionEvent(TransactionEventType.PaymentSignature, new TransactionEventData()));
            var sw = new StringWriter();
            new XmlSerializer(typeof(WaitEventResponse)).Serialize(sw, rsp);
            Assert.Contains("<eventType>paymentSignature</eventType>", sw.ToString());
            Assert.Contains("<sequenceNumber>7</sequenceNumber>", sw.ToString());
        }
    }
}
