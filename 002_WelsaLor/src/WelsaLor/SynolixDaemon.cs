/*
 * Hosts the device daemon. The constructor reads settings, sets log thresholds, creates the shared
 * request dispatcher and the PAL, installs device-library callbacks, registers configured lanes,
 * optionally starts an HTTP(S) listener, and opens connections to the front-end service. Stop
 * tears these down. In multi-lane mode a virtual workstation map turns (workstation ID, lane)
 * pairs into internal lanes, and each new pair gets its own front-end connection whose dispatcher
 * rewrites the request's lane. In single-lane mode the map is null and requests go to the shared
 * dispatcher unchanged. The connection list also serves as the lock for map registration and
 * connection changes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Atlas.Http;
using Atlas.Utilities;
using Microsoft.Win32;
using MsrLib;
using MsrLib.Bluetooth;
using MsrLib.Logging;
using WelsaLor.Diagnostics;
using WelsaLor.Logging;
using WelsaLor.Meta;
using WelsaLor.SynolixPal;
using WelsaLor.Util;

namespace WelsaLor
{
    public class SusannaDaemon
    {
        /// <summary>
        /// Selects how GetThisWorkstationId derives the ID; the value comes from the
        /// workstationIdMethod setting.
        /// </summary>
        public enum WorkstationMethod
        {
            MachineName,        // Use the Windows "computer name"
            IpAddress,          // Use the main network adapter's DNS-compliant IP address (not the same as the Windows Network Connection name)
            ConfigFile,         // Use the "workstationId" setting from the configuration file
            Registry            // Use one or more registry keys to determine the workstation ID
        }

        private const int DefaultPort = 9082;

        /// <summary>
        /// Created only in multi-lane mode. While it is null, the lookup methods below fall back to
        /// the plain lane ID or the shared dispatcher.
        /// </summary>
        private VirtualWorkstationMap _virtualWorkstationMap;
        private SusannaPalManager _palManager;
        private WelsaLorLogger _mainLogger;
        private MsrLogLevel _mainLogLevel;
        private MsrLogLevel _laneLogLevel;
        private MsrLogLevel _mirrorLogLevel;
        private FCCServer _httpServer;
        private SynolixWebServer _webServer;
        private SynolixDispatcher _dispatcher;
        private ConfigHelper _cfg;

        static readonly string WORKSTATION_ID_METHOD = "workstationIdMethod";
        /// <summary>
        /// The same setting is read as a list of registry paths under the Registry method and as
        /// the workstation ID itself under ConfigFile.
        /// </summary>
        static readonly string WORKSTATION_ID_METHOD_DATA = "workstationIdMethodData";

        private LaneConfigManager _lcm;
        private bool _multiLane = false;

        /// <summary>
        /// Translates a caller's workstation and lane into an internal lane. Without a map, laneId
        /// 5 returns 5 and a null laneId returns 0. With a map, a null wsid and laneId 2 look up
        /// this machine's ID with lane 2, and a pair the map does not know falls back to 2.
        /// </summary>
        public int GetvirtualLaneID(string wsid, int? laneId)
        {
            int internalLaneId = laneId ?? 0;
            if (_virtualWorkstationMap == null)
            {
                return internalLaneId;
            }

            // Neither value was given, so lane 0 is returned without consulting the map.
            if ((wsid == null) && (laneId == null))
            {
                return internalLaneId;
            }

            wsid = wsid ?? GetThisWorkstationId(_cfg);
            return _virtualWorkstationMap.TryGetInternalLaneId(wsid, internalLaneId, out int result) ? result : internalLaneId;
        }
        
        /// <summary>
        /// Returns the dispatcher for a caller's workstation and lane. Unlike GetvirtualLaneID, a
        /// pair the map does not know gives null in multi-lane mode rather than a fallback. A known
        /// pair gets a new wrapper that stamps the internal lane on each request.
        /// </summary>
        public IRequestDispatcher GetDispatcher(string wsid, int? laneId)
        {
            if (_virtualWorkstationMap == null)
            {
                return _dispatcher;
            }

            if ((wsid == null) && (laneId == null))
            {
                return _dispatcher;
            }

            wsid = wsid ?? GetThisWorkstationId(_cfg);
            // A given workstation with a null lane is looked up as lane 0.
            return _virtualWorkstationMap.TryGetInternalLaneId(wsid, laneId.GetValueOrDefault(), out int internalLaneId) 
                ? new VirtualWorkstationDispatcher(_dispatcher, internalLaneId) : null;
        }

        /// <summary>
        /// Wraps the shared dispatcher for one virtual workstation and replaces each request's lane
        /// with the internal lane it was created for.
        /// </summary>
        private class VirtualWorkstationDispatcher : IRequestDispatcher
        {
            private readonly SynolixDispatcher _dispatcher;
            private readonly int _internalLaneId;

            public VirtualWorkstationDispatcher(SynolixDispatcher dispatcher, int internalLaneId)
            {
                _dispatcher = dispatcher;
                _internalLaneId = internalLaneId;
            }

            public MessageBase Dispatch(RequestBase request)
            {
                // Changes the caller's request object in place, so the lane number the caller sent
                // is gone once this returns.
                request.LaneId = _internalLaneId;
                return _dispatcher.Dispatch(request);
            }
        }
        
        /// <summary>
        /// In single-lane mode the configured lane ID comes back unchanged. Otherwise the lane is
        /// registered under its configured workstation, or under this machine's ID when none is
        /// set.
        /// </summary>
        private int RegisterVirtualWorkstation(LaneConfig laneConfig)
        {
            if (_virtualWorkstationMap == null)
            {
                return laneConfig.LaneId;
            }

            string wsid = laneConfig.WorkstationId ?? GetThisWorkstationId(_cfg);
            return RegisterVirtualWorkstation(wsid, laneConfig.LaneId);
        }

        /// <summary>
        /// Registers the pair and, the first time it is seen, opens a front-end connection bound to
        /// its internal lane. The lock makes registration and connection setup one step.
        /// SetupFigaroConnection takes the same lock again, which works because C# locks are
        /// re-entrant on the thread that holds them. Callers reach this only in multi-lane mode,
        /// where the map exists.
        /// </summary>
        private int RegisterVirtualWorkstation(string virtualWorkstationId, int virtualLaneId)
        {
            lock (_figaroConnections)
            {
                bool isNew;
                int internalLaneId = _virtualWorkstationMap.RegisterVirtualWorkstation(virtualWorkstationId, virtualLaneId, out isNew);
                if (isNew)
                {
                    _mainLogger.LogMessage(MsrLogLevel.Info, "New virtual workstation: {0}.{1} -> lane {2}", virtualWorkstationId, virtualLaneId, internalLaneId);
                    SetupFigaroConnection(_cfg, virtualWorkstationId, virtualLaneId, new VirtualWorkstationDispatcher(_dispatcher, internalLaneId));
                }
                return internalLaneId;
            }
        }

        /// <summary>
        /// Resolves this machine's workstation ID and caches it in a static field. The first
        /// non-empty result is reused by later calls until the multi-lane watcher handler replaces
        /// it. The default method is ConfigFile, or IpAddress when useIpAsWorkstationId is true,
        /// and an explicit workstationIdMethod setting overrides both.
        /// </summary>
        public static string GetThisWorkstationId(ConfigHelper cfg)
        {
            if (!string.IsNullOrEmpty(_workstationId))
            {
                return _workstationId;
            }
            WorkstationMethod defMethod = WorkstationMethod.ConfigFile;
            if (cfg.GetBoolSetting("useIpAsWorkstationId", false))
                defMethod = WorkstationMethod.IpAddress;

            WorkstationMethod method = cfg.GetEnumSetting(WORKSTATION_ID_METHOD, defMethod);
            switch (method)
            {
                case WorkstationMethod.MachineName:
                    return _workstationId = Environment.MachineName;
                case WorkstationMethod.IpAddress:
                    return _workstationId = GetWorkstationIdFromIpAddress();
                case WorkstationMethod.Registry:
                    // Several possible paths are checked when setting up the machine, but the
                    // installer would have set only one of them.
                    return _workstationId = GetWorkstationIdFromRegistry(cfg);
                // ConfigFile and any other value end up here.
                default:
                    return _workstationId = GetWorkstationIdFromConfig(cfg);
            }
        }

        /// <summary>
        /// The setting lists one full registry path per line, ending in the value name. For
        /// example, HKEY_LOCAL_MACHINE\SOFTWARE\App\WSID splits at the last backslash into the key
        /// HKEY_LOCAL_MACHINE\SOFTWARE\App and the name WSID.
        /// </summary>
        private static string GetWorkstationIdFromRegistry(ConfigHelper cfg)
        {
            string registrySetting = cfg.GetStringSetting(WORKSTATION_ID_METHOD_DATA);
            if (string.IsNullOrEmpty(registrySetting))
            {
                // With no setting, two built-in paths are tried in order: first the one under
                // WOW6432Node, then the one without it.
                registrySetting = 
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\MICROS\CAL\CONFIG\WSID
                    HKEY_LOCAL_MACHINE\SOFTWARE\MICROS\CAL\CONFIG\WSID";
            }

            // Trim removes the indentation of the built-in second line and any trailing carriage
            // return. Lines with no backslash become null and are dropped.
            string[][] keyAndNames =
                registrySetting.Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries)
                    .Select(str =>
                    {
                        int loc = str.LastIndexOf('\\');
                        return loc >= 0 ? new[] { str.Substring(0, loc).Trim(), str.Substring(loc + 1).Trim() } : null;
                    })
                    .Where(arr => arr != null)
                    .ToArray();

            // The first path with a non-empty value wins. If every path is empty or absent, the
            // machine name is used.
            foreach (string[] keyAndName in keyAndNames)
            {
                string regValue = EasyRegistry.GetValueAsString(keyAndName[0], keyAndName[1], "", RegistryView.Default, RegistryOptions.None, RegistryValueOptions.None);
                if (!string.IsNullOrEmpty(regValue))
                {
                    return regValue;
                }
            }
            return Environment.MachineName;
        }

        /// <summary>
        /// Checks workstationIdMethodData, then workstationID, then falls back to the machine name,
        /// treating empty strings as missing.
        /// </summary>
        private static string GetWorkstationIdFromConfig(ConfigHelper cfg)
        {
            string workstationIdMethodData = cfg.GetStringSetting(WORKSTATION_ID_METHOD_DATA);
            if (!string.IsNullOrEmpty(workstationIdMethodData))
            {
                return workstationIdMethodData;
            }
            string workstationId = cfg.GetStringSetting("workstationID");
            if (!string.IsNullOrEmpty(workstationId))
            {
                return workstationId;
            }
            // For way back compatibility...
            return Environment.MachineName;
        }

        /// <summary>
        /// Takes IPv4, DNS-eligible unicast addresses on interfaces that are up and puts
        /// DHCP-assigned ones first, since sorting a bool in descending order places true before
        /// false. It returns the first one as text. First throws if no address qualifies.
        /// </summary>
        private static string GetWorkstationIdFromIpAddress() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses
                    .Where(ua => ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Where(ua => ua.IsDnsEligible))
                .OrderByDescending(ua => ua.SuffixOrigin == SuffixOrigin.OriginDhcp)
                .Select(ua => ua.Address)
                .First().ToString();

        /// <summary>
        /// Static, so the cached ID is shared by every instance in the process.
        /// </summary>
        private static string _workstationId;
        /// <summary>
        /// Holds the open front-end connections. It is also the lock object for this list and for
        /// virtual workstation registrations.
        /// </summary>
        private readonly List<FigaroConnectionHelper> _figaroConnections = new List<FigaroConnectionHelper>();


        private void SetupFigaroConnectionForThisWorkstation(ConfigHelper cfg, int? laneId = null)
        {
            string workstationID = GetThisWorkstationId(cfg);
            // Uses this machine's cached ID with the shared, non-rewriting dispatcher.
            SetupFigaroConnection(cfg, workstationID, laneId, _dispatcher);
        }

        private void SetupFigaroConnection(ConfigHelper cfg, string workstationID, int? laneId, IRequestDispatcher dispatcher)
        {
            // With legacyMultilane, the lane is folded into the workstation ID instead of being
            // sent separately. For example, POS1 with lane 2 becomes POS1-2 and sends no laneId.
            if (laneId != null && cfg.GetBoolSetting("legacyMultilane", false))
            {
                workstationID = workstationID + "-" + laneId.Value;
                laneId = null;
            }

            var parameters = new Dictionary<string, string>();
            parameters["workstationId"] = workstationID;
            // A lane of 0 or null sends no laneId parameter; lane 3 is sent as "3", formatted with
            // the invariant culture.
            if (laneId != null && laneId > 0)
            {
                parameters["laneId"] = laneId.Value.ToString("0", CultureInfo.InvariantCulture);
            }
            // Receipt settings come from the application config file, not from the collection
            // passed to the constructor. Missing keys become empty strings.
            parameters["receiptCulture"] = ConfigurationManager.AppSettings["baseCulture"] ?? string.Empty;
            parameters["receiptFormat"] = ConfigurationManager.AppSettings["receiptFormatter"] ?? string.Empty;

            // In single-lane mode with the file watcher on, at most one connection is kept. A
            // repeat registration for a workstation that already has a connection returns early,
            // and the connections for any other workstation are closed before the new one is
            // added.
            if (TerminalConfigFileWatcher.Enabled(_cfg) && !_multiLane)
            {
                lock (_figaroConnections)
                {
                    foreach (var hlpr in _figaroConnections)
                    {
                        if (hlpr.HasConnection(workstationID))
                        {
                            return;
                        }
                    }

                    // Close Figaro connections other than the one requested here
                    CleanupExistingConnections();
                }
            }

            // The helper is built outside the lock, so only the list update is serialized.
            var fch = new FigaroConnectionHelper(cfg, _mainLogger, dispatcher, parameters);
            lock (_figaroConnections)
            {
                _figaroConnections.Add(fch);
            }
        }

        /// <summary>
        /// Closes and removes every connection, walking backward so removals do not shift the
        /// entries still to be visited. It takes no lock itself; each caller in this class holds
        /// the _figaroConnections lock around it.
        /// </summary>
        internal void CleanupExistingConnections()
        {
            for (int i = _figaroConnections.Count - 1; i >= 0; i--)
            {
                _figaroConnections[i].CloseDataChannels();
                _figaroConnections.Remove(_figaroConnections[i]);
            }
        }

        /// <summary>
        /// Adapts the constructor's settings collection to ConfigHelper; if the collection is null,
        /// every lookup returns null.
        /// </summary>
        private sealed class NameValueCollectionProvider : IConfigProvider
        {
            private readonly NameValueCollection nvc;

            public NameValueCollectionProvider(NameValueCollection nvc)
            {
                this.nvc = nvc;
            }

            public object GetSetting(string s)
            {
                if (nvc == null)
                {
                    return null;
                }
                return nvc[s];
            }
        }

        /// <summary>
        /// Does all startup work, since Start is empty. Log thresholds are set before the later
        /// steps log. Device-library settings, the lane factory and the lane-created handler are
        /// installed before MsrLibKernel.Initialize, and the lane configuration is processed after
        /// it.
        /// </summary>
        public SusannaDaemon(WelsaLorLogger mainLogger, NameValueCollection config)
        {
            _mainLogger = mainLogger;

            ConfigHelper cfg = new ConfigHelper(new NameValueCollectionProvider(config));
            _cfg = cfg;

            // logLevel is the shared default for the main and lane levels, while mirrorLogLevel
            // defaults to Debug on its own.
            var llv = cfg.GetEnumSetting("logLevel", MsrLogLevel.Debug);
            _mainLogLevel = cfg.GetEnumSetting("mainLogLevel", llv);
            _laneLogLevel = cfg.GetEnumSetting("laneLogLevel", llv);
            _mirrorLogLevel = cfg.GetEnumSetting("mirrorLogLevel", MsrLogLevel.Debug);

            // The default of zero leaves the HTTP listener below unstarted.
            int listenPort = cfg.GetIntSetting("listenPort", 0);
            // An empty listenAddress means all interfaces; any other value goes through
            // IPAddress.Parse.
            IPAddress listenAddress = cfg.GetTypedSetting("listenAddress", GetListenAddress, IPAddress.Any);

            // Tell the main logger about the threshold
            _mainLogger.LogThreshold = _mainLogLevel;

            // Tell the loggers about the mirror threshold
            WelsaLorLogger.MirrorThreshold = _mirrorLogLevel;


            _dispatcher = new SynolixDispatcher(cfg);

            BinMapDebug.Initialize(mainLogger);

            _mainLogger.LogMessage(MsrLogLevel.Info, "Initializing PAL");
            _palManager = new SusannaPalManager(cfg);
            // A failed PAL initialization is only logged, and startup continues.
            if (_palManager.Initialize(_mainLogger))
            {
                _mainLogger.LogMessage(MsrLogLevel.Info, "PAL initialized.");
            }
            else
            {
                _mainLogger.LogMessage(MsrLogLevel.Info, "Could not initialize PAL");
            }

            // Only multi-lane mode installs the lane selection callback and creates the virtual
            // workstation map, so only it routes by workstation.
            _multiLane = _cfg.GetBoolSetting("multiLaneMode", false);
            if (_multiLane)
            {
                MsrLibKernel.LaneSelectionCallback = GetLaneForDevice;
                mainLogger.LogMessage(MsrLogLevel.Info, "Multi-lane mode using LaneConfig.xml");
                _virtualWorkstationMap = new VirtualWorkstationMap();
            }
            else
            {
                mainLogger.LogMessage(MsrLogLevel.Debug, "Single-lane mode (first connected device will be used on lane 0)");
            }

            _mainLogger.LogMessage(MsrLogLevel.Info, "FCCDaemon: Initializing FreewayMsrLib v{0}", typeof(MsrLibKernel).Assembly.GetName().Version);
            MsrLibKernel.Logger = _mainLogger;

            // Each of the two default-device-type settings, when present, overrides one USB driver
            // setting in the device library.
            string defDevTypeCfg = cfg.GetStringSetting("teliumDefaultDeviceType");
            if (!string.IsNullOrEmpty(defDevTypeCfg))
            {
                MsrLibKernel.ChangeSetting("usb_079B_0028_driver", defDevTypeCfg);
            }

            defDevTypeCfg = cfg.GetStringSetting("tetraDefaultDeviceType");
            if (!string.IsNullOrEmpty(defDevTypeCfg))
            {
                MsrLibKernel.ChangeSetting("usb_0B00_0081_driver", defDevTypeCfg);
            }

            // Only a true value is passed to the library; false leaves the library's own setting
            // alone.
            bool serialOverTcp = _cfg.GetBoolSetting("serialOverTcp", false);
            if (serialOverTcp)
            {
                MsrLibKernel.ChangeSetting("serialOverTcp", serialOverTcp);
            }

            MsrLibKernel.LaneFactory = LaneFactory;
            MsrLibKernel.LaneCreated += MsrLibKernel_LaneCreated;

            MsrLibKernel.LocalStorageService = new SusannaLocalStorageService();

            // In multi-lane mode the watcher is set up here, before MsrLibKernel.Initialize, with
            // the re-mapping handler. Single-lane mode sets it up at the end with the plain
            // handler.
            if (_multiLane && TerminalConfigFileWatcher.Enabled(_cfg))
            {
                _mainLogger.LogMessage(MsrLogLevel.Info, "Initializing terminal file watcher for multi-lane mode");
                TerminalConfigFileWatcher.Initialize(_cfg, this, _mainLogger, _terminalConfigFileWatcher_RegistrationAddedForMultiLaneMode);
            }

            MsrLibKernel.Initialize();

            _mainLogger.LogMessage(MsrLogLevel.Info, "Setting up Bluetooth and Ethernet devices");
            _lcm = new LaneConfigManager(_cfg, mainLogger);
            // Each lane entry read here goes through InitializeLane, which registers network or
            // Bluetooth enumerators and, in multi-lane mode, virtual workstations.
            var laneConfigMap = _lcm.ReadLaneConfigMap(false);
            _lcm.ProcessLaneConfig(_multiLane, laneConfigMap, InitializeLane);

            if (_multiLane)
            {
                InitMultiWorkstationEmulationListener();
            }

            if (listenPort > 0)
            {
                StartDpoiListener(listenPort, listenAddress);
            }

            // In single-lane mode, either the watcher or one default connection for this machine
            // is set up. In multi-lane mode, connections are opened by virtual workstation
            // registration instead.
            if (!_multiLane)
            {
                // Filesystem watcher
                if (TerminalConfigFileWatcher.Enabled(_cfg))
                {
                    _mainLogger.LogMessage(MsrLogLevel.Info, "Initializing terminal file watcher");
                    TerminalConfigFileWatcher.Initialize(_cfg, this, _mainLogger, _terminalConfigFileWatcher_RegistrationAdded);
                }
                else
                {
                    _mainLogger.LogMessage(MsrLogLevel.Info, "Setting up default connection to front-end service");
                    SetupFigaroConnectionForThisWorkstation(_cfg);
                }
            }
        }

        private void _terminalConfigFileWatcher_RegistrationAdded(object sender, string workstationId)
        {
            // An empty workstation ID from the watcher stands for this machine's own ID.
            if (string.IsNullOrEmpty(workstationId))
            {
                SetupFigaroConnectionForThisWorkstation(_cfg);
            }
            else
            {
                SetupFigaroConnection(_cfg, workstationId, null, _dispatcher);
            }
        }

        /// <summary>
        /// Re-points every registered lane at a new workstation ID, and does nothing for an empty
        /// or unchanged ID. Otherwise the cached ID is replaced, the map is emptied, all
        /// connections are closed, and each previously registered lane is registered again under
        /// the new ID. That opens one fresh connection per new pair, so POS1.1 and POS2.2 become
        /// NEW.1 and NEW.2.
        /// </summary>
        private void _terminalConfigFileWatcher_RegistrationAddedForMultiLaneMode(object sender, string workstationId)
        {
            if (string.IsNullOrEmpty(workstationId))
            {
                return;
            }
            if (workstationId != _workstationId)
            {
                if (_workstationId == null)
                {
                    _mainLogger.LogMessage(MsrLogLevel.Info, "Mapping all the multi-lanes to {0}", workstationId);
                }
                else
                {
                    _mainLogger.LogMessage(MsrLogLevel.Info, "Re-mapping all the multi-lanes from {0} to {1}", _workstationId, workstationId);
                }
                _workstationId = workstationId;
                lock (_figaroConnections)
                {
                    // The key list is taken before Clear so the lanes can be registered again
                    // afterward.
                    var keyList = _virtualWorkstationMap.GetKeyList();
                    _virtualWorkstationMap.Clear();
                    CleanupExistingConnections();
                    foreach (WorkstationAndLane wsl in keyList)
                    {
                        RegisterVirtualWorkstation(workstationId, wsl.LaneId);
                    }
                }
            }
        }

        /// <summary>
        /// A positive mwePort adds a proxy device listener and switches GetLaneForDevice to look
        /// lanes up by workstation string. Zero or less leaves both off.
        /// </summary>
        private void InitMultiWorkstationEmulationListener()
        {
            int mwePort = _cfg.GetIntSetting("mwePort", 0);
            if (mwePort <= 0)
            {
                return;
            }
            IsUsingMwePoiProxyService = true;

            _mainLogger.LogMessage(MsrLogLevel.Info, "Setting up multi-workstation emulation POI proxy listener on port {0}", mwePort);
            MsrLibKernel.RegisterMsrDeviceEnumerator(new PoiProxyDeviceListener(mwePort));
        }

        private bool SetupBluetoothDevice(LaneConfig dev)
        {
            // A null device type defaults to "rba".
            var enumerator = new BluetoothSppDeviceEnumerator(dev.MacAddress, dev.DeviceType ?? "rba");

            _mainLogger.LogMessage(MsrLogLevel.Info, "Enabling bluetooth device {0} (type='{1}')", dev.MacAddress, dev.DeviceType);
            // The virtual workstation is registered first so the enumerator is bound to the
            // internal lane ID.
            var laneId = RegisterVirtualWorkstation(dev);
            MsrLibKernel.RegisterMsrDeviceEnumerator(enumerator, laneId);
            return true;
        }

        /// <summary>
        /// IPAddress.Parse throws on a malformed address. When either ping setting is on, an
        /// unreachable device returns false and gets no enumerator.
        /// </summary>
        private bool SetupNetworkDevice(LaneConfig dev)
        {
            IPAddress ipAddress = IPAddress.Parse(dev.IPAddress);
            if (_cfg.GetBoolSetting("pingNetworkDevices", false) || _lcm.PingNetworkDevices)
            {
                IPStatus result = LaneConfigManager.PingDevice(ipAddress);
                _mainLogger.LogMessage(MsrLogLevel.Debug, "Pinged {0} (for lane {1}), result = {2}", ipAddress, dev.LaneId, result);
                if (result != IPStatus.Success)
                {
                    return false;
                }
            }

            var enumerator = new NetworkDeviceEnumerator(dev.IPAddress, dev.Port, dev.DeviceType);
            _mainLogger.LogMessage(MsrLogLevel.Info, "Enabling network device IP {0} on port {1} (type='{2}')", dev.IPAddress, dev.Port, dev.DeviceType);
            var laneId = RegisterVirtualWorkstation(dev);
            MsrLibKernel.RegisterMsrDeviceEnumerator(enumerator, laneId);
            return true;
        }

        /// <summary>
        /// A failed tcp or bt setup returns before the lane's virtual workstation is registered,
        /// while "none" and unknown types still reach that registration.
        /// </summary>
        private void InitializeLane(LaneConfig lane)
        {
            switch (lane.EnumeratorType)
            {
                case LaneEnumeratorType.tcp:
                    if (!SetupNetworkDevice(lane))
                    {
                        return;
                    }
                    break;
                case LaneEnumeratorType.bt:
                    if (!SetupBluetoothDevice(lane))
                    {
                        return;
                    }
                    break;
                case LaneEnumeratorType.none:
                    break;
                default:
                    _mainLogger.LogMessage(MsrLogLevel.Warn, "Warning: unknown enumerator type '{0}' found for lane {1}", lane.EnumeratorType, lane.LaneId);
                    break;
            }

            // Create a virtual workstation and map all lane devices to LaneConfig.WorkstationId
            if ((lane.LaneId >= 0) && _multiLane)
            {
                lane.VirtualLaneId = RegisterVirtualWorkstation(lane);
            }
        }

        private static IPAddress GetListenAddress(string setting)
        {
            if (string.IsNullOrEmpty(setting))
            {
                return IPAddress.Any;
            }

            return IPAddress.Parse(setting);
        }

        /// <summary>
        /// Starts HTTPS when listenSslThumbprint is set and plain HTTP otherwise, on the given port
        /// and address. Any failure is logged and not rethrown, so the daemon keeps running without
        /// the listener.
        /// </summary>
        private void StartDpoiListener(int listenPort, IPAddress listenAddress)
        {
            string descr = "Direct-to-POI HTTP server";
            try
            {
                _webServer = new SynolixWebServer(this, _mainLogger);
                string listenThumbPrint = _cfg.GetStringSetting("listenSslThumbprint");
                if (!string.IsNullOrEmpty(listenThumbPrint))
                {
                    SslProtocols sp = HttpUtil.GetDefaultSSLProtocols();
                    var hconfig = new HostConfig
                    {
                        FCCSslPort = listenPort,
                        FCCSslCertificate = listenThumbPrint,
                        JsonListenAddress = listenAddress,
                        SecurityProtocol = sp,
                        LogAllRequests = true
                    };
                    // descr changes before the server is built, so a failure message names the
                    // HTTPS server.
                    descr = "Direct-to-POI HTTPS server";
                    _httpServer = new FCCSslServer(hconfig, _mainLogger, _webServer, descr);
                }
                else
                {
                    var hconfig = new HostConfig
                    {
                        FCCListenPort = listenPort,
                        JsonListenAddress = listenAddress,
                        LogAllRequests = true
                    };
                    _httpServer = new FCCServer(hconfig, _mainLogger, _webServer, descr);
                }

                _httpServer.Start();
            }
            catch (Exception ex)
            {
                _mainLogger.LogMessage(MsrLogLevel.Error, string.Format("Unable to start {0}: {1}", descr, ex));
            }
        }

        /// <summary>
        /// Opens each lane as the device library creates it.
        /// </summary>
        private void MsrLibKernel_LaneCreated(object sender, EventArgs e)
        {
            MsrDeviceLane lane = (MsrDeviceLane)sender;
            _mainLogger.LogMessage(MsrLogLevel.Debug, "Lane {0} created.", lane.LaneId);

            lane.SetLaneOpen(true);
        }

        /// <summary>
        /// Each lane the library creates is a SynolixLane that is added to
        /// DispatchableLaneCollection before being returned.
        /// </summary>
        private MsrDeviceLane LaneFactory(MsrDeviceLaneCreateParams cp)
        {
            SynolixLane lane = new SynolixLane(cp);
            DispatchableLaneCollection.AddLane(lane);
            return lane;
        }

        private bool IsUsingMwePoiProxyService;

        /// <summary>
        /// Lane selection callback, installed only in multi-lane mode. In proxy mode the terminal's
        /// lane property, or else its wsid property, names a workstation registered with lane 0. If
        /// neither is present, -1 is returned.
        /// </summary>
        private int GetLaneForDevice(LaneSelectionData lsd)
        {
            if (IsUsingMwePoiProxyService)
            {
                string wsid = ((NameValueCollection)lsd.Properties)["terminal.lane"];
                if (string.IsNullOrEmpty(wsid))
                {
                    wsid = ((NameValueCollection)lsd.Properties)["terminal.wsid"];
                }
                if (string.IsNullOrEmpty(wsid))
                {
                    return -1;
                }
                return RegisterVirtualWorkstation(wsid, 0);
            }

            // First, we check to see if the device reports what lane it wants to be on
            // This allows terminal firmwares to simulate multi-lane POS configurations.
            // If the device has a specific lane ID preference, it always gets that lane.
            // Only if it lets us pick (e.g., to assign it to a specific POS workstation) 
            // do we use the lane map or auto-assignment.
            string prop = ((NameValueCollection)lsd.Properties)["terminal.lane"];
            if (prop != null)
            {
                // int.Parse throws if the property is not a whole number.
                return int.Parse(prop);
            }

            // Next, we check to see if we need to override the device's preferred lane assignment
            // We set a unique serial number here so we can determine the product line
            // and what lane to assign it to.  If multiLaneMode is not active, this config has no effect
            MsrDeviceIdentity dev = new MsrDeviceIdentity(lsd.Properties);
            // Devices whose serial number has no lane config are logged and left to
            // UnknownDeviceManager to pick a lane.
            LaneConfig lc = LaneConfigMap.GetLaneConfig(dev.SerialNumber);
            if (lc == null)
            {
                _mainLogger.LogMessage(MsrLogLevel.Fatal, "Ignoring device: [{0} {1}] {2}", dev.MfgName, dev.ProductName, dev.SerialNumber);
                return UnknownDeviceManager.GetLane(dev);
            }

            StringBuilder sb = new StringBuilder().AppendFormat("Device [{0} {1}] {2} is mapped to lane {3}", dev.MfgName, dev.ProductName, dev.SerialNumber, lc.LaneId);
            if (lc.WorkstationId != null)
            {
                sb.AppendFormat(" on workstation ID '{0}'", lc.WorkstationId);
            }
            _mainLogger.LogMessage(MsrLogLevel.Debug, sb.ToString());
            // Known devices register their configured workstation and lane, and the internal lane
            // is returned.
            return RegisterVirtualWorkstation(lc);
        }

        #region IDaemon Members


        /// <summary>
        /// Does nothing; all startup happens in the constructor.
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Stops the file watcher, HTTP server and Figaro links before shutting down the device
        /// library, and stops the loggers last so shutdown messages are still written.
        /// </summary>
        public void Stop()
        {
            TerminalConfigFileWatcher.Dispose();

            if (_httpServer != null)
            {
                _httpServer.Stop();
            }

            // Held around the cleanup, as at every other call of CleanupExistingConnections.
            lock (_figaroConnections)
            {
                CleanupExistingConnections();
            }

            _mainLogger.LogMessage(MsrLogLevel.Debug, "Shutting down MsrLib...");
            MsrLibKernel.Uninitialize();

            _mainLogger.LogMessage(MsrLogLevel.Debug, "Stopping loggers...");
            WelsaLorLogger.ShutdownLoggers();
        }

        #endregion
    }
}
