/*
 * Runs the payment service host. The constructor sets up logging, databases, bin-range checks, the
 * offline tracker and the store-and-forward controller. It first logs the application
 * configuration with connection strings and two passwords removed. Start builds the TCP listeners,
 * the optional HTTP and stream proxies, the optional SSL server and the VSCA listener. The
 * listeners built there are given Post as their callback. Post holds the shared stop lock for each
 * request and dispatches on the listener title to an XML, NVP, PosiTouch or ISL handler. Stop
 * closes the listeners, the SSL server and the HTTP proxy and disposes the offline tracker.
 */
using System;
using System.Net;
using System.Configuration;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text.RegularExpressions;
using WelsaLor;
using WelsaLor.Utilities;
using System.ServiceModel;
using Atlas.Utilities;
using PellaRen.StoreAndForwardComponent;
using OperaServiceLibrary.Offline;
using System.Data.SQLite;
using System.Security.Authentication;
using MsrLib.Logging;

namespace OperaServiceLibrary {
	using System.Web;
	using Atlas.Http;
	using OperaServiceLibrary.Http;
	using OperaServiceLibrary.HttpStreamProxy;
	using OperaServiceLibrary.PosiTouch;
	using OperaServiceLibrary.VSCA;
	using static OperaServiceLibrary.Data.Database;

	/// <summary>
	/// Single instance mode means one OperaService object serves every call, so its fields are
	/// shared by concurrent requests.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class OperaService : IHttpRequestHandler {
		/// <summary>
		/// Taken around each request in Post. Once the lock reports shutdown, new requests get null
		/// instead of being processed.
		/// </summary>
		private readonly ServiceStopLock _stopLock;

		private Atlas.Http.FCCSslServer server;
		private Atlas.Http.FCCServer reverseProxyServer;
		private OperaServiceLibrary.VSCA.VscaTcpListener vscaServer;

		public OperaServiceLibrary.Offline.DatabasePurgeDaemon DatabasePurgeDaemon { get; }
		internal Logger logger { get; set; }

		private List<TcpListenerService> services = null;

		/// <summary>
		/// The Store And Forward component
		/// </summary>
		StoreAndForwardController<OfflineData, OfflineData> OfflineHandler;
		WelsaLor.Utilities.SAFForceOfflineTracker offlineTracker;
		/// <summary>
		/// Read once from configuration when the type loads (default 3). The constructor clamps it
		/// and reduces it by one before use.
		/// </summary>
		static int ForceOfflineCount = ConfigurationManagerEx.GetIntSetting("forceOfflineCount", 3);

		// Service Headers
		System.Collections.Generic.Dictionary<string, string> headerFields = new System.Collections.Generic.Dictionary<string, string>() {
		   {"Server", "Pellaren-Figaro/1.0"},
		   {"Content-Type", "text/html;charset=UTF-8"},
		   {"Content-Length", ""},
		   {"Date", ""},
		   {"Connection", "close"}
		};


