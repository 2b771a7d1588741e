using System;
using System.Net;
using System.Net.Http;
using PellaRen.AssetManagement.Client;
using MsrLib.Logging;

namespace WelsaLor
{
    /// <summary>
    /// This class makes Rest Calls to the MPC Settlement server.
    /// </summary>
    public class MiSettlementAssetManagementClient : AssetManagementClient<IMsrLogger>
    {
        private readonly string _machineName;
        private readonly RemoteApplication _remoteApplication;

        protected override IMsrLogger DefaultLogger { get; }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="remoteApplication"></param>
        public MiSettlementAssetManagementClient(IMsrLogger logger, RemoteApplication remoteApplication) : base(remoteApplication, true)
        {
            // A failure to read the machine name is only logged, and the name is then left null.
            try
            {
                _machineName = Environment.MachineName;
            }
            catch (Exception ex)
            {
                logger?.LogMessage(MsrLogLevel.Warning, $"Unable to obtain machine name: {ex}");
            }

            _remoteApplication = remoteApplication;
            DefaultLogger = logger;
        }

        /// <summary>
        /// builds a string containing the machine name and registration id
        /// </summary>
        /// <returns>the built string</returns>
        private string GetMachineInformation()
        {
            // With a null machine name this yields ":" followed by the registration id.
            return _machineName + ":" + RegistrationId;
        }

        /// <summary>
        /// LogMessage implementation
        /// </summary>
        /// <param name="message">the message to log</param>
        /// <param name="logger">the logger to log with</param>
        protected override void LogMessage(string message, IMsrLogger logger)
        {
            // Every base-class message is tagged with the machine and registration id at Debug
            // level.
            logger?.LogMessage(MsrLogLevel.Debug, "[AMA][" + GetMachineInformation() + "] " + message);
        }

        /// <summary>
        /// This method submits the content to the endpoint address
        /// </summary>
        /// <param name="endpoint">endpoint address</param>
        /// <param name="content">request content</param>
        /// <param name="deviceId">device id, only logged</param>
        /// <param name="workstationId">workstation id, only logged</param>
        /// <returns>the response content</returns>
        public string SendXmlMessage(Uri endpoint, string content,
            string deviceId = null, string workstationId = null)
        {
            // The request body is left out of this log to keep entries small, while the response
            // body below is logged in full.
            DefaultLogger.LogMessage(MsrLogLevel.Trace, $"[AMA][{GetMachineInformation()}] " +
                $"Passing Settlement. Endpoint {endpoint}, " +
                $"Content [omitted for size], " +
                $"DeiveId {deviceId}, " +
                $"WorkstationId {workstationId}");

            // Posts the content through the base client using the remote application given at
            // construction.
            AssetManagementResponse response = SendXmlMessage(_remoteApplication, endpoint, HttpMethod.Post,
                content, DefaultLogger);

            DefaultLogger.LogMessage(MsrLogLevel.Trace, $"[AMA][{GetMachineInformation()}] " +
                $"Response Received. " +
                $"StatusCode {response.StatusCode}, " +
                $"Content: {response.Content}");
            // Only the content is returned; the status code is logged but never checked here.
            return response.Content;
        }
    }

    public class MpcMapping
    {
        public HttpStatusCode StatusCode { get; set; }
        public string StoreId { get; set; }
        public string TerminalId { get; set; }
    }
}
