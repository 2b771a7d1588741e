using System;
using System.Net;
using System.Net.Sockets;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using PellaRen.Components.OfflineTracker;
using PellaRen.Components.Tor;
using Xunit;

namespace Enterprise.Tests.StoreAndForward
{
    public sealed class TorQueueTests
    {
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
        public void QueuedReversalsForceOfflineAtTheLimitUnlessOnlineIsForced()
        {
            using (var queue = new TorQueue(new Logger(), 2))
            {
                FreewayConfiguration cfg = Config("http://127.0.0.1:" + FreePort() + "/Freeway/");
                var timedOut = new WebException("timed out", WebExceptionStatus.Timeout);
                Assert.True(queue.TryEnqueue(timedOut, Sale(), cfg));
                Assert.False(queue.IsForceOffline(false, false));
                Assert.True(queue.TryEnqueue(timedOut, Sale(), cfg));

                Assert.Equal(2, queue.Count);
                Assert.True(queue.IsForceOffline(false, false));
                Assert.False(queue.IsForceOffline(true, false));
            }
        }

        [Fact]
        public void TryEnqueueRefusesRequestsThatCannotHaveReachedTheGateway()
        {
            using (var queue = new TorQueue(new Logger(), 1))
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
