using System;
using System.Net;
using System.Net.Sockets;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using FreewayGateway;
using Xunit;

namespace Enterprise.Tests.Freeway
{
    public class SoapClientGatewayTests : IDisposable
    {
        private readonly GatewayServer _gateway;

        public SoapClientGatewayTests()
        {
            _gateway = new GatewayServer(FreePort());
            _gateway.Start();
        }

        public void Dispose() => _gateway.Dispose();

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static RequestMessage Sale(string pan, string month, string year, string amount) => new RequestMessage
        {
            clientId = "1", storeId = "100", terminalId = "7",
            ccAuthService = new CCAuthService { run = "true" },
            ccCaptureService = new CCCaptureService { run = "true" },
            card = new Card { accountNumber = pan, expirationMonth = month, expirationYear = year, cardType = "credit" },
            purchaseTotals = new PurchaseTotals { chargeAmount = amount },
        };

        private FreewayConfiguration Config(string url) => new FreewayConfiguration
        {
            ServerUrl = url, ClientId = "1", StoreId = "100", TerminalId = "7",
            MixCredentials = CredentialMixMode.UseConsistentCredentials, Timeout = 10,
        };

        [Fact]
        public void RunTransactionApprovesAValidCardWithAnAuthorisationCode()
        {
            string year = (DateTime.Now.Year + 2).ToString();
            ReplyMessage reply = new SoapClient().RunTransaction(Config(_gateway.BaseUrl + "Freeway/"), Sale("4111111111111111", "12", year, "12.50"));

            Assert.Equal("ACCEPT", reply.decision);
            Assert.Equal("100", reply.reasonCode);
            Assert.False(string.IsNullOrEmpty(reply.requestID));
            Assert.Equal(Authorizer.AuthorizationCode(reply.requestID), reply.ccAuthReply.authorizationCode);
            Assert.Equal("12.50", reply.ccAuthReply.amount);
            Assert.Equal("12.50", reply.ccCaptureReply.amount);
        }

        [Fact]
        public void RunTransactionDeclinesAnExpiredCard()
        {
            ReplyMessage reply = new SoapClient().RunTransaction(Config(_gateway.BaseUrl + "Freeway/"), Sale("4111111111111111", "01", "20", "12.50"));

            Assert.Equal("REJECT", reply.decision);
            Assert.Equal("202", reply.reasonCode);
            Assert.Null(reply.ccAuthReply.authorizationCode);
        }

        [Fact]
        public void RunTransactionThrowsWebExceptionWhenTheGatewayDoesNotAnswer()
        {
            // The callers queue a timeout reversal on a WebException.
            string url = "http://127.0.0.1:" + FreePort() + "/Freeway/";
            var ex = Assert.Throws<WebException>(() => new SoapClient().RunTransaction(Config(url), Sale("4111111111111111", "12", "40", "1.00")));
            Assert.NotEqual(WebExceptionStatus.Success, ex.Status);
        }
    }
}
