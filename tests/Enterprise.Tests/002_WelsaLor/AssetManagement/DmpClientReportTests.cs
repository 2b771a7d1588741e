using System.Collections.Specialized;
using System.Linq;
using Enterprise.Tests.RemoteUpdate;
using MsrLib.Logging;
using PellaRen.AssetManagement.Client;
using WelsaLor;
using WelsaLor.Util;
using Xunit;

namespace Enterprise.Tests.WelsaLorAssetManagement
{
    /// <summary>
    /// The service's start and stop reports sent by the DMP client to the asset-management
    /// stand-in, as FreewaySusannaService sends them.
    /// </summary>
    public class DmpClientReportTests : IClassFixture<AmaFixture>
    {
        private readonly AmaFixture _ama;

        public DmpClientReportTests(AmaFixture ama)
        {
            _ama = ama;
        }

        [Fact]
        public void StartupAndShutdownReachTheServerWithTheFigaroConnectionsAndDefaultIds()
        {
            var settings = new NameValueCollection
            {
                { "server.hostname", "127.0.0.1,127.0.0.2" },
                { "server.port", "19310,19311" },
                { "storeId", "STORE7" },
                { "terminalId", "XXXX" },
            };
            var client = new SusannaDmpClient(NullMsrLogger.NullLogger);

            client.SendStartupNotification("", new ConfigHelper(new NameValueCollectionConfigProvider(settings)));
            client.SendShutdownNotification();

            var events = _ama.Server.EcosystemEvents.Where(e => (string)e["applicationName"] == "FCC").ToList();
            Assert.Equal(new[] { (int)EcosystemEvent.FCCAppActivated, (int)EcosystemEvent.FCCAppDeactivated }, events.Select(e => (int)e["eventTypeId"]));
            string appData = (string)events[0]["applicationDataXml"];
            Assert.Contains("127.0.0.1:19310;127.0.0.2:19311", appData);
            Assert.Contains("STORE7", appData);
            Assert.DoesNotContain("DefaultTerminalId", appData);
        }
    }
}
