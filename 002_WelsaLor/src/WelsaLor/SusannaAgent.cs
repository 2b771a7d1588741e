/*
 * Exposes card-reader token capture, device status, configuration and a Freeway health check to a
 * WCF client, and pushes device-state changes back over that client's callback channel. The client
 * first calls InitiateConnection, which stores its callback channel in the static dispatcher;
 * UpdateUIDeviceState then uses it and does nothing until it is set. GetTokenFromSusanna finds the
 * first lane with a device, runs a blocking card-read operation and reads the token gathered by a
 * SusannaAgentTokenRequestor. DCC choices from the UI are kept in static fields that other code
 * reads through the static getters. The service behavior makes one instance serve every call, and
 * calls may run concurrently.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Freeway.Clients;
using MsrLib.Logging;
using ResourcesStrings = WelsaLor.ResourceStrings.ResourceStrings;
using Atlas.MsrLibPal;
using System.Net;
using System.Collections.Generic;
using MsrLib;
using WelsaLor.Logging;
using WelsaLor.Util;
using WelsaLor.SynolixPal;
using System.Linq;

namespace WelsaLor
{
    /// <summary>
    /// Class wraps Sumanna to WCF interface
    /// </summary>
    /// 
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SusannaAgent : ISusannaAgent
    {
        /// <summary>
        /// Holds the most recent card-read operation, as _op does; GetTokenFromSusanna assigns both
        /// the same object.
        /// </summary>
        IMsrCardReadOperation _cardReadOp;
        IMsrLogger _logger;
        /// <summary>
        /// Only the scheme, path and port of this URL are used; PingFreeway replaces its host with
        /// the host of the freewayUrl setting.
        /// </summary>
        private static readonly string _healthcheckUrl = "https://domain/Freeway/HealthCheck.ashx";
        private ConfigHelper _cfg;
        /// <summary>
        /// Callback channel of the client that last called InitiateConnection. Being static, every
        /// instance and every static getter sees the same channel; it is null until a client
        /// connects.
        /// </summary>
        public static ISusannaCallBacks dispatcher;
        /// <summary>
        /// Text handed in by GetDCCAndCapture; cleared by setUiButtonPressed and after a lane
        /// timeout or cancel.
        /// </summary>
        public static string dccAndCaptureResult = null;
        public SusannaAgent() { }

        public static ISusannaCallBacks getDispatcher() { return dispatcher; }
        public static bool getUseDCC() { return _useDCC; }
        public static string getDccAndCaptureResult() { return dccAndCaptureResult; }
        public static bool getUiButtonPressed() { return _uiButtonPressed; }

        /// <summary>
        /// Clearing the pressed flag also discards the previous DCC choice and result, so a new
        /// prompt cycle starts with no answer.
        /// </summary>
        public static void setUiButtonPressed(bool p) { _uiButtonPressed = p; _useDCC = false; dccAndCaptureResult = null; }

        /// <summary>
        /// When true, card-not-present DCC for batches is skipped; BatchIgnoreDCC sets it and
        /// HonorDCC clears it.
        /// </summary>
        public static bool IgnoreDCC { get; set; }

        public SusannaAgent(WelsaLorLogger logger, ConfigHelper cfg, SusannaDaemon daemon)
        {
            this._cfg = cfg;
            this._logger = logger;
            this._daemon = daemon;
            // If the client configuration cannot be read, the failure is logged and scCfg stays
            // null; construction still succeeds.
            try
            {
                scCfg = new SusannaClientConfigHelper(_cfg, null);
            }
            catch (Exception)
            {
                // The configured configURI is shown in the message, or an empty string when the
                // setting is missing.
                _logger.LogMessage(
                    MsrLogLevel.Error,
                    String.Format(
                        "Susanna Agent is unable to read its configuration file {0}",
                        _cfg.GetStringSetting("configURI") == null ? "" : _cfg.GetStringSetting("configURI")));
            }
        
        }
    

        IMsrCardReadOperation _op;
        MsrDeviceLane _lane;
        /// <summary>
        /// Token requestor reused across GetTokenFromSusanna calls; its cached token info is
        /// cleared before each new read.
        /// </summary>
        SusannaAgentTokenRequestor _tr = null;
        SusannaDaemon _daemon;
       
        public static bool _useDCC = false;
        public static bool _uiButtonPressed = false;
        SusannaClientConfigHelper scCfg = null;

        /// <summary>
        /// Cancellation callback registered in GetTokenFromSusanna; state is the running card-read
        /// operation, aborted with the connection-dropped reason. Any exception from the abort is
        /// swallowed.
        /// </summary>
        void AbortOperation(object state)
        {
           try
            {
                ((IMsrOperation)state).Abort(ResourcesStrings.Connection_Dropped);
            }
            catch
            {
                // Best effort.
            }
        }
    

        /// <summary>
        /// Returns the token from a swiped card, "No Device Attached" when no lane has a device, an
        /// empty string on timeout, cancel or no token, and "ERROR" when an exception is thrown. On
        /// every path the finally block reports Closed to the UI.
        /// </summary>
        public string GetTokenFromSusanna()
        {
            try
            {
                IMsrDeviceInstance instance = null;
             
                // Takes the first lane whose FindDevice returns an instance; if none does, _lane
                // keeps its earlier value.
                foreach (MsrDeviceLane lane in MsrLibKernel.GetAllLanes())
                {
                    instance = lane.FindDevice(true);

                    if (instance != null)
                    {
                        _lane = lane;
                        break;
                    }
                }

                CardReadOptions options = new CardReadOptions();
                // Four empty display lines are passed to the device for this read.
                string[] lines = new string[] { "", "", "", "" };
                options.DisplayLines = lines;

                if (instance == null)
                {
                    UpdateUIDeviceState(DeviceState.NoDevice);
                    // The UI is told NoDevice before returning; the finally block then sends
                    // Closed.
                    return "No Device Attached";
                }

                IMsrCardReadOperation op = instance.OpenCardReadOperation(options);
                _op = op;
                if (_tr == null)
                {
                    _tr = new SusannaAgentTokenRequestor(_logger, _cfg);
                }
                else
                {
                    _tr.ClearCachedTokenInfo();
                }
                
                _cardReadOp = op;
                // The requestor's CardRead_Event handler collects the token from operation events;
                // _tr.token is read only after Run returns.
                op.Event += (new EventHandler<MsrOperationEventArgs>(_tr.CardRead_Event));
                op.Begin();
                UpdateUIDeviceState(DeviceState.AwaitingSwipe);
                // The laneTimeout setting is in seconds with a default of 90, so the run is
                // bounded at 90 * 1000 = 90000 ms unless configured otherwise.
                int progTimeoutMilliseconds = _cfg.GetIntSetting("laneTimeout", 90) * 1000;
                MsrOperationRunResult opResult;
                // While Run blocks, cancelling the requestor's transaction token calls
                // AbortOperation on this operation; disposing the registration after Run means a
                // later cancel no longer reaches the finished operation.
                using (CancellationTokenRegistration ctRegitration = _tr._transreq.CancellationToken.Register(AbortOperation, op))
                {
                    opResult = op.Run(null, progTimeoutMilliseconds, true);
                }
                
                
                // A timed-out or cancelled read reports LaneTimeout then Closed through the
                // requestor, aborts the device operation, and resets the DCC state so a stale
                // choice is not reused.
                if (opResult == MsrOperationRunResult.Canceled || opResult == MsrOperationRunResult.Timeout)
                {
                    _tr.UpdateUIDeviceState(DeviceState.LaneTimeout);
                    _tr.UpdateUIDeviceState(DeviceState.Closed);
                    op.RequestAbort(ResourceStrings.ResourceStrings.Lane_Timeout);
                    
                    UpdateToTimeoutDefaults();
                    return string.Empty;
                }
                else if (!string.IsNullOrEmpty(_tr.token))
                {
                    
                    if (_tr.token.Length < 5) // Ascii, 5 chars means error occurred. 
                    {
                        UpdateUIDeviceState(DeviceState.TokenError);
                        // The two-second pause keeps the TokenError state on screen before the
                        // finally block sends Closed.
                        System.Threading.Thread.Sleep(2000);
                        
                        op.RequestAbort("Token Error");

                        return _tr.token;
                    }
                    else
                    {
                        UpdateUIDeviceState(DeviceState.TokenAvailable);
                        return _tr.token;
                    }
                }
                else
                    return "";
            }
            catch (Exception ex)
            {
                // Message and inner exception are concatenated into one log line.
                _logger.LogMessage(MsrLogLevel.Error, ex.Message + ex.InnerException);
                return "ERROR";
            }
            finally
            {
                UpdateUIDeviceState(DeviceState.Closed);
            }
        }

        private void UpdateToTimeoutDefaults()
        {
            dccAndCaptureResult = null;
            _useDCC = false;
        }

        public void Ping()
        {

        }

        /// <summary>
        /// Records the user's DCC answer and marks the UI button as pressed, so readers of
        /// getUiButtonPressed see that a response arrived.
        /// </summary>
        public void UseDCC(bool useDCC)
        {
            _uiButtonPressed = true;
            _useDCC = useDCC;
        }

        public void ResetDevice(int laneID)
        {
            IDispatchableLane genericLane = DispatchableLaneCollection.GetLane(laneID);
            // Only an exact SynolixLane is handled. A subclass fails this type check, and any
            // other lane ID is ignored silently.
            if (genericLane != null && genericLane.GetType() == typeof(SynolixLane))
            {
                SynolixLane lane = (SynolixLane)genericLane;
                // When no payment operation is returned, nothing is aborted but OperatorCancel is
                // still reported.
                IMsrOperation op = lane.GetPaymentOperation();

                op?.RequestAbort("Operator canceled from UI");
                UpdateUIDeviceState(DeviceState.OperatorCancel);
            }
        }

        /// <summary>
        /// Runs the PAL manager's check immediately, with the UI click as the reason text; does
        /// nothing when no manager instance exists.
        /// </summary>
        public void ForceRBAFileWrite()
        {
            if (SusannaPalManager.Instance != null)
            {
                SusannaPalManager.Instance.ForceCheckNow(true, null, "UI force-write clicked");
            }
        }

        public void BatchIgnoreDCC()
        {
            IgnoreDCC = true;
            _logger.LogMessage(MsrLogLevel.Debug, "DCC Prompting Checkbox unchecked - card not present DCC will be ignored");
        }

        public void HonorDCC()
        {
            IgnoreDCC = false;
            _logger.LogMessage(MsrLogLevel.Debug, "DCC Prompting Checkbox checked - card not present DCC prompted for");
        }

        public void InitiateConnection(bool dontignore)
        {
            // Must run inside a WCF operation because it reads OperationContext.Current; each call
            // replaces the stored channel, so state updates go only to the latest client.
            dispatcher = OperationContext.Current.GetCallbackChannel<ISusannaCallBacks>();
            if (dontignore)
            {
                HonorDCC();
                _logger.LogMessage(MsrLogLevel.Debug, "WCF InitiateConnection - Will show DCC prompt for batches");
            }
            else
            {
                BatchIgnoreDCC();
                _logger.LogMessage(MsrLogLevel.Debug, "WCF InitiateConnection - Will ignore DCC for batches");
            }
        }

        /// <summary>
        /// Returns every appSettings key and value, then adds primaryStoreID and primaryTerminalID
        /// only when exactly one remote credential is configured; with zero or several, neither is
        /// added.
        /// </summary>
        public KeyValuePair<string, string>[] GetConfig()
        {
            var settings = System.Configuration.ConfigurationManager.AppSettings;
            List<KeyValuePair<string, string>> listed = new List<KeyValuePair<string, string>>();
            foreach (string key in settings)
            {
                KeyValuePair<string, string> item = new KeyValuePair<string, string>(key, settings[key]);
                listed.Add(item); 
            }
            Credentials[] creds = scCfg.getRemoteCreds();
            if (creds != null && creds.Length == 1)
            {
                KeyValuePair<string, string> storeid = new KeyValuePair<string, string>("primaryStoreID", creds[0].StoreID);
                KeyValuePair<string, string> terminalid = new KeyValuePair<string, string>("primaryTerminalID", creds[0].TerminalID);
                listed.Add(storeid);
                listed.Add(terminalid);
            }
            return listed.ToArray();
        }

        /// <summary>
        /// Builds a fresh requestor from a fixed string argument instead of reading a device, so no
        /// lane is involved. Returns the token, an empty string or "ERROR" as GetTokenFromSusanna
        /// does, and the finally block reports Closed.
        /// </summary>
        public string GetTestTokenFromSusanna()
        {
            try
            {
                _tr = null;

                if (_tr == null)
                {
                    _tr = new SusannaAgentTokenRequestor(_logger, _cfg, "5105105105105100");
                }
                
                if (!string.IsNullOrEmpty(_tr.token))
                {
                   
                    // Here a token shorter than 20 characters counts as an error, a stricter
                    // length than the 5 used for real reads.
                    if (_tr.token.Length < 20)
                    {
                        UpdateUIDeviceState(DeviceState.TokenError);
                        System.Threading.Thread.Sleep(2000);
      
                        return _tr.token;
                    }
                    else
                    {
                        UpdateUIDeviceState(DeviceState.TestTokenAvailable);
                        return _tr.token;
                    }
                }
                else
                    return "";
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Error, ex.Message + ex.InnerException);
                return "ERROR";
            }
            finally
            {
                UpdateUIDeviceState(DeviceState.Closed);
            }
        }


        public string GetDeviceInfo()
        {
            // Looks only at lane 0; returns null when that lane has no current device or the PAL
            // adapter yields no properties.
            IMsrDeviceInstance device = MsrLibKernel.GetLane(0, false).GetCurrentDevice();

            if (device == null)
            {
                return null;
            }

            var palDevice = MsrLibPalDeviceAdapterFactory.GetPalDeviceProperties(device);

            return palDevice?.DeviceId;
        }

        /// <summary>
        /// Returns XML describing every configured lane in multi-lane mode, and null otherwise.
        /// </summary>
        public string GetDeviceMapInfo()
        {
            var devicesList = new List<DeviceInfo>();
            var multiLaneMode = _cfg.GetBoolSetting("multiLaneMode", false);
            if (multiLaneMode)
            {
                var laneManager = new LaneConfigManager(_cfg, (WelsaLorLogger)_logger);
                var lanes = laneManager.ReadLaneConfigMap(false);
                foreach (var lane in lanes.Lanes)
                {
                    // Composite lanes are flattened: each child becomes its own entry and is
                    // looked up in the kernel by its own lane ID.
                    if (lane is CompositeLaneConfig compositeConfig)
                    {
                        foreach(var child in compositeConfig.Lanes)
                        {
                            String enumeratorString = "";
                            // Both none and any unlisted enumerator type are shown as USB.
                            switch (child.EnumeratorType)
                            {
                                case LaneEnumeratorType.none:
                                    enumeratorString = "USB";
                                    break;
                                case LaneEnumeratorType.tcp:
                                    enumeratorString = "TCP";
                                    break;
                                case LaneEnumeratorType.bt:
                                    enumeratorString = "BT";
                                    break;
                                default:
                                    enumeratorString = "USB";
                                    break;
                            }
                            DeviceInfo deviceInfo = new DeviceInfo(child.LaneId, enumeratorString, child.DeviceType, child.SerialNumber, child.IPAddress, child.Port, child.MacAddress, child.WorkstationId);
                            var reportedLane = MsrLibKernel.GetLane(child.LaneId, false);
                            // A device counts as connected only when the kernel has the lane and
                            // that lane reports a current device.
                            if (reportedLane == null)
                            {
                                deviceInfo.Connected = false;
                            }
                            else
                            {
                                var reportedDevice = reportedLane.GetCurrentDevice();
                                if(reportedDevice == null)
                                {
                                    deviceInfo.Connected = false;
                                }
                                else
                                {
                                    deviceInfo.Connected = true;
                                }
                            }
                            devicesList.Add(deviceInfo);
                        }
                    }
                    else
                    {
                        String enumeratorString = "";
                        switch (lane.EnumeratorType)
                        {
                            case LaneEnumeratorType.none:
                                enumeratorString = "USB";
                                break;
                            case LaneEnumeratorType.tcp:
                                enumeratorString = "TCP";
                                break;
                            case LaneEnumeratorType.bt:
                                enumeratorString = "BT";
                                break;
                            default:
                                enumeratorString = "USB";
                                break;
                        }
                        DeviceInfo deviceInfo = new DeviceInfo(lane.LaneId, enumeratorString, lane.DeviceType, lane.SerialNumber, lane.IPAddress, lane.Port, lane.MacAddress, lane.WorkstationId);
                        // Plain lanes are looked up through the daemon's virtual lane ID built
                        // from workstation and lane ID, unlike composite children.
                        var reportedLane = MsrLibKernel.GetLane(_daemon.GetvirtualLaneID(deviceInfo.WorkstationId, deviceInfo.LaneId), false);
                        if (reportedLane == null)
                        {
                            deviceInfo.Connected = false;
                        }
                        else
                        {
                            var reportedDevice = reportedLane.GetCurrentDevice();
                            if (reportedDevice == null)
                            {
                                deviceInfo.Connected = false;
                            }
                            else
                            {
                                deviceInfo.Connected = true;
                            }
                        }
                        devicesList.Add(deviceInfo);
                    }
                }
                var deviceInfoMap = new DeviceInfoMap() { DeviceList = devicesList.ToArray() };
                return DeviceInfoXmlSerializer.Serialize(deviceInfoMap);
            }
            else
                return null;
        }

        public PingResult PingFreeway()
        {
            Uri f = new Uri(_cfg.GetStringSetting("freewayUrl"));

            UriBuilder uriBuilder = new UriBuilder(_healthcheckUrl);
            uriBuilder.Host = f.Host;

            HttpWebRequest req = WebRequest.CreateHttp(uriBuilder.ToString());
            req.Method = "GET";
            // Elapsed time is measured from just before sending and reported in whole
            // milliseconds.
            DateTime start = DateTime.UtcNow;
            try
            {
                // HttpWebRequest.GetResponse throws a WebException for error statuses, so those
                // end in the catch with an "Error:" message; the non-OK branch handles other
                // non-200 statuses.
                using (HttpWebResponse rsp = (HttpWebResponse) req.GetResponse())
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                    {
                        return new PingResult(
                            false,
                            (int) DateTime.UtcNow.Subtract(start).TotalMilliseconds,
                            string.Format("{0} ({1})", rsp.StatusDescription, (int) rsp.StatusCode));
                    }

                    using (Stream strm = rsp.GetResponseStream())
                    {
                        using (StreamReader rd = new StreamReader(strm))
                        {
                            // Reached only for status 200, so the success flag is true here.
                            return new PingResult(
                                (rsp.StatusCode == HttpStatusCode.OK),
                                (int) DateTime.UtcNow.Subtract(start).TotalMilliseconds,
                                string.Format("{0} ({1})", rsp.StatusDescription, (int) rsp.StatusCode));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new PingResult(
                    false,
                    (int) DateTime.UtcNow.Subtract(start).TotalMilliseconds,
                    "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the state to the connected client and does nothing when no client has connected.
        /// Communication, abort and timeout failures are logged with the same prefix and not
        /// rethrown, so a lost client does not end a card read.
        /// </summary>
        protected virtual void UpdateUIDeviceState(DeviceState state)
        {
            if (dispatcher != null)
            {
                try
                {
                    dispatcher.UpdateDeviceState(state);
                }
                catch (ObjectDisposedException)
                {
                    dispatcher =getDispatcher();
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    _logger.LogMessage(MsrLogLevel.Error, "3102" + ex.Message);
                }
                catch (CommunicationException ex)
                {
                    _logger.LogMessage(MsrLogLevel.Error, "3102" + ex.Message);
                }
                catch (TimeoutException ex)
                {
                    _logger.LogMessage(MsrLogLevel.Error, "3102" + ex.Message);
                }

            }
        }
        /// <summary>
        /// Returns the lane ID of a lane config that has an IP address, or 0 when none has one.
        /// </summary>
        private int GetNetworkLane()
        {
            var lane =
                LaneConfigMap.GetLaneConfig(x => x.IPAddress != null); //find one device lane registered as networked 
            if (lane != null)
            {
                return lane.LaneId;
            }

            return 0;
        }

      
        /// <summary>
        /// Stores the UI's result and marks the button as pressed; the same string is returned
        /// unchanged.
        /// </summary>
        public string GetDCCAndCapture(string result)
        {
            dccAndCaptureResult = result;
            _uiButtonPressed = true;
            return result;
        }

    }
}
