using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using FreewayGateway;
using Hermes;
using Xunit;

namespace Enterprise.Tests.FigaroService
{
    /// <summary>
    /// FigaroService.exe started as the user starts it (mono FigaroService.exe -debug) with its
    /// shipped config, ports, data folder and gateway moved to this test's own, and the gateway
    /// stand-in on a free loopback port.
    /// </summary>
    public sealed class FigaroServiceProcessTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "figaro-tests-" + Guid.NewGuid().ToString("N"));
        private readonly GatewayServer _gateway = new GatewayServer(FreePort());
        private readonly int _xmlPort = FreePort(), _nvpPort = FreePort();
        private readonly Process _service;

        public FigaroServiceProcessTests()
        {
            _gateway.Start();
            Directory.CreateDirectory(_root);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "FigaroService.exe"), Path.Combine(_root, "FigaroService.exe"));
            File.Copy(Path.Combine(bin, "HttpsConfig.xml"), Path.Combine(_root, "HttpsConfig.xml"));

            var config = XDocument.Load(Path.Combine(bin, "FigaroService.exe.config"));
            var appSettings = config.Root.Element("appSettings");
            void Set(string key, string value)
            {
                var add = appSettings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
                if (add == null) appSettings.Add(add = new XElement("add", new XAttribute("key", key)));
                add.SetAttributeValue("value", value);
            }
            Set("xmlPort", _xmlPort.ToString());
            Set("nvpPort", _nvpPort.ToString());
            Set("clientPort", "0");
            Set("freewayUrl", _gateway.BaseUrl + "Freeway/");
            Set("SqliteDatabaseRootPath", _root);
            Set("logFileName", Path.Combine(_root, "FigaroService.log"));
            // A new data folder has no online success yet; the operator's acknowledgement lets the
            // offline rules run past the day limit.
            Set("iAcknowledgeThisServerIsNotOnline", "true");
            config.Save(Path.Combine(_root, "FigaroService.exe.config"));

            var start = new ProcessStartInfo("mono", "FigaroService.exe -debug")
            {
                WorkingDirectory = _root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["MONO_PATH"] = bin;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _service = Process.Start(start);
            _service.OutputDataReceived += (s, e) => { };
            _service.ErrorDataReceived += (s, e) => { };
            _service.BeginOutputReadLine();
            _service.BeginErrorReadLine();

            for (var until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(250))
            {
                try { using (new TcpClient("127.0.0.1", _xmlPort)) break; }
                catch (SocketException) when (DateTime.Now < until && !_service.HasExited) { }
            }
        }

        public void Dispose()
        {
            try { _service.Kill(); _service.WaitForExit(10000); } catch (InvalidOperationException) { }
            _gateway.Dispose();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string Future => "12" + (DateTime.Now.Year % 100 + 2).ToString("00");

        private XElement PostXml(string body)
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "text/xml";
                return XElement.Parse(web.UploadString("http://127.0.0.1:" + _xmlPort + "/", body));
            }
        }

        private XElement Sale(string reference, string card, decimal amount, string extra = "") => PostXml(
            "<POSRequest><RequestType>Sale</RequestType><CardNumber>" + card + "</CardNumber><ExpiryDate>" + Future +
            "</ExpiryDate><ChargeAmount>" + amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
            "</ChargeAmount><StoreId>S1</StoreId><TerminalId>T1</TerminalId><MerchantReferenceCode>" + reference +
            "</MerchantReferenceCode>" + extra + "</POSRequest>");

        private string PostNvp(string fields)
        {
            using (var client = new TcpClient("127.0.0.1", _nvpPort))
            {
                var stream = client.GetStream();
                byte[] body = Encoding.UTF8.GetBytes("000000000EXAMPLECO       02 \u0002POS_REQ\u001c" + fields);
                stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)), 0, 4);
                stream.Write(body, 0, body.Length);
                int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Read(stream, 4), 0));
                return Encoding.UTF8.GetString(Read(stream, length));
            }
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int pos = 0, n; pos < count; pos += n)
                Assert.NotEqual(0, n = stream.Read(buffer, pos, count - pos));
            return buffer;
        }

        [Fact]
        public void SalesOverXmlAndNvpAreApprovedByTheGatewayWithTheirReceiptAndARepeatedReferenceIsADuplicate()
        {
            var sale = Sale("MRC-1", "4111111111111111", 12.34m, "<receiptFormat>us</receiptFormat>");
            Assert.Equal("A", (string)sale.Element("Decision"));
            Assert.Equal(Authorizer.AuthorizationCode((string)sale.Element("RequestId")), (string)sale.Element("ApprovalCode"));
            Assert.Contains("************1111", (string)sale.Element("ReceiptText"));

            var again = Sale("MRC-1", "4111111111111111", 12.34m);
            Assert.Equal("A", (string)again.Element("Decision"));
            Assert.Equal((string)sale.Element("RequestId"), (string)again.Element("RequestId"));
            Assert.StartsWith("Duplicate", (string)again.Element("Message"));

            string nvp = PostNvp("requestType=Sale\u001cstoreId=S1\u001cterminalId=T1\u001ccardNumber=5555555555554444\u001cexpiryDate=" + Future +
                "\u001cchargeAmount=7.50\u001cmerchantReferenceCode=MRC-2");
            Assert.Contains("\u0002POS_RSP", nvp);
            Assert.Contains("decision=A", nvp);
            Assert.Contains("approvedAmount=7.50", nvp);
        }

        [Fact]
        public void OfflineTokenSalesFollowTheFloorLimitAndTheStoredOneIsReplayedOnline()
        {
            string token = (string)Sale("MRC-T", "4111111111111111", 1.00m, "<TokenType>1</TokenType>").Element("Token");
            Assert.False(string.IsNullOrEmpty(token));

            Assert.Equal("A", (string)PostXml("<POSRequest><RequestType>GoOffline</RequestType></POSRequest>").Element("Decision"));
            var within = Sale("MRC-OFF-1", token, 5.00m, "<CardType>token</CardType><FloorLimit>50</FloorLimit>");
            var above = Sale("MRC-OFF-2", token, 75.00m, "<CardType>token</CardType><FloorLimit>50</FloorLimit>");
            Assert.Equal(new[] { "A", "3021" }, new[] { (string)within.Element("Decision"), (string)within.Element("ErrorCode") });
            Assert.Equal(new[] { "R", "3022" }, new[] { (string)above.Element("Decision"), (string)above.Element("ErrorCode") });

            PostXml("<POSRequest><RequestType>GoOnline</RequestType></POSRequest>");
            Assert.Equal("A", (string)PostXml("<POSRequest><RequestType>ForceOfflineReplay</RequestType></POSRequest>").Element("Decision"));
            using (var db = new SQLiteConnection("Data Source=" + Path.Combine(_root, "Offline.db")))
            {
                db.Open();
                var status = new SQLiteCommand("select responseStatusId from saftrans", db).ExecuteScalar();
                Assert.Equal((long)SafResponseStatus.OnlineComplete, Convert.ToInt64(status));
            }
        }
    }
}
