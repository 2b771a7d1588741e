using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using FreewayGateway;
using PellaRen.Components.OfflineTracker;
using PellaRen.Components.Tor;
using Xunit;

namespace Enterprise.Tests.StoreAndForward
{
    public sealed class TorQueueTests : IDisposable
    {
        private readonly GatewayServer _gateway;

        public TorQueueTests()
        {
            _gateway = new GatewayServer(FreePort());
            _gateway.Start();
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

        // A sale as the Freeway dispatchers send it: with a reversal key.
        private static RequestMessage Sale()
        {
            var rm = new RequestMessage
            {
                clientId = "1", storeId = "100", terminalId = "7",
                ccAuthService = new CCAuthService { run = "true" },
                card = new Card { accountNumber = "4111111111111111", expirationMonth = "12", expirationYear = (DateTime.Now.Year + 2).ToString() },
                purchaseTotals = new PurchaseTotals { chargeAmount = "9.99" },
            };
            rm.SetTorKeys(true);
            return rm;
        }

        private static FreewayConfiguration Config(string url) => new FreewayConfiguration
        {
            ServerUrl = url, ClientId = "1", StoreId = "100", TerminalId = "7",
            MixCredentials = CredentialMixMode.UseConsistentCredentials, Timeout = 1,
        };

        [Fact]
        public void TimedOutRequestsForceOfflineAtTheLimitAndAreReversedOnceTheGatewayAnswers()
        {
            // The gateway decides each request but answers after the client has timed out.
            _gateway.ReplyDelay = TimeSpan.FromSeconds(3);
            var removed = new List<TorRecordRemovedEventArgs>();
            var signal = new SemaphoreSlim(0);
            var sales = new List<RequestMessage>();
            using (var queue = new TorQueue(new Logger(), 2, TimeSpan.FromMilliseconds(300)))
            {
                queue.RecordRemoved += (s, e) => { lock (removed) removed.Add(e); signal.Release(); };
                for (int i = 0; i < 2; i++)
                {
                    Assert.False(queue.IsForceOffline(false, false));
                    RequestMessage rm = Sale();
                    FreewayConfiguration cfg = Config(_gateway.BaseUrl + "Freeway/");
                    var ex = Assert.Throws<WebException>(() => new SoapClient().RunTransaction(cfg, rm));
                    Assert.True(queue.TryEnqueue(ex, rm, cfg));
                    sales.Add(rm);
                }

                Assert.Equal(2, queue.Count);
                Assert.True(queue.IsForceOffline(false, false));
                Assert.False(queue.IsForceOffline(true, false));

                _gateway.ReplyDelay = TimeSpan.Zero;
                Assert.True(signal.Wait(TimeSpan.FromSeconds(20)));
                Assert.True(signal.Wait(TimeSpan.FromSeconds(20)));

                Assert.Equal(0, queue.Count);
                Assert.False(queue.IsForceOffline(false, false));
                var reversedKeys = new List<string>();
                foreach (TorRecordRemovedEventArgs e in removed)
                {
                    Assert.Equal("true", e.Result.RequestMessage.torService.run);
                    Assert.Equal("ACCEPT", e.Result.ReplyMessage.decision);
                    Assert.True(_gateway.Authorizer.IsReversed(e.Result.ReplyMessage.voidReply.prevRequestID));
                    reversedKeys.Add(e.Result.RequestMessage.torKey);
                }
                foreach (RequestMessage rm in sales)
                {
                    Assert.Contains(rm.torKey, reversedKeys);
                    // The caller's request is left as it was.
                    Assert.Null(rm.torService);
                }
            }
        }

        [Fact]
        public void TryEnqueueRefusesRequestsThatCannotHaveReachedTheGateway()
        {
            using (var queue = new TorQueue(new Logger(), 1, TimeSpan.FromMinutes(5)))
            {
                FreewayConfiguration closed = Config("http://127.0.0.1:" + FreePort() + "/Freeway/");
                RequestMessage rm = Sale();
                var refused = Assert.Throws<WebException>(() => new SoapClient().RunTransaction(closed, rm));
                Assert.False(queue.TryEnqueue(refused, rm, closed));

                // A failure that is no WebException, and a request without a reversal key.
                Assert.False(queue.TryEnqueue(null, rm, closed));
                var timedOut = new WebException("timed out", WebExceptionStatus.Timeout);
                RequestMessage keyless = Sale();
                keyless.SetTorKeys(false);
                Assert.False(queue.TryEnqueue(timedOut, keyless, closed));

                Assert.Equal(0, queue.Count);
                Assert.False(queue.IsForceOffline(false, false));
            }
        }
    }
}
