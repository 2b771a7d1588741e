using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Atlas.MsrLibPal;
using Enterprise.Tests.RemoteUpdate;
using MsrLib;
using Microsoft.Win32;
using MsrLib.Logging;
using Newtonsoft.Json.Linq;
using PellaRen.AssetManagement.Client;
using WelsaLor;
using WelsaLor.Logging;
using Xunit;

namespace Enterprise.Tests.WelsaLorPal
{
    /// <summary>
    /// The daemon's own PAL manager (deviceProfileLocation set) on an RBA terminal stand-in that dials in
    /// over the POI proxy: the attach is reported, the profile's package is written and the terminal
    /// rebooted, the version is recorded and the delivery reported to the asset-management stand-in.
    /// </summary>
    public sealed class TerminalUpdateOnAttachTests : IClassFixture<AmaFixture>
    {
        private readonly AmaFixture _ama;

        public TerminalUpdateOnAttachTests(AmaFixture ama)
        {
            _ama = ama;
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private JToken[] Events(string deviceId)
        {
            using (var web = new WebClient { Proxy = null })
                return JObject.Parse(web.DownloadString(_ama.Server.Prefix + "admin/state"))["ecosystemEvents"]
                    .Where(e => (string)e["deviceIdentifier"] == deviceId).ToArray();
        }

        [Fact]
        public void AttachedTerminalGetsTheProfilesPackageAndBothAreReported()
        {
            string dir = Path.Combine(Path.GetTempPath(), "palattach-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "welcome"));
            File.WriteAllText(Path.Combine(dir, "profile.dat"), "welcome\n");
            File.WriteAllText(Path.Combine(dir, "welcome", "manifest.dat"), "NAME=welcome\nVERSION=1.0.0.5\nENDHEADER\nifile WELCOME.TXT\nreboot\n");
            File.WriteAllText(Path.Combine(dir, "welcome", "WELCOME.TXT"), "hello\n");
            File.WriteAllText(Path.Combine(dir, "cards.txt"), "");
            string serial = new Random().Next(10000000, 99999999).ToString();
            string deviceId = "rba-RBATERM:" + serial;
            string laneConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaneConfig.xml");
            string savedLaneConfig = File.Exists(laneConfig) ? File.ReadAllText(laneConfig) : null;
            File.WriteAllText(laneConfig, "<laneConfigMap><lanes><lane id=\"0\" workstationId=\"POS8\" /></lanes></laneConfigMap>");
            object savedProfileDirectory = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Pellaren\Atlas\PAL", "DeviceProfileDirectory", null);
            int proxyPort = FreePort();
            var settings = new NameValueCollection
            {
                { "logLevel", "Warning" },
                { "multiLaneMode", "true" },
                { "mwePort", proxyPort.ToString() },
                { "server.hostname", "127.0.0.1" },
                { "server.port", FreePort().ToString() },
                { "deviceProfileLocation", Path.Combine(dir, "profile.dat") },
                { "pal.deviceConfigLocation", Path.Combine(dir, "device") },
            };
            SusannaDmpClient.Instance = new SusannaDmpClient(NullMsrLogger.NullLogger);
            // Start as the service does, with no lanes: other tests' mock lanes are not the daemon's.
            MsrLibKernel.Uninitialize();
            typeof(MsrLibKernel).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            SusannaDaemon daemon = null;
            try
            {
                daemon = new SusannaDaemon(new WelsaLorLogger("palattach", MsrLogLevel.Warning, true), settings);
                daemon.Start();
                var terminal = new Thread(() => global::RbaTerminal.Program.Main(new[]
                {
                    "127.0.0.1", proxyPort.ToString(), "--poi-proxy", "--prop", "terminal.wsid=POS8",
                    "--serial", serial, "--cards", Path.Combine(dir, "cards.txt"), "--once",
                }));
                terminal.IsBackground = true;
                terminal.Start();

                for (int i = 0; i < 120 && !Events(deviceId).Any(e => (int)e["eventTypeId"] == (int)EcosystemEvent.PackageDeliverySucceeded); i++)
                    Thread.Sleep(500);

                // The package's reboot ended the terminal's connection (--once: it does not dial again).
                Assert.True(terminal.Join(10000), "the terminal was not rebooted");
                Assert.Equal(new[] { (int)EcosystemEvent.DeviceConnectSucceeded, (int)EcosystemEvent.PackageDeliverySucceeded },
                    Events(deviceId).Select(e => (int)e["eventTypeId"]).Where(t => t != (int)EcosystemEvent.DeviceDisconnectSucceeded));
                Assert.Equal("1.0.0.5", new RegistryPalAgentDb().GetInstalledVersion(deviceId, "welcome").Version.ToString());
            }
            finally
            {
                // The kernel keeps its LaneCreated handlers and its initialized flag across Uninitialize:
                // drop this daemon's PAL manager from later lanes and let a later Initialize run again.
                if (daemon != null)
                {
                    daemon.Stop();
                    object pal = typeof(SusannaDaemon).GetField("_palManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(daemon);
                    MsrLibKernel.LaneCreated -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), pal, "MsrLibKernel_LaneCreated");
                }
                typeof(MsrLibKernel).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                SusannaDmpClient.Instance = null;
                new RegistryPalAgentDb().DeleteDeviceData(deviceId);
                using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Pellaren\Atlas\PAL", true))
                {
                    if (savedProfileDirectory != null)
                        key.SetValue("DeviceProfileDirectory", savedProfileDirectory);
                    else
                        key?.DeleteValue("DeviceProfileDirectory", false);
                }
                if (savedLaneConfig != null)
                    File.WriteAllText(laneConfig, savedLaneConfig);
                else
                    File.Delete(laneConfig);
                Directory.Delete(dir, true);
            }
        }
    }
}
