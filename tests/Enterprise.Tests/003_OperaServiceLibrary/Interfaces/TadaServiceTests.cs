using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Atlas.Http;
using OperaServiceLibrary.TadaAdapter;
using TardisLib;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// The TADA token service (/TADA/ on the HTTPS host; served here over plain HTTP on loopback):
    /// a token made through CardStor is turned back into its card through Tardis, both on the
    /// gateway stand-in, with this machine's Tardis key pair.
    /// </summary>
    public class TadaServiceTests
    {
        private const string Metadata = "<clientMetadata><applicationName>PMS</applicationName><applicationVersion>1.0</applicationVersion></clientMetadata><storeId>S1</storeId><terminalId>T1</terminalId><esKey>K1</esKey>";

        private static XElement Post(int port, string path, string body)
        {
            using (var client = new WebClient())
                return XElement.Parse(client.UploadString($"http://127.0.0.1:{port}{path}", body));
        }

        [Fact]
        public void CreatedTokenDecryptsToItsCard()
        {
            using (var host = new FigaroGatewayHost())
            {
                FigaroGatewayHost.SetSetting("cardStorUrl", host.Gateway.BaseUrl + "CardStor/CardStorService.asmx");
                FigaroGatewayHost.SetSetting("decryptionServiceUrl", host.Gateway.BaseUrl + "Tardis/tardis.asmx");
                var keys = new TardisManager(new TardisServiceParameters { KeyContainerName = "FCCTardisKey" });
                var keyOutput = new StringWriter();
                keys.GenerateKeys(false, keyOutput);
                bool keysMadeHere = !keyOutput.ToString().Contains("already exist");

                var logger = new Logger(false);
                int port = FigaroGatewayHost.FreePort();
                var server = new FCCServer(new HostConfig { JsonListenAddress = IPAddress.Loopback, FCCListenPort = port, AllowedOrigins = new string[0] },
                    logger, new TadaService { Logger = logger }, "TADA");
                server.Start();
                try
                {
                    XElement created = Post(port, "/TADA/TokenCreate/", "<TokenCreateRequest>" + Metadata +
                        "<accountNumber>4111111111111111</accountNumber><tokenType>2</tokenType><expirationMonth>12</expirationMonth><expirationYear>2030</expirationYear></TokenCreateRequest>");
                    Assert.Equal("ACCEPT", (string)created.Element("decision"));
                    string token = (string)created.Element("token");
                    Assert.NotEqual("4111111111111111", token);

                    XElement decrypted = Post(port, "/TADA/TokenDecrypt/", "<TokenDecryptRequest>" + Metadata +
                        "<token>" + token + "</token><referenceId>R1</referenceId></TokenDecryptRequest>");
                    Assert.Equal("ACCEPT", (string)decrypted.Element("decision"));
                    Assert.Equal("4111111111111111", (string)decrypted.Element("accountNumber"));
                    Assert.Equal("12", (string)decrypted.Element("expirationMonth"));
                    Assert.Equal("30", (string)decrypted.Element("expirationYear"));
                }
                finally
                {
                    server.Stop();
                    if (keysMadeHere)
                        keys.DeleteKeys();
                }
            }
        }
    }
}
