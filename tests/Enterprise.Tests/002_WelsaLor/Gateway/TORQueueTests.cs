using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using FreewayGateway;
using MsrLib.Logging;
using WelsaLor.TOR;
using Xunit;

namespace Enterprise.Tests.WelsaLorGateway
{
    // The process-wide reversal queue as the service creates it (with its MSR logger): a sale that
    // timed out at the gateway is queued and reversed once the gateway answers again.
    public sealed class TORQueueTests : IDisposable
    {
        private readonly GatewayServer _gateway;

        public TORQueueTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _gateway = new GatewayServer(port);
            _gateway.Start();
            TORQueue.CreateInstance(new Logger());
        }

        public void Dispose() => _gateway.Dispose();

        private sealed class Logger : IMsrLogger
        {
            public bool WillLog(MsrLogLevel level) => true;
            public void LogMessage(MsrLogLevel level, string message) { }
            public void LogMessage(MsrLogLevel level, string format, params object[] args) => string.Format(format, args);
        }

        [Fact]
        public void TimedOutSaleIsReversedOnceTheGatewayAnswers()
        {
            var sale = new RequestMessage
            {
                clientId = "1", storeId = "100", terminalId = "7",
                ccAuthService = new CCAuthService { run = "true" },
                card = new Card { accountNumber = "4111111111111111", expirationMonth = "12", expirationYear = (DateTime.Now.Year + 2).ToString() },
                purchaseTotals = new PurchaseTotals { chargeAmount = "9.99" },
            };
            sale.SetTorKeys(true);
            var cfg = new FreewayConfiguration
            {
                ServerUrl = _gateway.BaseUrl + "Freeway/", ClientId = "1", StoreId = "100", TerminalId = "7",
                MixCredentials = CredentialMixMode.UseConsistentCredentials, Timeout = 1,
            };
            _gateway.ReplyDelay = TimeSpan.FromSeconds(3);
            int before = TORQueue.Instance.Count;

            var timeout = Assert.Throws<WebException>(() => new SoapClient().RunTransaction(cfg, sale));
            Assert.True(TORQueue.Instance.TryEnqueue(timeout, sale, cfg));
            Assert.Equal(before + 1, TORQueue.Instance.Count);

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
