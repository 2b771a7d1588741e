using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FreewayGateway;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Mock;
using WelsaLor;
using WelsaLor.Logging;
using WelsaLor.Util;
using Xunit;

namespace Enterprise.Tests.WelsaLorGateway
{
    /// <summary>
    /// The desktop UI's token request: the agent reads a card on the first lane with a terminal
    /// (the kernel's mock device) and gets its token from the CardStor service of the gateway
    /// stand-in.
    /// </summary>
    public sealed class SusannaAgentTokenTests : IDisposable
    {
        // Below every other lane of the shared kernel, so the agent finds this terminal first.
        private const int LaneId = 1;

        private readonly GatewayServer _gateway;
        private readonly MockMsrDevice _mock;
        private readonly WelsaLorLogger _logger = new WelsaLorLogger("tokentest", MsrLogLevel.Error, false);

        public SusannaAgentTokenTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _gateway = new GatewayServer(port);
            _gateway.Start();
            MsrLibKernel.GetLane(LaneId, true).SetLaneOpen(true);
            _mock = MsrLibKernel.CreateMockDevice(LaneId, new MsrDeviceProperties { DevicePath = "MOCKDEVICE" });
        }

        public void Dispose()
        {
            _mock.SetDeviceRemoved();
            _gateway.Dispose();
            _logger.Dispose();
        }

        [Fact]
        public void CardReadGetsTheTokenOfTheCardFromCardStor()
        {
            const string pan = "4111111111111111";
            _mock.BeginCardRead += (s, e) => ThreadPool.QueueUserWorkItem(_ =>
            {
                var card = new MockOperationEventData();
                card._data.Track2 = (SecretString)(";" + pan + "=" + (DateTime.Now.Year % 100 + 2).ToString("00") + "12101?");
                card._data.EntryMode = "swiped";
                card._data.CardType = "credit";
                _mock.RaiseCardReadEvent(card);
            });
            // The reader goes back to idle once the read has been taken, which ends the card read.
            _mock.ContinuePayment += (s, e) => _mock.SetDeviceIdle();
            var settings = new NameValueCollection
            {
                ["cardStorUrl"] = _gateway.BaseUrl + "CardStorService.asmx",
                ["clientId"] = "1",
                ["storeId"] = "100",
                ["terminalId"] = "7",
                ["laneTimeout"] = "10",
            };
            var agent = new SusannaAgent(_logger, new ConfigHelper(new NameValueCollectionConfigProvider(settings)), null);

            Assert.Equal(CardData.Token(pan, null), agent.GetTokenFromSusanna());
        }
    }
}