		/// <summary>
		/// Order matters here. Logger goes to LogSinks before LogSinks.Start, which hands it to the
		/// bin-range manager. SfcHandler and the database are initialised before the
		/// store-and-forward controller, which takes SfcHandler.Instance and OfflineDatabase.
		/// </summary>
		public OperaService(Logger logger, DeviceServiceAssetManagementClient amaClient, ServiceStopLock stopLock, string[] args) {
			_stopLock = stopLock;

			this.logger = logger;

			/*Can not use ConfigurationManagerEx here due to too early to initialize the confgiruation*/
			var appConfigFilePath = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
			// use xml reader instead of ConfigurationManager to avoid this issue: https://support.microsoft.com/en-us/help/319384/access-denied-when-you-use-an-administrative-share-to-access-the-120-configuration-file-in-t
			var config = XmlDocumentEx.FileToString(appConfigFilePath);

			//not logging the connection strings
			config = XmlDocumentEx.RemoveNode(config, "/configuration/connectionStrings");
			//not logging the basic authentication passwords
			config = XmlDocumentEx.RemoveNode(config, "/configuration/appSettings/add[@key='legacyHttpsListener.pass']");
			// The xmlPort listener's settings have no such entry, since only the HTTPS listener
			// and the stream proxy read a .pass key.
			config = XmlDocumentEx.RemoveNode(config, "/configuration/appSettings/add[@key='httpStreamProxy.pass']");

			var logLevel = ConfigurationManagerEx.GetStringSetting("MainLogLevel", MsrLogLevel.Info.ToString());
			try {
				// Enum.Parse ignores case here. An unknown name gives ArgumentException, and a
				// numeric string too large for the enum gives OverflowException; both fall back to
				// Info and log the error.
				logger.LogThreshold = (MsrLogLevel)Enum.Parse(typeof(MsrLogLevel), logLevel, true);
			} catch (ArgumentException ex) {
				logger.LogThreshold = MsrLogLevel.Info;
				logger.LogMessage(MsrLogLevel.Error, ex.Message);
			} catch (OverflowException ex) {
				logger.LogThreshold = MsrLogLevel.Info;
				logger.LogMessage(MsrLogLevel.Error, ex.Message);
			}

			logger.LogMessage("Info", new string[] { "config", appConfigFilePath }, config);

			Offline.SfcHandler.Initialize(stopLock, logger);
			OperaServiceLibrary.Data.Database.Initialize(logger);

			LogSinks.Logger = logger;
			// The database sink is attached only when logToDatabase is true. Its rows are written
			// by LogSinks.DatabaseLogSink.
			if (ConfigurationManagerEx.GetBooleanSetting("logToDatabase", false)) {
				logger.LogDatabase = LogDatabase;
				logger.AddSink(LogSinkType.Database, null);
			}
			LogSinks.Start();

			// Falls back to the calling assembly when there is no managed entry assembly.
			var version = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version.ToString();
			logger.LogMessage(MsrLogLevel.Info, "FCC Server Service v{0} starting.  Arguments: \"{1}\"", version, string.Join(" ", args));

			// Static fields, so every RequestProcessor created per request shares this logger and
			// client.
			RequestProcessor.logger = logger;
			RequestProcessor.amaClient = amaClient;
			DatabasePurgeDaemon = new OperaServiceLibrary.Offline.DatabasePurgeDaemon(logger, stopLock);

			offlineTracker = new SAFForceOfflineTracker(logger, new List<PellaRen.Components.OfflineTracker.IForceOffline>() {
				WelsaLor.TOR.TORQueue.Instance
			});
			FCCOfflineTrackerTool.SetOfflineTracker(offlineTracker);

			// Out-of-range values are clamped, then decremented. 0 becomes 3 and is passed as 2,
			// 15 becomes 10 and is passed as 9, and the default 3 is passed as 2.
			if (ForceOfflineCount < 1) {
				ForceOfflineCount = 3;
			} else if (ForceOfflineCount > 10) {
				ForceOfflineCount = 10;
			}

			// Need to subtract 1 when passing into FCC.
			ForceOfflineCount = ForceOfflineCount - 1;
			OfflineHandler = new StoreAndForwardController<OfflineData, OfflineData>(SfcConfiguration.Instance, OfflineLimitTrackerConfiguration.Instance, SfcHandler.Instance, OfflineDatabase, offlineTracker, ForceOfflineCount, logger);
			// Links the tracker's counter to the controller's count of consecutive offline events.
			offlineTracker.SetCounter(OfflineHandler.ConsecutiveOfflineEvents);
		}

		/// <summary>
		/// An empty or missing listenAddress means all interfaces. A malformed one makes
		/// IPAddress.Parse throw, which escapes Start.
		/// </summary>
		private IPAddress GetListenAddress() {
			string addr = ConfigurationManagerEx.GetStringSetting("listenAddress", "");
			IPAddress listenAddress;
			if (string.IsNullOrEmpty(addr)) {
				listenAddress = IPAddress.Any;
			} else {
				listenAddress = IPAddress.Parse(addr);
			}
			return listenAddress;
		}

