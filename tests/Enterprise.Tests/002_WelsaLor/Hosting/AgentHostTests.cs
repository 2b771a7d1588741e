using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Transactions;
using System.Xml.Linq;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Logging;
using WelsaLor.Util;
using Xunit;

namespace Enterprise.Tests.WelsaLorHosting
{
    /// <summary>
    /// The WCF agent the desktop GUI talks to, hosted as the service hosts it: its net.tcp binding
    /// and its settings come from the program's configuration file, and a client on loopback gets
    /// the configuration and pings.
    /// </summary>
    public class AgentHostTests
    {
        // The service's App.config: the settings the agent reports and the binding it is opened with.
        private const string AgentConfig =
            "<configuration>" +
            "<appSettings><add key='storeId' value='2001' /><add key='terminalId' value='3001' /><add key='enableHostedWCF' value='true' /></appSettings>" +
            "<system.serviceModel><bindings><netTcpBinding><binding name='SusannaAgentBinding'><security mode='None' /></binding></netTcpBinding></bindings></system.serviceModel>" +
            "</configuration>";

        /// <summary>
        /// Hosts the agent in an application domain whose configuration file is the service's.
        /// </summary>
        public sealed class AgentDomain : MarshalByRefObject
        {
            private WelsaLorLogger _logger;
            private SusannaAgentServiceManager _manager;

            public void Start(string baseAddress)
            {
                _logger = new WelsaLorLogger("agenttest", MsrLogLevel.Warning, false);
                var cfg = new ConfigHelper(new NameValueCollectionConfigProvider(ConfigurationManager.AppSettings));
                _manager = new SusannaAgentServiceManager(_logger, cfg, null);
                _manager.Start(new[] { new Uri(baseAddress) });
            }

            public void Stop()
            {
                _manager?.ServiceHost?.Abort();
                _logger?.Dispose();
            }
        }

        private sealed class NoCallbacks : ISusannaCallBacks
        {
            public void UpdateDeviceState(DeviceState state) { }
            public void WriteLogEntry(LogLevel level, string log) { }
            public void UpdateSignature(object blob) { }
            public void DisplayDCC(string[] whatever) { }
            public void DisplayFileWriteProgress(int total, int written) { }
            public void UpdateDCCPrompt() { }
            public void DisplayOnDeviceSettings(string[] dccInfo) { }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// This program's own configuration (its assembly binding redirects) with the agent's
        /// sections added.
        /// </summary>
        private static string WriteAgentConfig()
        {
            string own = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            XDocument doc = File.Exists(own) ? XDocument.Load(own) : new XDocument(new XElement("configuration"));
            doc.Root.Add(XElement.Parse(AgentConfig).Elements());
            string path = Path.GetTempFileName();
            doc.Save(path);
            return path;
        }

        [Fact]
        public void AgentOpensOnNetTcpAndAnswersGetConfigAndPing()
        {
            string config = WriteAgentConfig();
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("agent", null, setup);
            var agent = (AgentDomain)domain.CreateInstanceAndUnwrap(typeof(AgentDomain).Assembly.FullName, typeof(AgentDomain).FullName);
            string baseAddress = "net.tcp://127.0.0.1:" + FreePort() + "/SusannaAgent/";
            // Mono's net.tcp channel opens inside a TransactionScope it never disposes, which leaves an
            // ambient transaction on this thread; it is put back in the finally below.
            var ambient = Transaction.Current;
            var factory = new DuplexChannelFactory<ISusannaAgent>(new InstanceContext(new NoCallbacks()),
                new NetTcpBinding(SecurityMode.None), new EndpointAddress(baseAddress + "SusannaAgent"));
            try
            {
                agent.Start(baseAddress);
                ISusannaAgent client = factory.CreateChannel();

                client.Ping();
                KeyValuePair<string, string>[] settings = client.GetConfig();

                Assert.Equal("2001", settings.Single(kv => kv.Key == "storeId").Value);
                Assert.Equal("3001", settings.Single(kv => kv.Key == "terminalId").Value);
                Assert.Equal(CommunicationState.Opened, ((ICommunicationObject)client).State);
                ((ICommunicationObject)client).Abort();
            }
            finally
            {
                // Mono's net.tcp Close can wait a long time; the test only needs the sockets gone.
                factory.Abort();
                agent.Stop();
                // The domain is left to the end of the run: Mono may crash later on a listener
                // thread of a WCF host whose domain was unloaded.
                Transaction.Current = ambient;
                File.Delete(config);
            }
        }
    }
}
