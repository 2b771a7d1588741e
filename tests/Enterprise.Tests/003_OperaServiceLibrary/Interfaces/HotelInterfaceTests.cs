using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Atlas.Http;
using FreewayGateway;
using OperaServiceLibrary;
using OperaServiceLibrary.Http;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// The hotel interfaces of the HTTPS host (OPI, MI) answer from RequestProcessor and the gateway
    /// stand-in on loopback. The applications are served through the host's own router
    /// (ApplicationContainer with the shipped HttpsConfig.xml) by the host's server class, over
    /// plain HTTP: the TLS listener takes its certificate from the machine store only, and under Mono
    /// X509Store.Add drops the private key (only certmgr as root stores one). The service runs in its own
    /// AppDomain, whose config file points freewayUrl and the SQLite folder at this test's own.
    /// </summary>
    public sealed class HotelInterfaceTests : IClassFixture<HotelInterfaceTests.Service>
    {
        private const string Pan = "4111111111111111";
        private readonly Service _service;

        public HotelInterfaceTests(Service service)
        {
            _service = service;
        }

        /// <summary>
        /// The gateway stand-in and the service, one for the tests of this class. The service's
        /// AppDomain is left to the end of the run (Mono may crash unloading a domain whose threads
        /// still run).
        /// </summary>
        public sealed class Service : IDisposable
        {
            private readonly string _root = Path.Combine(Path.GetTempPath(), "hotel-tests-" + Guid.NewGuid().ToString("N"));
            private readonly GatewayServer _gateway = new GatewayServer(FreePort());
            private readonly Host _host;
            public readonly int Port = FreePort();

            public Service()
            {
                _gateway.Start();
                Directory.CreateDirectory(_root);
                string config = Path.Combine(_root, "host.config");
                new XElement("configuration", new XElement("appSettings",
                    new XElement("add", new XAttribute("key", "freewayUrl"), new XAttribute("value", _gateway.BaseUrl + "Freeway/")),
                    new XElement("add", new XAttribute("key", "SqliteDatabaseRootPath"), new XAttribute("value", _root)))).Save(config);
                var domain = AppDomain.CreateDomain("hotel-interfaces", null, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = config
                });
                _host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
                _host.Start(Port);
            }

            public void Dispose()
            {
                _host.Stop();
                _gateway.Dispose();
                try { Directory.Delete(_root, true); } catch (IOException) { }
            }
        }

        /// <summary>Runs in the service's AppDomain: the databases, the router and its server.</summary>
        public sealed class Host : MarshalByRefObject
        {
            private FCCServer _server;

            public void Start(int port)
            {
                var logger = new WelsaLor.Utilities.Logger(false);
                global::OperaServiceLibrary.Data.Database.Initialize(logger);
                RequestProcessor.logger = logger;
                var config = new HostConfig { FCCListenPort = port, JsonListenAddress = IPAddress.Loopback, AllowedOrigins = new string[0] };
                _server = new FCCServer(config, logger, new ApplicationContainer(logger), "HTTPS applications");
                _server.Start();
            }

            public void Stop()
            {
                _server.Stop();
                global::OperaServiceLibrary.Data.Database.Dispose();
            }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private XElement Post(string path, string body)
        {
            using (var web = new WebClient())
            {
                return XElement.Parse(web.UploadString("http://127.0.0.1:" + _service.Port + path, body));
            }
        }

        private static string Future => "12" + (DateTime.Now.Year % 100 + 2).ToString("00");

        private const string OpiNs = " xmlns=\"http://oracle.hgbu.com/OraclePaymentInterface\"";

        private XElement OpiTokenRequest(string sequenceNo) => Post("/OPI/", "<TokenRequest" + OpiNs + "><SequenceNo>" + sequenceNo +
            "</SequenceNo><TransType>17</TransType><SiteId>S1</SiteId><CardInfo><Record>1</Record><PAN>" + Pan + "</PAN><ExpiryDate>" +
            Future.Substring(2) + Future.Substring(0, 2) + "</ExpiryDate></CardInfo><TokenType>99</TokenType></TokenRequest>");

        [Fact]
        public void OpiSaleOnTheGatewaysTokenIsApproved()
        {
            string token = (string)OpiTokenRequest("000100").Element("CardInfo").Element("TransToken");
            var rsp = Post("/OPI/", "<TransactionRequest" + OpiNs + "><SequenceNo>000101</SequenceNo><TransType>01</TransType>" +
                "<TransAmount>1234</TransAmount><TransCurrency>840</TransCurrency><TransToken>" + token +
                "</TransToken><ExpiryDate>" + Future.Substring(2) + Future.Substring(0, 2) + "</ExpiryDate>" +
                "<TransDateTime>2024-05-01T10:00:00</TransDateTime><CardPresent>0</CardPresent><SiteId>S1</SiteId>" +
                "<WSNo>WS1</WSNo><GuestNo>1001</GuestNo><IndustryCode>1</IndustryCode></TransactionRequest>");

            Assert.Equal("00", (string)rsp.Element("RespCode"));
            Assert.Equal("1234", (string)rsp.Element("TransAmount"));
            Assert.False(string.IsNullOrEmpty((string)rsp.Element("AuthCode")));
        }

        [Fact]
        public void OpiTokenRequestReturnsTheGatewaysTokenForTheCard()
        {
            var rsp = OpiTokenRequest("000102");

            Assert.Equal("00", (string)rsp.Element("RespCode"));
            Assert.Equal(CardData.Token(Pan, null), (string)rsp.Element("CardInfo").Element("TransToken"));
        }

        [Fact]
        public void OpiTokenRequestWhoseSecondCardIsDeclinedIsApprovedInPart()
        {
            string card = "<ExpiryDate>" + Future.Substring(2) + Future.Substring(0, 2) + "</ExpiryDate></CardInfo>";
            var rsp = Post("/OPI/", "<TokenRequest" + OpiNs + "><SequenceNo>000103</SequenceNo><TransType>17</TransType><SiteId>S1</SiteId>" +
                "<CardInfo><Record>1</Record><PAN>" + Pan + "</PAN>" + card +
                "<CardInfo><Record>2</Record><PAN>4111111111111112</PAN>" + card + "<TokenType>99</TokenType></TokenRequest>");

            Assert.Equal("10", (string)rsp.Element("RespCode"));
            Assert.Equal(CardData.Token(Pan, null), (string)rsp.Element("CardInfo").Element("TransToken"));
        }

        [Fact]
        public void OpiEntryMode62KeepsAChipPinVerificationWhenSignaturesAreSuppressed()
        {
            var chipWithPin = new WelsaLor.POSResponse { EntryMode = "icc", PinVerified = true };
            Assert.Equal(global::OperaServiceLibrary.OpiAdapter.EntryMode.EMV_PINVerification,
                new global::OperaServiceLibrary.OpiAdapter.OpiEntryModeCalculation.OpiEntryMode_6_2_Calculator().Calculate(chipWithPin));
        }

        [Fact]
        public void MiSaleIsApprovedWithTheGatewaysAuthorizationCode()
        {
            var rsp = Post("/MI/", "<TVMGW vid=\"1\" sys=\"PMS\"><Site>S1</Site><Lane>L1</Lane><POSTranID>MI0001</POSTranID>" +
                "<T tt=\"sale\"><TK>" + Pan + "</TK><Exp>" + Future + "</Exp><TranAmt>25.00</TranAmt>" +
                "<PMSAccountNumber>F1001</PMSAccountNumber></T></TVMGW>").Element("TR");

            Assert.Equal("A", (string)rsp.Element("RespSource"));
            Assert.Equal("25.00", (string)rsp.Element("TranAmt"));
            Assert.Equal(Authorizer.AuthorizationCode((string)rsp.Element("TransactionID")), (string)rsp.Element("AuthCode"));
        }
    }
}
