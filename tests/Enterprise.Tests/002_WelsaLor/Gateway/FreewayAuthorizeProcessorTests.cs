using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FreewayGateway;
using PellaRen.Components.OfflineTracker;
using WelsaLor;
using WelsaLor.TOR;
using WelsaLor.Util;
using Xunit;
using LogLevel = PellaRen.Components.OfflineTracker.LogLevel;

namespace Enterprise.Tests.WelsaLorGateway
{
    // A card sale authorised by FreewayAuthorizeProcessor against the gateway stand-in on
    // loopback, as the payment flow's Authorize step calls it with the card read, when the
    // gateway's answer comes too late (approval and decline: TransactionDispatcherSaleTests).
    public sealed class FreewayAuthorizeProcessorTests : IDisposable
    {
        private readonly GatewayServer _gateway;

        public FreewayAuthorizeProcessorTests()
        {
            _gateway = new GatewayServer(FreePort());
            _gateway.Start();
            TORQueue.CreateInstance(new Logger());
        }

        public void Dispose() => _gateway.Dispose();

        private sealed class Logger : ISfcLogger
        {
            public void Log(string message) { }
            public void Log(string format, params object[] args) { }
            public void LogMessage(Exception e) { }
            public void LogMessage(string message) { }
            public void LogMessage(string format, params object[] args) { }
            public void LogMessage(LogLevel level, string message) { }
            public void LogMessage(LogLevel level, string format, params object[] args) { }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private FreewayAuthorizeProcessor Processor(int timeoutSeconds)
        {
            var settings = new NameValueCollection
            {
                ["freewayUrl"] = _gateway.BaseUrl + "Freeway/",
                ["freewayTimeout"] = timeoutSeconds.ToString(),
            };
            return new FreewayAuthorizeProcessor(new ConfigHelper(new NameValueCollectionConfigProvider(settings)), null, null);
        }

        private static TransactionRequest Sale(decimal amount) => new TransactionRequest
        {
            ClientId = "1",
            StoreId = "100",
            TerminalId = "7",
            TransactionAmount = amount,
            TransactionMode = TransactionMode.SaleMode,
        };

        private static CardSwipeEvents Swipe(string pan, string yymm) => new CardSwipeEvents
        {
            EntryMode = "swiped",
            CardType = "credit",
            Track2 = ";" + pan + "=" + yymm + "101?",
        };

        private static string Future => (DateTime.Now.Year % 100 + 2).ToString("00") + "12";

        [Fact]
        public void TimedOutSaleIsQueuedForReversalAndReversedOnceTheGatewayAnswers()
        {
            _gateway.ReplyDelay = TimeSpan.FromSeconds(3);
            FreewayAuthorizeProcessor processor = Processor(timeoutSeconds: 1);
            int before = TORQueue.Instance.Count;

            FigaroAuthorizeResponseData result = processor.AuthorizePayment(Sale(5m), null, Swipe("4111111111111111", Future), false);

            Assert.Equal("FAILURE", result.Decision);
            Assert.Equal((string)ErrorCode.OfflineDecline, result.ReasonCode);
            Assert.Equal(before + 1, TORQueue.Instance.Count);

            // The queue retries after its interval; the reversal is accepted once the gateway answers in time.
            _gateway.ReplyDelay = TimeSpan.Zero;
            var watch = Stopwatch.StartNew();
            while (TORQueue.Instance.Count > before && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(200);
            }
            Assert.Equal(before, TORQueue.Instance.Count);
        }
    }
}
