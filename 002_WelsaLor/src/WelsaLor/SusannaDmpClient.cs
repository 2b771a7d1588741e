using System;
using System.Reflection;
using System.Text;
using Atlas;
using Atlas.MsrLibPal;
using Atlas.PalEngine;
using PellaRen.AssetManagement.Client;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Util;

namespace WelsaLor
{
    /// <summary>
    /// Susanna DMP server-side support for the PellaRen Asset Management Agent (AMA) client.
    /// </summary>
    public class SusannaDmpClient
    {
        public DeviceServiceAssetManagementClient amaInstance { get; }

        private string _machineName;
        private readonly IMsrLogger _defaultLogger;

        public static SusannaDmpClient Instance;

        public SusannaDmpClient(IMsrLogger defaultLogger)
        {
            _defaultLogger = defaultLogger;

            try
            {
                amaInstance = new DeviceServiceAssetManagementClient(defaultLogger, RemoteApplication.FCC, null, false);
            }
            catch (Exception ex)
            {
                _defaultLogger.LogMessage(MsrLogLevel.Error, $"Unable to create DeviceServiceAssetManagementClient: {ex}");
                // Rethrown because every notification depends on the client; without it the object
                // would be unusable.
                throw;
            }

            try
            {
                // A failure here is only logged, leaving the machine name null; construction still
                // succeeds.
                _machineName = Environment.MachineName;
            }
            catch (Exception ex)
            {
                _defaultLogger.LogMessage(MsrLogLevel.Error, $"Unable to obtain machine name: {ex}");
            }
        }

        /// <summary>
        /// Gets a string value for the Figaro connection info from the Susanna FCC config helper.
        /// </summary>
        /// <param name="cfg">Susanna FCC configuration helper.</param>
        private string GetFigaroConnectionInfo(ConfigHelper cfg)
        {
            var figaroServers = FigaroConnectionHelper.GetFigaroConnectionInfo(cfg, _defaultLogger);

            var retVal = new StringBuilder();

            foreach (var svr in figaroServers)
            {
                retVal.Append(svr.Address + ":" + svr.Port + ";");
            }

            // Each server is written as "address:port;" and the last separator is trimmed, so two
            // servers give "a:1;b:2" and no servers give an empty string.
            return retVal.ToString().TrimEnd(';');
        }

        /// <summary>
        /// Sends a message to the AMA that we've started the Susanna FCC EXE and are ready to accept traffic.
        /// </summary>
        public void SendStartupNotification(string args, ConfigHelper cfg)
        {
            // GetEntryAssembly is null when hosted from unmanaged code, so the calling assembly
            // supplies the version instead.
            var assy = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            var figaroConnection = GetFigaroConnectionInfo(cfg);

            var amaMessage = new EcosystemEventMessage(EcosystemEvent.FCCAppActivated, RemoteApplication.FCC);
            amaMessage.ApplicationVersion = assy.GetName().Version.ToString();
            amaMessage.MachineData.Add("NetBIOSName", Environment.MachineName);
            amaMessage.MachineData.Add("NETVersion", Environment.Version.ToString());
            amaMessage.MachineData.Add("OSVersion", Environment.OSVersion.ToString());
            amaMessage.ApplicationData.Add("ApplicationVersion", assy.GetName().Version.ToString());
            // A missing setting becomes an empty string so the entry is always present; any
            // environment variables in the path are expanded.
            amaMessage.ApplicationData.Add("PALFolder", Environment.ExpandEnvironmentVariables(cfg.GetStringSetting("deviceProfileLocation") ?? ""));
            amaMessage.ApplicationData.Add("FigaroConnections", figaroConnection);

            var remoteCreds = new SusannaClientConfigHelper(cfg, null).getRemoteCreds();

            // Remote credentials take precedence; only when none are returned do the store and
            // terminal IDs fall back to the local settings, and only the first credential entry is
            // reported.
            var isDefaultCreds = remoteCreds == null || remoteCreds.Length == 0;

            string storeId = isDefaultCreds ? cfg.GetStringSetting("storeId") : remoteCreds[0].StoreID;
            string terminalId = isDefaultCreds ? cfg.GetStringSetting("terminalId") : remoteCreds[0].TerminalID;

            // Trimming 'X' means an ID made only of X characters, or only whitespace, is treated
            // as unset and left out of the message; "XX12" is sent unchanged. A null ID from
            // config would throw here before the event is sent.
            if (!String.IsNullOrWhiteSpace(storeId.Trim('X')))
            {
                amaMessage.ApplicationData.Add("DefaultStoreId", storeId);
            }

            if (!String.IsNullOrWhiteSpace(terminalId.Trim('X')))
            {
                amaMessage.ApplicationData.Add("DefaultTerminalId", terminalId);
            }


            amaInstance.SendEcosystemEvent(amaMessage);
        }