		private int GetListenPort(string settingName) {
			return ConfigurationManagerEx.GetIntSetting(settingName, 0);
		}

		/// <summary>
		/// One connection manager is shared by RequestProcessor and both client-connection
		/// listeners. Exceptions from listener construction or Start, such as a bad authMode,
		/// propagate to the caller. Failures of the SSL server and the VSCA listener are only
		/// logged, so the service keeps running without them.
		/// </summary>
		public void Start() {
			var connMgr = new WelsaLor.SynolixConn.SynolixConnectionManager(logger);
			RequestProcessor.connMgr = connMgr;

			var listenAddress = GetListenAddress();
			var hostConfig = ConfigUtilities.GetConfigurationFromAppConfig(logger);
			services = new List<TcpListenerService>() {
				new LegacyHttpListener() {
					logger = logger,
					ListenAddress = listenAddress,
					port = ConfigurationManagerEx.GetIntSetting("xmlPort", 0),
					Post = new HttpPost(Post),
					RequestHandler = this,
					headerFields = headerFields,
					entryTitle = "XmlTransaction"
				},
				new LegacyHttpsListener() {
					logger = logger,
					ListenAddress = listenAddress,
					HttpAuthentication = GetHttpAuthenticator("legacyHttpsListener"),
					port =ConfigurationManagerEx.GetIntSetting("sslXmlPort", 0),
					Post = new HttpPost(Post),
					RequestHandler = this,
					headerFields = headerFields,
					entryTitle = "SslXmlTransaction",
					sslCertificateThumbprint = ConfigurationManagerEx.GetStringSetting("sslCertificateThumbprint", ""),
					sslProtocols = hostConfig.SecurityProtocol
				},
				new NvpTcpListener() {
					logger = logger,
					ListenAddress = listenAddress,
					port = ConfigurationManagerEx.GetIntSetting("nvpPort", 0),
					Post = new HttpPost(Post),
					RequestHandler = this,
					entryTitle = "NvpTransaction"
				},
				new MicrosSimListener() {
					logger = logger,
					ListenAddress = listenAddress,
					port = ConfigurationManagerEx.GetIntSetting("islPort",0),
					Post = new HttpPost(Post),
					RequestHandler = this,
					entryTitle = "IslTransaction"
				},
				new SusannaConnectionListenerEx(connMgr) {
					logger = logger,
					ListenAddress = listenAddress,
					port = ConfigurationManagerEx.GetIntSetting("TLSSusannaConnection.clientPort",0),
					Post = new HttpPost(Post),
					RequestHandler = this,
					entryTitle = "TLSClientConnection"
				},
				new SusannaConnectionListener(connMgr) {
					logger = logger,
					ListenAddress = listenAddress,
					port = ConfigurationManagerEx.GetIntSetting("clientPort",0),
					Post = new HttpPost(Post),
					RequestHandler = this,
					entryTitle = "ClientConnection"
				},
				new TCPPositouchListener() {
					logger = logger,
					ListenAddress = listenAddress,
					port = ConfigurationManagerEx.GetIntSetting("positouchPort",0),
					Post = new HttpPost(Post),
					RequestHandler = this,
					entryTitle = "PosiTouch"
				}
			};

			foreach (var listener in services) {
				// Listeners start in list order, before the proxies, the SSL server and VSCA.
				listener?.Start();
			}

			StartHttpProxy(listenAddress);
			StartHttpStreamProxy(listenAddress, hostConfig.SecurityProtocol);

			// Attempt to start SSL using the Atlas.Http library
			var logCtx = new HttpRequestContext("FCCServer", "FCCServer");
			logCtx.Logger = logger;
			// The SSL server is started only when SSLPort is non-zero.
			if (ConfigurationManagerEx.GetIntSetting("SSLPort", 0) != 0) {
				try {
					// ServicePointManager.SecurityProtocol is process-wide, so this also restricts
					// outgoing connections made through it to TLS 1.2.
					System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
					var appContainer = new ApplicationContainer(logger);
					server = new FCCSslServer(hostConfig, logger, appContainer, "HTTPS server");
					server.Start();
				} catch (Exception ex) {
					logCtx.entry = new LogEntry("Failure", "LogEntry");
					logCtx.entry.LogMessageAndEmit(logger, ex);
				}
			}

			try {
				var primaryPort = ConfigurationManagerEx.GetIntSetting("VSCA.PrimaryPort", 0);
				var secondaryPort = ConfigurationManagerEx.GetIntSetting("VSCA.SecondaryPort", 0);
				vscaServer = new OperaServiceLibrary.VSCA.VscaTcpListener(listenAddress, primaryPort, secondaryPort, logger);
				vscaServer.Start();
			} catch (Exception ex) {
				logCtx.entry = new LogEntry("Failure", "LogEntry");
				logCtx.entry.LogMessageAndEmit(logger, ex);
			}
		}

