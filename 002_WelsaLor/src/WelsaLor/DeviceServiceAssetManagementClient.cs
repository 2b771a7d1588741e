/*
 * Extends the asset-management client base class: it reports ecosystem events, fetches a store and
 * terminal mapping for a site, reads the activation address from configuration and runs
 * activation. Every log line goes either to a supplied LogEntry, wrapped in an assetmanagement
 * tag, or to the injected logger prefixed with the machine name and registration id. The
 * constructor fixes the remote application, logger and entry used by all later instance calls; the
 * static members work without an instance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Reflection;
using PellaRen.AssetManagement.Client;
using MsrLib.Logging;
using Newtonsoft.Json;

namespace WelsaLor
{
	public class DeviceServiceAssetManagementClient : AssetManagementClient<IMsrLogger>
	{
		#region Application Settings

		public const string APPLICATION_VERSION = "ApplicationVersion";
		public const string PAL_FOLDER = "PALFolder";
		public const string FIGARO_CONNECTIONS = "FigaroConnections";
		public const string DEFAULT_STORE_ID = "DefaultStoreId";
		public const string DEFAULT_TERMINAL_ID = "DefaultTerminalId";
		public const string LANE = "Lane";
		public const string ERROR_CODE = "ErrorCode";
		public const string RESPONSE_MESSAGE = "ResponseMessage";
		public const string NET_VERSION = "NETVersion";
		public const string OS_VERSION = "OSVersion";
		public const string NET_BIOS_NAME = "NetBIOSName";

		#endregion

		private readonly string _machineName;
		private readonly RemoteApplication _remoteApplication;
		private WelsaLor.Utilities.LogEntry _entry;

		protected override IMsrLogger DefaultLogger { get; }

		public DeviceServiceAssetManagementClient(IMsrLogger logger, RemoteApplication remoteApplication, WelsaLor.Utilities.LogEntry entry, bool disableQueue = false)
			: base(remoteApplication, disableQueue)
		{
			// _entry is set before the machine-name lookup so that a failure there can still be
			// logged; DefaultLogger is assigned last, so without an entry that failure message is
			// dropped by the null-conditional call.
			_entry = entry;

			try
			{
				// If this throws, _machineName stays null and log prefixes show an empty name
				// before the colon.
				_machineName = Environment.MachineName;
			}
			catch (Exception e)
			{
				LogMessage(MsrLogLevel.Debug, $"Unable to obtain machine name: {e}");
			}
			_remoteApplication = remoteApplication;
			DefaultLogger = logger;
		}

		private string GetMachineInformation() =>
			$"{_machineName}:{RegistrationId}";
		
		private void LogMessage(MsrLogLevel level, string message)
		{
			// A supplied entry takes precedence over the logger, and the level is not passed to
			// it.
			if (_entry != null)
				_entry.LogMessage($"<assetmanagement>{message}</assetmanagement>");
			else
				DefaultLogger?.LogMessage(level, $"[AMA][{GetMachineInformation()}] {message}");
		}

		/// <summary>
		/// Messages from the base class arrive here and are logged at Info, ignoring the logger
		/// argument.
		/// </summary>
		protected override void LogMessage(string message, IMsrLogger logger) =>
			LogMessage(MsrLogLevel.Info, message);

		public AssetManagementResponse SendEcosystemEvent(EcosystemEventMessage message)
		{
			// A blank DeviceId leaves the prefix empty; "D1" gives "[D1] ".
			string prefix = String.IsNullOrEmpty(message.DeviceId) ? String.Empty : $"[{message.DeviceId}] ";
			LogMessage(MsrLogLevel.Info, $"{prefix}Reporting {message.EventType.ToString()} event");
            LogMessage(MsrLogLevel.Trace, $"{prefix}Sending AMA message {message}");
			AssetManagementResponse response = ReportEcosystemEvent(_remoteApplication, message, DefaultLogger);
            LogMessage(MsrLogLevel.Trace, $"{prefix}Response received to {message.EventType.ToString()} event: [{response.StatusCode}] JSON: [{response.Content}]");
			return response;
		}

		public static IList<Uri> GetUrls()
		{
			var urls = new List<Uri>();

			object settings = ConfigurationManager.GetSection("assetManagementSettings");

			// The section must exist and expose an ActivationUrl property; otherwise the
			// reflection calls throw NullReferenceException. The list always holds that one
			// address.
			PropertyInfo activationUrlProperty = settings.GetType().GetProperty("ActivationUrl");

			// ReSharper disable once PossibleNullReferenceException
			urls.Add((Uri)activationUrlProperty.GetValue(settings));

			return urls;
		}

		public MpcMapping GetMpcMapping(string siteCode, string deviceId = null, string workstationId = null)
		{
			LogMessage(MsrLogLevel.Trace, "Requesting Mpc mapping for siteCode " + Synolix.Util.PrintableString2.MaskFields($"siteCode={siteCode}", null) +
			                              " DeviceId " + deviceId + ", WorkstationId " + workstationId);
			var response = GetMpcMapping(_remoteApplication, siteCode, deviceId, workstationId, DefaultLogger);
			// A null response or blank body skips deserialization and falls through to the default
			// mapping.
			if (!string.IsNullOrWhiteSpace(response?.Content))
			{
				var mpcMapping = JsonConvert.DeserializeObject<MpcMapping>(response.Content);
				mpcMapping.StatusCode = response.StatusCode;
				LogMessage(MsrLogLevel.Trace,
					string.Format("Response received from Get Mpc mapping: [{0}] [{1}] [{2}]", mpcMapping.StatusCode, Synolix.Util.PrintableString2.MaskFields($"storeId={mpcMapping.StoreId}", null), Synolix.Util.PrintableString2.MaskFields($"terminalId={mpcMapping.TerminalId}", null)));
				return mpcMapping;
			}
			LogMessage(MsrLogLevel.Trace,
				string.Format($"Response received from Get Mpc mapping: [{response?.StatusCode}]"));
			// Example: a null response gives StatusCode NoContent with empty StoreId and
			// TerminalId.
			return new MpcMapping() {StatusCode = response?.StatusCode ?? HttpStatusCode.NoContent, StoreId = String.Empty, TerminalId = String.Empty};
		}

		public static void Activate(string activationKey, bool forceActivation, Action<string> logger)
		{
			AssetManagementSettings settings = AssetManagementSettings.GetSettings();

			Uri activationUrl;

			// An absolute URI in DMP_ACTIVATE_URL overrides the configured ActivationUrl; a
			// missing or relative value falls back to it.
			if (Uri.TryCreate(Environment.GetEnvironmentVariable("DMP_ACTIVATE_URL"), UriKind.Absolute, out Uri fromEnv))
			{
				activationUrl = fromEnv;
			}
			else
			{
				activationUrl = settings.ActivationUrl;
			}

			// HTTP_PROXY is read only when DMP_HTTP_PROXY is unset; if DMP_HTTP_PROXY is set but
			// not an absolute URI, proxyUrl is null and HTTP_PROXY is ignored.
			Uri.TryCreate(Environment.GetEnvironmentVariable("DMP_HTTP_PROXY") ?? Environment.GetEnvironmentVariable("HTTP_PROXY"), UriKind.Absolute, out Uri proxyUrl);

			logger.Invoke($"Activation URL: {activationUrl}");
			logger.Invoke($"Proxy URL: {proxyUrl?.ToString() ?? "system default"}");

			try
			{
				AssetManagementClient.Activate(activationUrl, activationKey, proxyUrl, settings.ActivationLockTimeoutInMilliseconds, forceActivation, logger);
                logger.Invoke("Successfully activated.");
			}
			catch (ActivationException)
            {
                // An ActivationException is passed on to the caller with no success message.
                throw;
			}
		}
	}
}