        /// <summary>
        /// Sends a message to AMA notifying that we've received an explicit 'exit' request.
        /// </summary>
        public void SendShutdownNotification()
        {
            var assy = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();

            var amaMessage = new EcosystemEventMessage(EcosystemEvent.FCCAppDeactivated, RemoteApplication.FCC);
            amaMessage.ApplicationVersion = assy.GetName().Version.ToString();

            amaInstance.SendEcosystemEvent(amaMessage);

        }

        /// <summary>
        /// Sends a message to AMA notifying that device notification succeeded.
        /// </summary>
        /// <param name="eventArgs"></param>
        public void SendPalWriteSucceededNotification(Atlas.PalEngine.PackageWrittenEventArgs eventArgs)
        {
            var amaMessage = new EcosystemEventMessage(EcosystemEvent.PackageDeliverySucceeded, RemoteApplication.FCC,
                deviceId: eventArgs.DeviceId, storeResponse: eventArgs.PackageData);

            amaInstance.SendEcosystemEvent(amaMessage);
        }

        /// <summary>
        /// Sends a message to AMA notifying that device notification failed.
        /// </summary>
        /// <param name="eventArgs"></param>
        public void SendPalWriteFailedNotification(Atlas.PalEngine.PackageNotWrittenEventArgs eventArgs)
        {
            // The failure event type comes from the event args as a raw number cast to
            // EcosystemEvent, so the caller decides which failure is reported; no check is made
            // that the number is a defined member.
            var amaMessage = new EcosystemEventMessage((EcosystemEvent)eventArgs.EventTypeId, RemoteApplication.FCC, 
                deviceId: eventArgs.DeviceId, message: eventArgs.Message, storeResponse: eventArgs.PackageData);

            amaInstance.SendEcosystemEvent(amaMessage);
        }

        /// <summary>
        /// Sends a message to AMA notifying that we've attached to a new device on the USB bus.
        /// </summary>
        /// <param name="device"></param>
        public void SendDeviceAttachNotification(IMsrDeviceInstance device)
        {
            var devicePropsAdapter = MsrLibPalDeviceAdapterFactory.GetPalDeviceProperties(device);

            var poiDriver = SynolixDispatcher.GetPoiDriver(device);

            // The "as" cast yields null for any other response type, and the next use of dinfo
            // then throws before anything is sent.
            var dinfo = poiDriver.DevInfo(new DevInfoRequest()) as DevInfoResponse;

            var amaMessage = new EcosystemEventMessage(EcosystemEvent.DeviceConnectSucceeded, RemoteApplication.FCC,
                                        deviceId: devicePropsAdapter.DeviceId);
            amaMessage.ApplicationVersion = devicePropsAdapter.FirmwareVersion;

            // Firmware version is reported both as the message version and as application data,
            // matching the startup event's layout.
            amaMessage.ApplicationData.Add("ApplicationVersion", devicePropsAdapter.FirmwareVersion);
            amaMessage.ApplicationData.Add("Lane", dinfo.LaneId.ToString());
            
            foreach (var attrib in dinfo.attributes)
            {
                // Attributes of class "prop" or "device" describe the hardware and go to
                // MachineData; "status" and any unknown class go to ApplicationData. A key
                // repeated within the same dictionary, or equal to "ApplicationVersion" or "Lane",
                // makes Add throw and the event is not sent.
                switch (attrib.detailClass)
                {
                    case "prop":
                    case "device":
                        amaMessage.MachineData.Add(attrib.key, attrib.value);
                        break;
                    case "status":
                    default:
                        amaMessage.ApplicationData.Add(attrib.key, attrib.value);
                        break;
                }
            }

            // Send via the AMA client
            amaInstance.SendEcosystemEvent(amaMessage);
        }

        /// <summary>
        /// Sends a message to AMA notifying that we've lost connection to a device on the USB bus.
        /// </summary>
        /// <param name="device"></param>
        public AssetManagementResponse SendDeviceDetachNotification(IMsrDeviceInstance device)
        {
            var devicePropsAdapter = MsrLibPalDeviceAdapterFactory.GetPalDeviceProperties(device);

            var amaMessage = new EcosystemEventMessage(EcosystemEvent.DeviceDisconnectSucceeded, RemoteApplication.FCC,
                                        deviceId: devicePropsAdapter.DeviceId);
            amaMessage.ApplicationVersion = devicePropsAdapter.FirmwareVersion;

            // Send via the AMA client
            return amaInstance.SendEcosystemEvent(amaMessage);
        }

        /// <summary>
        /// Initiate an asynchronous execution of the [CheckAmaActivation] route.
        /// </summary>
        /// <param name="storeId">The store ID.</param>
        /// <param name="terminalId">The terminal ID.</param>
        /// <param name="clientId">The PellaRen client ID.</param>
        public void CheckAmaActivationAsync(string storeId, string terminalId, string clientId)
        {
            // Returns without waiting; any result or failure is handled inside the client.
            amaInstance.CheckAmaActivationAsync(storeId, terminalId, clientId);
        }
    }
}