		/// <summary>
		/// Runs only when httpStreamProxy is true. The TCP side listens on httpStreamProxy.tcpPort
		/// (default 12431), and an HTTPS front end on httpStreamProxy.httpPort (default 12212)
		/// wraps it. Any exception, including one from GetHttpAuthenticator, is logged at Error and
		/// swallowed.
		/// </summary>
		private void StartHttpStreamProxy(IPAddress listenAddress, SslProtocols sslProtocols) {
			try {
				HttpStreamProxyConnections httpStreamProxyServer = null;
				if (ConfigurationManagerEx.GetBooleanSetting("httpStreamProxy", false)) {
					var hostCfg = new HostConfig() {
						FCCListenPort = ConfigurationManagerEx.GetIntSetting("httpStreamProxy.tcpPort", 12431),
						JsonListenAddress = listenAddress,
						LogAllRequests = ConfigurationManagerEx.GetBooleanSetting("httpServer.logAllRequests", false)
					};
					httpStreamProxyServer = new HttpStreamProxyConnections(logger) {
						logger = logger,
						ListenAddress = listenAddress,
						port = ConfigurationManagerEx.GetIntSetting("httpStreamProxy.tcpPort", 12431),
						Post = new HttpPost(Post),
						RequestHandler = new HttpStreamProxy.HttpStreamProxyHandler(),
						entryTitle = "httpStreamProxy"
					};
					httpStreamProxyServer.Start();
				}
				if (httpStreamProxyServer != null) {
					var httpsThumbprint = ConfigurationManagerEx.GetStringSetting("httpStreamProxy.httpsThumbprint", null);
					var httpPort = ConfigurationManagerEx.GetIntSetting("httpStreamProxy.httpPort", 12212);

					var httpsStreamProxyServer = new HttpsStreamProxyServer(httpStreamProxyServer, httpsThumbprint, httpPort, listenAddress, sslProtocols, logger, true) {
						HttpAuthentication = GetHttpAuthenticator("httpStreamProxy")
					};
					httpsStreamProxyServer.Start();
				}
			} catch (Exception ex) {
				logger.LogMessage(MsrLogLevel.Error, ex.ToString());
			}
		}

