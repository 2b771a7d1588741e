using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Atlas.Http;
using MsrLib.Logging;
using OperaServiceLibrary;
using OperaServiceLibrary.VSCA;
using WelsaLor;
using WelsaLor.TransFlow;
using WelsaLor.TransFlow.Events;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// A VSCA register session (SESSION START, PAYMENT CAPTURE) drives a Direct-POI lane over
    /// loopback HTTP: beginTrans, updateDisplay, beginRead, waitEvent, beginPayment, waitEvent. The
    /// lane is 002's mock flow manager behind an FCCServer; the device posts the card and the
    /// approval with the gateway's reply, and the register gets the payment answer built from them.
    /// </summary>
    public class VscaDynamicPoiTests : IDisposable
    {
        private readonly MockTransactionFlowManager _lane = new MockTransactionFlowManager(true);
        private readonly FCCServer _poi;
        private readonly int _port = FreePort();
        private readonly List<string> _actions = new List<string>();
        private string _eventError;
        private TransactionEventType _paymentEvent = TransactionEventType.PaymentApproved;
        private bool _noCard;

        public VscaDynamicPoiTests()
        {
            _lane.DispatchSignOn(new SignOnRequest());
            var config = new HostConfig { FCCListenPort = _port, JsonListenAddress = IPAddress.Loopback, AllowedOrigins = new string[0] };
            _poi = new FCCServer(config, new NullLogger(), new MockLaneEndpoint(this), "Direct-POI");
            _poi.Start();
        }

        public void Dispose() => _poi.Stop();

        private sealed class NullLogger : IMsrLogger
        {
            public bool WillLog(MsrLogLevel level) { return false; }
            public void LogMessage(MsrLogLevel level, string message) { }
            public void LogMessage(MsrLogLevel level, string format, params object[] args) { }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The lane's side of /poi/&lt;action&gt;: the request is handed to the flow manager, and the
        /// device answers a card read with a swiped card and a payment with the gateway's approval.
        /// </summary>
        private sealed class MockLaneEndpoint : IHttpEndpoint
        {
            private readonly VscaDynamicPoiTests _t;
            public MockLaneEndpoint(VscaDynamicPoiTests t) { _t = t; }

            public void ProcessRequest(SimpleHttpContext ctx)
            {
                string action = ctx.Request.Url.AbsolutePath.Substring("/poi/".Length);
                lock (_t._actions) _t._actions.Add(action);
                MessageBase rsp;
                switch (action)
                {
                    case "beginTrans": rsp = _t._lane.DispatchBeginTrans(Read<BeginTransRequest>(ctx)); break;
                    case "updateDisplay": rsp = _t._lane.DispatchUpdateDisplay(Read<UpdateDisplayRequest>(ctx)); break;
                    case "waitEvent":
                        var waited = _t._lane.DispatchWaitEvent(Read<WaitEventRequest>(ctx));
                        waited.ErrorCode = _t._eventError ?? waited.ErrorCode;
                        rsp = waited;
                        break;
                    case "endPayment": rsp = _t._lane.DispatchEndPayment(Read<EndPaymentRequest>(ctx)); break;
                    case "endTrans": rsp = _t._lane.DispatchEndTrans(Read<EndTransRequest>(ctx)); break;
                    case "abortFlow": rsp = _t._lane.DispatchAbortFlow(Read<AbortFlowRequest>(ctx)); break;
                    case "beginRead":
                        rsp = _t._lane.DispatchBeginRead(Read<BeginReadRequest>(ctx));
                        if (!_t._noCard) _t._lane.PostEventFromUI(new TransactionEvent(TransactionEventType.PaymentCard, new TransactionEventData { Card = Card }));
                        break;
                    case "beginPayment":
                        var payment = Read<BeginPaymentRequest>(ctx);
                        rsp = _t._lane.DispatchBeginPayment(payment);
                        // The gateway's sale is made from the template: it approves the template's amount.
                        var reply = new POSResponse { Decision = "A", ApprovalCode = "AP1234", ApprovedAmount = payment.Template.POSRequest.ChargeAmount ?? 0m, RequestId = "RQ77", TransactionId = "5150", CardType = "visa" };
                        _t._lane.PostEventFromUI(new TransactionEvent(_t._paymentEvent, new TransactionEventData
                        {
                            Card = Card,
                            PaymentResponse = new PaymentResponseData { ServerResponse = new ServerResponseData(reply) }
                        }));
                        break;
                    default:
                        ctx.Response.WriteHttpError("404", "Not found", action);
                        return;
                }
                var ms = new MemoryStream();
                var ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true }))
                    new XmlSerializer(rsp.GetType()).Serialize(w, rsp, ns);
                ctx.Response.ContentType = new System.Net.Mime.ContentType("application/xml; charset=utf-8");
                ctx.Response.ResponseBody = ms.ToArray();
                ctx.Response.WriteHeaders("200", "OK", null);
                ctx.Response.End();
            }

            private static CardEventData Card => new CardEventData { Bin = "411111", PanMasked = "411111******1111", Track2Masked = "411111******1111=2912", EntryMode = "swiped" };

            private static T Read<T>(SimpleHttpContext ctx)
            {
                using (var r = new StreamReader(new MemoryStream(ctx.Request.Body)))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(r);
            }
        }

        private MessageManager StartedRegister()
        {
            var logger = new WelsaLor.Utilities.Logger(false);
            var register = new MessageManager(logger, "S1", "T1", "1", IPAddress.Parse("10.1.2.3"), new PosResponseMap(logger, null));
            // The register's Direct-POI URL (VSCA.DPOI.URL) points at the lane of this test.
            typeof(MessageManager).GetField("_dynamicPOI", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(register, new DynamicPoi(logger, "S1", "T1", "1", "VSCA test", "http://127.0.0.1:" + _port + "/poi/"));
            Assert.Contains("<RESULT>OK</RESULT>", Send(register, "SESSION", "START", "<INVOICE>INV9</INVOICE>"));
            return register;
        }

        private static string Send(MessageManager register, string function, string command, string fields)
        {
            string rsp = register.HandleRequest("<TRANSACTION><FUNCTION_TYPE>" + function + "</FUNCTION_TYPE><COMMAND>" + command +
                "</COMMAND><COUNTER>2</COUNTER>" + fields + "</TRANSACTION>");
            register.RequestComplete();
            return rsp;
        }

        private const string Amount = "<TRANS_AMOUNT>12.34</TRANS_AMOUNT>";

        // Runs once 002 has two one-line mends (another part's folder): POSRequest's
        // ShouldSerializeReceiptFormat leaves the XmlIgnore'd unspecified format out (writing it
        // throws), and CreateAcceptResponse sets ErrorCode "0", which VSCA reads as success.
        [Fact]
        public void ACaptureReadsTheCardOnTheLaneAndAnswersTheRegisterWithTheApproval()
        {
            var register = StartedRegister();
            string paid = Send(register, "PAYMENT", "CAPTURE", Amount);
            Assert.Contains("<RESULT>CAPTURED</RESULT>", paid);
            Assert.Contains("<RESULT_CODE>4</RESULT_CODE>", paid);
            Assert.Contains("<AUTH_CODE>AP1234</AUTH_CODE>", paid);
            Assert.Contains("<CTROUTD>5150</CTROUTD>", paid);
            Assert.Contains("<APPROVED_AMOUNT>12.34</APPROVED_AMOUNT>", paid);
            Assert.Contains("<ACCT_NUM>411111******1111</ACCT_NUM>", paid);
            Assert.Contains("<CARD_EXP_MONTH>12</CARD_EXP_MONTH>", paid);
            Assert.Contains("<INVOICE>INV9</INVOICE>", paid);
            lock (_actions)
                Assert.Equal(new[] { "beginTrans", "updateDisplay", "beginRead", "waitEvent", "beginPayment", "waitEvent" }, _actions.GetRange(0, 6).ToArray());
        }

        // The lane's answers carry an error code, so the capture is declined; with the duplicate
        // check on, the same card and amount tried again are paid, not refused as a duplicate.
        [Fact]
        public void ACaptureRetriedAfterADeclineIsPaid()
        {
            var register = StartedRegister();
            typeof(MessageManager).GetField("_checkDuplicatePayment", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(register, true);
            _eventError = "5";
            Assert.Contains("<RESULT>DECLINED</RESULT>", Send(register, "PAYMENT", "CAPTURE", Amount));
            _eventError = null;
            Assert.Contains("<RESULT>CAPTURED</RESULT>", Send(register, "PAYMENT", "CAPTURE", Amount));
        }

        // The lane has no completeReferral, so building the results of a referral throws; a
        // FINISH after that still ends the session.
        [Fact]
        public void AFinishAfterTheResultsOfAPaymentFailedEndsTheSession()
        {
            var register = StartedRegister();
            _paymentEvent = TransactionEventType.PaymentReferral;
            Assert.Contains("INTERNAL_ERROR", Send(register, "PAYMENT", "CAPTURE", Amount));
            var finish = System.Threading.Tasks.Task.Run(() => Send(register, "SESSION", "FINISH", ""));
            Assert.True(finish.Wait(10000));
            Assert.Contains("<RESULT>OK</RESULT>", finish.Result);
        }

        // A FINISH while a refund waits for its card aborts the read on the lane.
        [Fact]
        public void AFinishDuringARefundsCardReadAbortsTheRead()
        {
            var register = StartedRegister();
            _noCard = true;
            System.Threading.Tasks.Task.Run(() => Send(register, "PAYMENT", "CREDIT", Amount));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => { lock (_actions) return _actions.Contains("waitEvent"); }, 10000));
            Send(register, "SESSION", "FINISH", "");
            lock (_actions)
                Assert.Contains("abortFlow", _actions);
        }
    }
}
