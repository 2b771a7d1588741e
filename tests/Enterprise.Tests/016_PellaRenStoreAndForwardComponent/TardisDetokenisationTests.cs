using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using FreewayGateway;
using TardisLib;
using Xunit;

namespace Enterprise.Tests.StoreAndForward
{
    public sealed class TardisDetokenisationTests : IDisposable
    {
        private readonly GatewayServer _gateway;
        private readonly TardisManager _tardis;

        public TardisDetokenisationTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _gateway = new GatewayServer(port);
            _gateway.Start();
            _tardis = new TardisManager(new TardisServiceParameters
            {
                ServiceUrl = _gateway.BaseUrl + "Tardis/tardis.asmx",
                KeyContainerName = "EnterpriseTestsTardis-" + Guid.NewGuid().ToString("N"),
            });
            _tardis.GenerateKeys(false, TextWriter.Null);
        }

        public void Dispose()
        {
            _tardis.DeleteKeys();
            _gateway.Dispose();
        }

        [Fact]
        public void DecryptTokenGivesBackTheCardOfATokenTheGatewayIssuedAndRefusesOthers()
        {
            var cfg = new FreewayConfiguration
            {
                ServerUrl = _gateway.BaseUrl + "Freeway/", ClientId = "1", StoreId = "100", TerminalId = "7",
                MixCredentials = CredentialMixMode.UseConsistentCredentials, Timeout = 10,
            };
            ReplyMessage issued = new SoapClient().RunTransaction(cfg, new RequestMessage
            {
                tokenCreateService = new TokenCreateService { run = "true" },
                card = new Card { accountNumber = "5555555555554444", expirationMonth = "03", expirationYear = "2031" },
            });
            Assert.Equal("ACCEPT", issued.decision);

            TardisResponse response = _tardis.DecryptToken(new TardisDecryptRequest
            {
                ClientId = "1", StoreId = "100", TerminalId = "7", Token = issued.tokenInformation.token, ReferenceId = "42",
            });
            Assert.Equal("100", response.reasonCode);
            Assert.Equal("5555555555554444", response.responseData.accountNumber);
            Assert.Equal(3, response.responseData.expMonth);
            Assert.Equal(2031, response.responseData.expYear);

            TardisResponse unknown = _tardis.DecryptToken(new TardisDecryptRequest { StoreId = "100", TerminalId = "7", Token = "9000000000001111" });
            Assert.NotEqual("100", unknown.reasonCode);
            Assert.Null(unknown.responseData);
        }
    }
}