		/// <summary>
		/// A missing authMode means no authentication and returns null. "basic", in any case, needs
		/// both user and pass, or InvalidOperationException is thrown. Any other mode throws
		/// NotImplementedException carrying the mode text.
		/// </summary>
		private IHttpAuthentication GetHttpAuthenticator(string baseNameConfig) {
			var authMode = ConfigurationManagerEx.GetStringSetting(baseNameConfig + ".authMode", null);
			if (authMode == null) {
				return null;
			}
			if (authMode.Equals("basic", StringComparison.OrdinalIgnoreCase)) {
				var user = ConfigurationManagerEx.GetStringSetting(baseNameConfig + ".user", "");
				var pass = ConfigurationManagerEx.GetStringSetting(baseNameConfig + ".pass", "");
				if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) {
					throw new InvalidOperationException("Missing user credentials");
				}
				return new BasicAuthentication(user, pass);
			}
			throw new NotImplementedException(authMode);
		}

		private const string HttpProxy_Port_Key = "httpProxyPort";

		private void StartHttpProxy(IPAddress defaultListenAddress) {
			int port = GetListenPort(HttpProxy_Port_Key);

			// httpProxyPort defaults to 0, so the proxy stays off unless a positive port is
			// configured.
			if (port <= 0) {
				logger.LogMessage(MsrLogLevel.Info, "HTTP proxy is not enabled");
				return;
			}

			var proxyListenAddress = defaultListenAddress;

			var hostCfg = new HostConfig() {
				FCCListenPort = port,
				JsonListenAddress = proxyListenAddress,
				LogAllRequests = ConfigurationManagerEx.GetBooleanSetting("httpServer.logAllRequests", false)
			};


			HashSet<string> proxyDestinations = GetProxyDestinations();
			logger.LogMessage(MsrLogLevel.Info, "Additional proxy destinations: {0}", string.Join("; ", proxyDestinations.OrderBy(a => a).ToArray()));

			var proxyServer = new HttpProxyServer(new FigaroHttpLogger(logger, "HttpProxy"));
			// The proxy only forwards to hosts in this set.
			proxyServer.AllowedDestinations = proxyDestinations;
			reverseProxyServer = new FCCServer(hostCfg, logger, proxyServer, "HTTP Proxy");
			reverseProxyServer.Start();
		}

		/// <summary>
		/// Adds the host in three spellings: plain, DNS-safe and IDN. The set merges duplicates. A
		/// port suffix is added only for a non-default port: an https URI on 443 adds just the
		/// host, and one on 8443 adds "host:8443".
		/// </summary>
		private static void AddUri(HashSet<string> hs, Uri uri) {
			if (uri == null) {
				return;
			}
			var portPart = uri.IsDefaultPort ? "" : ":" + uri.Port;
			hs.Add(uri.Host + portPart);
			hs.Add(uri.DnsSafeHost + portPart);
			hs.Add(uri.IdnHost + portPart);
		}

		private HashSet<string> GetProxyDestinations() {
			// Case-insensitive, so destinations differing only in case count once.
			var ret = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			var textDestinations = ConfigurationManager.AppSettings["proxyServerDestinations"];
			if (!string.IsNullOrEmpty(textDestinations)) {
				// proxyServerDestinations is split on any run of whitespace and added verbatim,
				// with no URI parsing.
				foreach (var destination in new Regex(@"\s+").Split(textDestinations)) {
					ret.Add(destination);
				}
			}

			foreach (var uri in DeviceServiceAssetManagementClient.GetUrls()) {
				AddUri(ret, uri);
			}

			foreach (var cfgSetting in new[] { "freewayServer", "freewayService", "binRangeURL", "binMapURL", "decryptionServiceUrl" }) {
				var urlSetting = ConfigurationManager.AppSettings[cfgSetting];
				Uri uri;
				// Settings that are missing or not absolute URIs are skipped silently.
				if (urlSetting != null && Uri.TryCreate(urlSetting, UriKind.Absolute, out uri)) {
					AddUri(ret, uri);
				}
			}

			return ret;
		}

		public void Stop() {
			foreach (var listner in services) {
				listner.Close();
			}
			// Clearing the list means a second Stop without a Start throws when it iterates
			// services.
			services = null;

            server?.Stop();
			reverseProxyServer?.Stop();

			offlineTracker.Dispose();
		}

		public void CloseDatabaseConnections() {
			OperaServiceLibrary.Data.Database.Dispose();
		}

		public string Get(string message) {
			return Post(message);
		}
		/// <summary>
		/// Routes a bare string as an XmlTransaction with no client, and casts the handler's result
		/// to string.
		/// </summary>
		public string Post(string message) {
			return (string)Post(new HttpRequestContext(null, "XmlTransaction"), message);
		}

		public object Post(HttpRequestContext context, object message) {
			// The lock is held for the whole of processing, not just the shutdown check.
			using (var ctx = _stopLock.Lock()) {
				if (ctx.IsShutdown) {
					return null;
				}

				return ProcessMessage(context, message);
			}
		}

		/// <summary>
		/// Dispatches by listener title. Titles without a case here, such as ClientConnection, throw
		/// ArgumentException.
		/// </summary>
		private object ProcessMessage(HttpRequestContext context, object message) {
			switch (context.Title) {
				case "XmlTransaction":
				case "SslXmlTransaction":
					// Each request builds a new handler object for its own context.
					var xml = new XmlMessage(context);
					return xml.DoIt(message);
				case "NvpTransaction":
					var nvp = new NvpMessage(context);
					return nvp.DoIt(message);
				case "PosiTouch":
					var posi = new PosiTouchFCCMessage(context);
					return posi.DoIt(message);
				case "IslTransaction":
					return new IslMessage(context).DoIt(message);
				default:
					throw new ArgumentException();
			}
		}

		public void RequestStarting(HttpRequestContext ctx) {
			// The helper is kept in ContextData so RequestEnding can find it. RequestEnding must
			// run on the same context after RequestStarting.
			var ph = new FigaroRequestPerfCounterHelper();
			ctx.ContextData = ph;
			ph.RequestStarted();
		}

		public void RequestEnding(HttpRequestContext ctx) {
			var ph = (FigaroRequestPerfCounterHelper)ctx.ContextData;
			ph.RequestFinished();
		}

		/// <summary>
		/// Adapts HTTP proxy logging to Logger. CreateLogEntry opens a request entry with method,
		/// URL and body length in invariant digits. EndMessage adds the optional next hop, size and
		/// status plus the end time, then closes the entry. EndMessage expects an entry made by
		/// CreateLogEntry, since it casts to FigaroHttpLogEntry.
		/// </summary>
		private class FigaroHttpLogger : HttpLogger {
			private Logger _logger;
			private string _logEntryType;

			public FigaroHttpLogger(Logger logger, string logEntryType) {
				this._logger = logger;
				this._logEntryType = logEntryType;
			}

			public override HttpLogEntry CreateLogEntry(SimpleHttpContext ctx) {
				var le = new LogEntry("request", _logEntryType);
				var req = ctx.Request;
				le.AddAttribute("method", req.HttpMethod);
				le.AddAttribute("url", req.RawUrl);
				if (req.Body != null) {
					le.AddAttribute("requestSize", req.Body.Length.ToString("D", System.Globalization.CultureInfo.InvariantCulture));
				}
				return new FigaroHttpLogEntry(_logger, le);
			}

			public override void EndMessage(HttpLogEntry _entry) {
				var entry = (FigaroHttpLogEntry)_entry;
				var le = entry._le;
				if (entry.NextHopProxy != null) {
					le.AddAttribute("nextHop", entry.NextHopProxy.ToString());
				}
				if (entry.ResponseSize != null) {
					le.AddAttribute("responseSize", entry.ResponseSize);
				}
				if (entry.StatusCode != null) {
					le.AddAttribute("status", entry.StatusCode);
				}
				le.AddAttribute("endTime", entry.RequestCompleteLocal);

				_logger.EndMessage(le);
			}

			/// <summary>
			/// Exceptions are recorded in the per-request log entry. Plain messages go straight to
			/// the shared logger.
			/// </summary>
			public class FigaroHttpLogEntry : HttpLogEntry {
				private Logger _logger;
				public LogEntry _le;

				public FigaroHttpLogEntry(Logger logger, LogEntry le) {
					this._logger = logger;
					this._le = le;
				}

				public override void LogException(Exception ex) {
					_le.LogMessage(ex);
				}

				public override void LogMessage(MsrLogLevel logLevel, string message) {
					_logger.LogMessage(logLevel, message);
				}

				public override void LogMessage(MsrLogLevel logLevel, string format, params object[] args) {
					_logger.LogMessage(logLevel, format, args);
				}
			}

			public override void LogMessage(MsrLogLevel logLevel, string message) {
				_logger.LogMessage(logLevel, message);
			}

			public override void LogMessage(MsrLogLevel logLevel, string format, params object[] args) {
				_logger.LogMessage(logLevel, format, args);
			}
		}
	}
}
