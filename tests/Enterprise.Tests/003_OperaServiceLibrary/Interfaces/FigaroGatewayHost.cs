using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using FreewayGateway;
using OperaServiceLibrary;
using OperaServiceLibrary.Offline;
using WelsaLor.TOR;
using WelsaLor.Utilities;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// What OperaService's constructor sets up for the listeners, for tests that run requests through
    /// RequestProcessor: the databases (in a temporary folder), the RequestProcessor logger and the
    /// timeout-reversal queue, once per process; plus a gateway stand-in on loopback per test, with
    /// the settings that point at it, and the service's own Post as the listeners' HttpPost.
    /// </summary>
    internal sealed class FigaroGatewayHost : IDisposable
    {
        private static readonly object InitLock = new object();
        private static bool _initialized;
        private static readonly Logger Log = new Logger(false);

        public GatewayServer Gateway { get; }

        public FigaroGatewayHost()
        {
            lock (InitLock)
            {
                if (!_initialized)
                {
                    string root = Path.Combine(Path.GetTempPath(), "figaro-tests-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(root);
                    SetSetting("SqliteDatabaseRootPath", root);
                    InitializeService();
                    _initialized = true;
                }
            }
            Gateway = new GatewayServer(FreePort());
            Gateway.Start();
            SetSetting("freewayUrl", Gateway.BaseUrl + "Freeway/");
        }

        public void Dispose() => Gateway.Dispose();

        /// <summary>
        /// Apart from the constructor, so the database settings are read only after they are set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitializeService()
        {
            SfcHandler.Initialize(new ServiceStopLock(), Log);
            global::OperaServiceLibrary.Data.Database.Initialize(Log);
            RequestProcessor.logger = Log;
            if (TORQueue.Instance == null)
                TORQueue.CreateInstance((MsrLib.Logging.IMsrLogger)Log);
        }

        /// <summary>OperaService.Post, as Start hands it to every listener.</summary>
        public static HttpPost ServicePost()
        {
            var service = (OperaService)FormatterServices.GetUninitializedObject(typeof(OperaService));
            typeof(OperaService).GetField("_stopLock", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, new ServiceStopLock());
            return new HttpPost(service.Post);
        }

        /// <summary>
        /// Sets an appSettings value for this process. Mono's own configuration system builds
        /// ConfigurationManager.AppSettings afresh from the loaded exe configuration on every read,
        /// so the value goes into that; once System.Web has taken the configuration system over (the
        /// first SOAP call does), it keeps the collection it read, so the value goes into that.
        /// </summary>
        public static void SetSetting(string name, string value)
        {
            object configSystem = typeof(ConfigurationManager)
                .GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            PropertyInfo exeConfiguration = configSystem.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance);
            if (exeConfiguration != null)
            {
                var settings = ((Configuration)exeConfiguration.GetValue(configSystem)).AppSettings.Settings;
                settings.Remove(name);
                settings.Add(name, value);
            }
            else
            {
                NameValueCollection settings = ConfigurationManager.AppSettings;
                typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
                settings[name] = value;
            }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
