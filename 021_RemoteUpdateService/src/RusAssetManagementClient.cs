/*
 * Adapts the asset-management base client to the IAmaEndpoint interface of the core library. Each
 * call logs the request, invokes the base transport method for
 * RemoteApplication.RemoteUpdateService, logs the status and raw body, then converts the response
 * into a plain result. Every log line carries an "[AMA][machine:RegistrationId]" prefix built from
 * the machine name read in the constructor. Command outcomes and service start or stop become
 * command or ecosystem events whose responses are only logged.
 */
using PellaRen.AssetManagement.Client;
using PellaRen.Common.Serialization;
using PellaRen.RemoteUpdateCore.Ama;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace RemoteUpdateService
{
    internal class RusAssetManagementClient : AssetManagementClient<ILogger>, IAmaEndpoint
    {
        /// <summary>
        /// Captured once in the constructor; if reading it fails it stays null and the prefix
        /// starts with ":" followed by the registration id.
        /// </summary>
        public string _machineName;

        protected override ILogger DefaultLogger { get; }

        /// <summary>
        /// Built by the host's container as the IAmaEndpoint singleton with a typed logger; the
        /// machine name is reused for every prefix and for the start event.
        /// </summary>
        public RusAssetManagementClient(ILogger<RusAssetManagementClient> logger)
            : base(RemoteApplication.RemoteUpdateService, false)
        {
            try
            {
                _machineName = Environment.MachineName;
            }
            catch (Exception ex)
            {
                DefaultLogger.LogError($"Failed to obtain machine name: {ex}");
            }

            DefaultLogger = logger;
        }

        private string GetMachineInformation()
        {
            return _machineName + ":" + RegistrationId;
        }

        /// <summary>
        /// Base-class logging hook: adds the same prefix and logs at Information; a null logger
        /// silently drops the message.
        /// </summary>
        protected override void LogMessage(string message, ILogger logger)
        {
            logger?.LogInformation("[AMA][" + GetMachineInformation() + "] " + message);
        }

        /// <summary>
        /// Returns the count field of a 200 response's JSON; e.g. a count of 3 gives 3, a null
        /// count gives 0, and any other status or an unparseable body also gives 0.
        /// </summary>
        public int CheckForCommands()
        {
            DefaultLogger.LogInformation("[AMA][" + GetMachineInformation() + "] Checking for commands");
            var response = CheckForCommands(RemoteApplication.RemoteUpdateService, null, DefaultLogger);

            DefaultLogger.LogInformation($"[AMA][{GetMachineInformation()}] Response received to checking for commands: [{response.StatusCode}] JSON: [{response.Content}]");
            return response.StatusCode == HttpStatusCode.OK &&
                JsonConvertEx.TryDeserializeObject(response.Content, out dynamic value, false)
                    ? value.count ?? 0
                    : 0;
        }

        /// <summary>
        /// Never returns null: on a non-200 the body isn't parsed and an empty list comes back; a
        /// 200 that fails to parse logs an error first.
        /// </summary>
        public List<Command> GetCommands()
        {
            DefaultLogger.LogInformation("[AMA][" + GetMachineInformation() + "] Getting commands");
            var response = GetCommands(RemoteApplication.RemoteUpdateService, null, DefaultLogger);

            DefaultLogger.LogInformation($"[AMA][{GetMachineInformation()}] Response received to getting commands: [{response.StatusCode}] JSON: [{response.Content}]");
            List<Command> commands = null;
            if (response.StatusCode == HttpStatusCode.OK &&
                !JsonConvertEx.TryDeserializeObject(response.Content, out commands, false))
            {
                DefaultLogger.LogError("[AMA][" + GetMachineInformation() + "] Error parsing commands");
            }

            return commands ?? new List<Command>();
        }

        /// <summary>
        /// The response status is logged but neither checked nor returned, so callers can't tell
        /// whether the report was accepted; the event appears in logs as its integer value.
        /// </summary>
        private void ReportCommandEvent(string commandId, CommandEvent commandEvent, CommandEventMessage commandEventMessage)
        {
            DefaultLogger.LogInformation($"[AMA][{GetMachineInformation()}] Reporting command event {(int)commandEvent} for command {commandId}");
            var response = ReportCommandEvent(RemoteApplication.RemoteUpdateService, null, commandId, commandEvent, commandEventMessage, DefaultLogger);

            DefaultLogger.LogInformation($"[AMA][{GetMachineInformation()}] Response received to reporting command {commandId} event: [{response.StatusCode}] JSON: [{response.Content}]");
        }

        private void ReportEcosystemEvent(EcosystemEventMessage ecosystemEventMessage)
        {
            DefaultLogger.LogInformation($"[AMA][{GetMachineInformation()}] Reporting ecosystem event {(int)ecosystemEventMessage.EventType}");
            var response = ReportEcosystemEvent(RemoteApplication.RemoteUpdateService, ecosystemEventMessage, DefaultLogger);

            DefaultLogger.LogInformation($"[AMA][{GetMachineInformation()}] Response received to reporting ecosystem event {(int)ecosystemEventMessage.EventType}: [{response.StatusCode}] JSON: [{response.Content}]");
        }

        public void ReportSuccess(string commandId)
        {
            ReportCommandEvent(commandId, CommandEvent.Success, null);
        }

        public void ReportStarted(string commandId)
        {
            ReportCommandEvent(commandId, CommandEvent.Starting, null);
        }

        /// <summary>
        /// Failure-style reports wrap the text in ResponseText; the mapping is Failure,
        /// DownloadFailure, ValidationFailure and Rejected for unsupported commands, while success
        /// and start send no message.
        /// </summary>
        public void ReportFailure(string commandId, string message)
        {
            ReportCommandEvent(commandId, CommandEvent.Failure, new CommandEventMessage
            {
                ResponseText = message
            });
        }

        /// <summary>
        /// Version comes from the entry assembly; runtime version, OS version and the constructor's
        /// machine name go in MachineData.
        /// </summary>
        public void ReportServiceStart()
        {
            var appVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

            var evnt = new EcosystemEventMessage(EcosystemEvent.RemoteUpdateServiceStarted, RemoteApplication.RemoteUpdateService, null, null, null, null, null, null);
            evnt.ApplicationData.Add("ApplicationVersion", appVersion);
            evnt.MachineData.Add("NETVersion", Environment.Version.ToString());
            evnt.MachineData.Add("OSVersion", Environment.OSVersion.ToString());
            evnt.MachineData.Add("NetBIOSName", _machineName);

            ReportEcosystemEvent(evnt);    
        }

        public void ReportServiceStop()
        {
            // The stop event carries no application or machine data.
            ReportEcosystemEvent(new EcosystemEventMessage(EcosystemEvent.RemoteUpdateServiceStopped, RemoteApplication.RemoteUpdateService, null, null, null, null, null, null));
        }

        public void ReportDownloadFailed(string commandId, string message)
        {
            ReportCommandEvent(commandId, CommandEvent.DownloadFailure, new CommandEventMessage
            {
                ResponseText = message
            });
        }

        public void ReportValidationFailed(string commandId, string message)
        {
            ReportCommandEvent(commandId, CommandEvent.ValidationFailure, new CommandEventMessage
            {
                ResponseText = message
            });
        }

        public void ReportCommandUnsupported(string commandId, string message)
        {
            ReportCommandEvent(commandId, CommandEvent.Rejected, new CommandEventMessage
            {
                ResponseText = message
            });
        }
    }
}
