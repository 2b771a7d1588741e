/*
 * Turns the result map of a configuration command into log entries and updates to the device's
 * ConfigurationData, then releases the inherited wait signal. A caller resets the signal with
 * SetWait, passes this handler to a configuration call, and blocks in WaitForResponse until
 * HandleResponse reaches its last line. Failed responses are sorted by error code, and two of
 * those codes make the handler send CancelLastCommand. If HandleResponse throws first, onResponse
 * only logs the exception, the signal stays unset and the waiter ends in its timeout exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using melmelor;
using LorroTra.Data.Configuration;
using MsrLib.Logging;

namespace LorroTra.Handlers
{
    /// <summary>
    /// Handler for configuration responses.
    /// </summary>
    public class ConfigurationResponseHandler : BaseResponseHandler
    {
        /// <summary>
        /// The device supplies logging, the ConfigurationData this handler writes into, and the
        /// channel for the cancel commands sent on some failures.
        /// </summary>
        private RoamMsrLibDevice _device;

        /// <summary>
        /// Constructor for handling configuration.
        /// </summary>
        /// <param name="device">Device pointer to the running MSR device.</param>
        internal ConfigurationResponseHandler(RoamMsrLibDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Handle all responses from configuration commands.
        /// </summary>
        /// <param name="responseMap">The response map containing response parameters.</param>
        public override void onResponse(Dictionary<Parameter, object> responseMap)
        {
            _device.Log(MsrLogLevel.Debug, "ConfigurationResponseHandler.onReceived called");
            // Keeps any exception inside the callback, but then the signal at the end of
            // HandleResponse is never set.
            try
            {
                HandleResponse(responseMap);
            }
            catch (Exception e)
            {
                _device.Log(MsrLogLevel.Error, $"Exception thrown handling configuration response: {e}");
            }
        }

        /// <summary>
        /// Handle a response to a configuration command.
        /// </summary>
        /// <param name="responseMap">Response to the last configuration command.</param>
        private void HandleResponse(Dictionary<Parameter, object> responseMap)
        {
            // Get access to application's configuration structure
            ConfigurationData configData = _device.GetConfigurationData();

            // Determine if the configuration response was successful
            var responseCodeString = responseMap[Parameter.ResponseCode].ToString();
            // A missing ResponseCode key throws here, before any branch runs, which ends in the
            // catch in onResponse.
            var responseCode = RUAResponseCodes.getResponseCodeFromString(responseCodeString);
            // Command is optional; when it is absent this stays null, so neither the capabilities
            // check nor IsDolCommand matches, and failure logs begin with empty text.
            var commandString = responseMap.ContainsKey(Parameter.Command) ? responseMap[Parameter.Command].ToString() : null;
            
            // Response did not succeed, log the returned error code
            if (responseCode.ToString() == ResponseCode.Failed.ToString())
            {
                // ProcessingError is kept when the map has no ErrorCode or its text does not
                // parse, so such failures go to the default branch's logging.
                ErrorCode errorCode = ErrorCode.ProcessingError;
                if (responseMap.ContainsKey(Parameter.ErrorCode))
                {
                    var errorCodeString = responseMap[Parameter.ErrorCode].ToString();
                    try
                    {
                        // Enum.Parse matches member names case-sensitively and also accepts
                        // numeric text, so "5" parses even when no member has that value.
                        errorCode = (ErrorCode) Enum.Parse(typeof(ErrorCode), errorCodeString);
                    }
                    catch (Exception e)
                    {
                        _device.Log(MsrLogLevel.Error, "Roam Error Code Parse Failure: " + e.Message);
                    }
                }

                switch (errorCode)
                {
                    case ErrorCode.CardReaderNotConnected:
                        _device.Log(MsrLogLevel.Error, "Received Error Code : CardReaderNotConnected.");
                        break;
                    case ErrorCode.CommandCancelledUponReceiptOfACancelWaitCommand:
                        _device.Log(MsrLogLevel.Error, "Received Error Code : CommandCancelledUponReceiptOfACancelWaitCommand. Running a CancelLastCommand.");
                        // After a cancel-wait failure the handler sends a further
                        // CancelLastCommand to the device.
                        _device.SendTransactionCommand(Command.CancelLastCommand);
                        break;
                    default:
                        // Device is already busy, cancel anything already trying to execute.
                        if (errorCode == ErrorCode.CardReaderBusy)
                        {
                            // CardReaderBusy sits in the default branch but is checked first, so a
                            // busy reader gets a cancel even when the failed command was a DOL
                            // one.
                            _device.Log(MsrLogLevel.Error, "Received Error Code : CardReaderBusy.");
                            _device.SendTransactionCommand(Command.CancelLastCommand);
                        }
                        else if (IsDolCommand(commandString))
                        {
                            // Failure to set a DOL should be a hard error.
                            configData.DolErrorOccured = true;
                            // Only a failed DOL command sets DolErrorOccured; nothing in this
                            // handler clears it, so it stays true through later successes.
                            _device.Log(MsrLogLevel.Error, $"{commandString} Received Error Code : {errorCode}. Disabling Payments and card read.");
                        }
                        else
                        {
                            _device.Log(MsrLogLevel.Error, $"{commandString} Received Error Code : {errorCode}");
                        }
                        break;
                }
            }
            else
            {
                // The serial number is read by direct index and cast, so a capabilities success
                // without ApplicationSerialNumber throws and skips the signal; the loop below then
                // writes the same value again.
                if (commandString == Command.GetDeviceCapabilities.ToString())
                {
                    configData.ApplicationSerialNumber = (string) responseMap[Parameter.ApplicationSerialNumber];
                    _device.Log(MsrLogLevel.Debug, "Device Capabilities Succeeded! " + configData.ApplicationSerialNumber);
                }
                // The configuration response succeeded, log every returned parameter
                foreach (var param in responseMap)
                {
                    if (param.Key == Parameter.AidList)
                    {
                        StringBuilder builder = new StringBuilder();
                        var aidList = (List<ApplicationIdentifier>)param.Value;
                        foreach (ApplicationIdentifier tempAid in aidList)
                        {
                            // Each entry adds its priority and label with trailing spaces; entries
                            // (1, A) and (2, B) give "1 A 2 B ".
                            string aid = tempAid.getPriorityIndex() + " " + tempAid.getApplicationLabel() + " ";
                            builder.Append(aid);

                        }
                        _device.Log(MsrLogLevel.Debug, param.Key + " : " + builder);
                    }
                    else if (param.Key == Parameter.ConfigurationRevisionNumber)
                    {
                        // The revision number is stored as text; VersionInfo below is kept as the
                        // object, while the extended version info and the key are only logged.
                        configData.ReaderVersion = param.Value.ToString();
                        _device.Log(MsrLogLevel.Debug, param.Key + " : " + configData.ReaderVersion);
                    }
                    else if (param.Key == Parameter.VersionInfo)
                    {
                        configData.VersionInfo = (ReaderVersionInfo)param.Value;
                        _device.Log(MsrLogLevel.Debug, param.Key + " : " + configData.VersionInfo.toJson());
                    }
                    else if (param.Key == Parameter.VersionInfoExt)
                    {
                        var versionInfo = (ReaderVersionInfoExt) param.Value;
                        _device.Log(MsrLogLevel.Debug, param.Key + " : " + versionInfo.toJson());
                    }
                    else if (param.Key == Parameter.KeyId)
                    {
                        var keyInfo = (Key) param.Value;
                        _device.Log(MsrLogLevel.Debug, param.Key + " : " + keyInfo.toJson());
                    }
                    else if (param.Key == Parameter.ApplicationSerialNumber)
                    {
                        configData.ApplicationSerialNumber = (string)param.Value;
                        _device.Log(MsrLogLevel.Debug, $"{param.Key} : {param.Value}");
                    }
                    else
                    {
                        _device.Log(MsrLogLevel.Debug, param.Key + " : " + param.Value);
                    }
                }
            }

            // Reached after both branches, so a failure releases the waiter too; to tell outcomes
            // apart, callers must check ConfigurationData or the logs, not the wait.
            _responseSignal.Set();
        }

        /// <summary>
        /// Progress only logs and never sets the signal, so a wait continues until a response
        /// arrives.
        /// </summary>
        public override void onProgress(ProgressMessage progressMsg, string additionalMsg)
        {
            var message = progressMsg + Environment.NewLine + additionalMsg;
            _device.Log(MsrLogLevel.Debug, "ConfigurationResponseHandler: Progress: " + message);
        }
        
        /// <summary>
        /// True for the five DOL configuration command names; null or any other string gives false.
        /// </summary>
        private bool IsDolCommand(string command)
        {
            return command == Command.ConfigureContactlessResponseDOLData.ToString() ||
                   command == Command.ConfigureContactlessOnlineDOLData.ToString() ||
                   command == Command.ConfigureAmountDOLData.ToString() ||
                   command == Command.ConfigureResponseDOLData.ToString() ||
                   command == Command.ConfigureOnlineDOLData.ToString();
        }
    }
}
