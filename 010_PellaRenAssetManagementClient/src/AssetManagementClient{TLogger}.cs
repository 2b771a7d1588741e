#region using

using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using PellaRen.AssetManagement.Client.Models;
using PellaRen.AssetManagement.Client.Queue;
using static PellaRen.AssetManagement.Client.Registration;
using Newtonsoft.Json.Linq;

#endregion

namespace PellaRen.AssetManagement.Client
{
	public abstract class AssetManagementClient<TLogger>
	{
		#region properties

		private readonly TimeSpan autoActivationRetryPeriod = TimeSpan.FromDays(1);
		private readonly AutoActivationAttempts autoActivationAttempts = new AutoActivationAttempts();
		private readonly object autoActivationLock = new object();
		private QueueAndStorageEngine _replayEngine;
		private string _registrationId;
		private bool _isMonitoringRegistrationRegistry;
		private bool _isAutoActivationDisabled;
		private Thread autoActivationThread;

		#endregion

		protected abstract void LogMessage(string message, TLogger logger);

		protected abstract TLogger DefaultLogger { get; }

		public AssetManagementResponse CheckForCommands(RemoteApplication remoteApplication, string aggregateName,
			TLogger logger, string devideIdentifier = null)
		{
			return GetOrCheckCommands(AssetManagementSettings.GetSettings().CommandCheckUrl, "command_check", remoteApplication,
				aggregateName, logger, devideIdentifier);
		}

		public AssetManagementResponse GetCommands(RemoteApplication remoteApplication, string aggregateName, TLogger logger,
			string devideIdentifier = null)
		{
			return GetOrCheckCommands(AssetManagementSettings.GetSettings().CommandUrl, "command_get", remoteApplication,
				aggregateName, logger, devideIdentifier);
		}

		public AssetManagementResponse GetOrCheckCommands(Uri endpointUri, string commandName,
			RemoteApplication remoteApplication, string aggregateName, TLogger logger, string devideIdentifier = null)
		{
			return SendEvent(commandName,
				remoteApplication,
				endpointUri,
				HttpMethod.Get,
				MediaType.Json,
				logger,
				(uri, registrationLock) =>
				{
					var registrationId = Uri.EscapeDataString(registrationLock.RegistrationId);
					var applicationName = Uri.EscapeDataString(remoteApplication.GetName());
					var aggregateNameEscaped = !string.IsNullOrWhiteSpace(aggregateName) ? Uri.EscapeDataString(aggregateName) : string.Empty;
					var aggregateNameValue = $"applicationName={applicationName}&aggregateName={aggregateNameEscaped}";
					if (!string.IsNullOrEmpty(devideIdentifier))
					{
						aggregateNameValue += $"&deviceIdentifier={devideIdentifier}";
					}
					var builder = new UriBuilder(new Uri(uri, registrationId));
					builder.Query = (builder.Query != null && builder.Query.Length > 1)
						? builder.Query.Substring(1) + "&" + aggregateNameValue
						: aggregateNameValue;
					return builder.Uri;
				},
				null
			);
		}

		public AssetManagementResponse ReportCommandEvent(RemoteApplication remoteApplication, string aggregateName,
			string commandId, CommandEvent commandEvent, CommandEventMessage commandEventMessage, TLogger logger)
		{
			var uri = new Uri(AssetManagementSettings.GetSettings().CommandUrl, commandId);
			var eventName = $"command_report_command_{commandId}_event";

			var response = SendEvent(eventName, remoteApplication, uri, HttpMethod.Put, MediaType.Json, logger,
				null,
				registrationLock =>
					BuildCommandEventMessage(
						commandEventMessage,
						remoteApplication,
						aggregateName,
						commandEvent,
						registrationLock.RegistrationId
					)
			);
			if (response.StatusCode == HttpStatusCode.OK ||
				response.StatusCode == HttpStatusCode.NoContent ||
				response.StatusCode == HttpStatusCode.Accepted)
			{
				_replayEngine?.Replayer?.PumpProcessQueue();
			}
			else
			{
				if (_replayEngine?.Queue != null)
				{
					var message = BuildCommandEventMessage(
					commandEventMessage,
						remoteApplication,
						aggregateName,
						commandEvent,
						Registration.ActivationLock.Flag_DisableAutoActivation.ToString());

					return QueueEvent(
						eventName,
						remoteApplication,
						uri,
						HttpMethod.Put,
						MediaType.Json,
						logger,
						message,
						commandId);
				}
			}
			return response;
		}

		internal static string BuildCommandEventMessage(CommandEventMessage commandEventMessage,
			RemoteApplication remoteApplication, string aggregateName, CommandEvent commandEvent, string registrationId)
		{
			dynamic message = new ExpandoObject();
			message.eventTypeId = (int)commandEvent;
			message.registrationId = string.IsNullOrEmpty(registrationId) ? Guid.Empty.ToString() : registrationId;
			message.generateDateUtc = DateTime.UtcNow.ToString("o");
			message.applicationName = remoteApplication.GetName();

			if (!string.IsNullOrWhiteSpace(aggregateName))
				message.aggregateName = aggregateName;

			if (commandEventMessage != null)
			{
				if (!string.IsNullOrWhiteSpace(commandEventMessage.ResponseText))
					message.responseText = commandEventMessage.ResponseText;
			}
			return ((string)Newtonsoft.Json.JsonConvert.SerializeObject(message));
		}

		public void CheckAmaActivationAsync(string storeId, string terminalId, string clientId)
		{
			if ((_isMonitoringRegistrationRegistry && !_isAutoActivationDisabled)
				|| Common.IsUnixPlatform)
			{
				var lastAttempt = autoActivationAttempts.GetLastAttempt(storeId, terminalId, clientId);
				if (!lastAttempt.HasValue || DateTime.Now - lastAttempt > this.autoActivationRetryPeriod)
				{
					if (Monitor.TryEnter(autoActivationLock))
					{
						try
						{
							if (autoActivationThread == null || !autoActivationThread.IsAlive)
							{
								autoActivationAttempts.AddAttempt(storeId, terminalId, clientId);
								autoActivationThread = new Thread(() =>
								{
									Thread.CurrentThread.IsBackground = true;
									try
									{
										CheckAmaActivation(storeId, terminalId, clientId);
									}
									catch (Exception exception)
									{
										LogMessage($"Exception occurred during auto activation. {exception}", DefaultLogger);
									}
								});
								this.autoActivationThread.Start();
							}
						}
						catch (Exception exception)
						{
							LogMessage($"Exception occurred during auto activation. {exception}", DefaultLogger);
						}
						finally
						{
							Monitor.Exit(autoActivationLock);
						}
					}
				}
			}
		}

		private void MonitorRegistrationRegistry()
		{
			try
			{
				// confirm that the registry was set up properly
				using (var activationLock = ActivationLock.AcquireLock(AssetManagementSettings.GetSettings().ActivationLockTimeoutInMilliseconds))
				{
					if (!activationLock.Locked)
						throw new Exception("Timeout waiting for activation lock");

					Exception exception;
					if (!activationLock.TryInitialize(out exception))
						throw exception;
				}

				// only windows has a mechanism for monitoring key changes
				if (!Common.IsUnixPlatform)
				{
					Registration.RegistrationChanged += OnRegistrationChanged;
					_isMonitoringRegistrationRegistry = true;
				}
			}
			catch (Exception exception)
			{
				LogMessage($"Could not initialize asset management registry watcher: {exception}", this.DefaultLogger);
			}
		}

		private void OnRegistrationChanged()
		{
			using (var activationLock = ActivationLock.AcquireLock(AssetManagementSettings.GetSettings()
				.ActivationLockTimeoutInMilliseconds))
			{
				if (activationLock.Locked)
				{
					this._isAutoActivationDisabled = activationLock.IsAutoActivationDisabled();
					if (AssetManagementClient.IsActivated(AssetManagementSettings.GetSettings().ActivationLockTimeoutInMilliseconds))
					{
						Registration.RegistrationChanged -= OnRegistrationChanged;
						this._registrationId = activationLock.GetRegistrationId();
						_isMonitoringRegistrationRegistry = false;
						autoActivationAttempts.Clear();
						LogMessage("Detected registration credentials update, will resume sending asset management events", this.DefaultLogger);
						_replayEngine?.Replayer?.PumpProcessQueue();
					}
				}
				else
					LogMessage("Registration Changed - Timeout waiting for activation lock", this.DefaultLogger);
			}
		}

		public AssetManagementClient(RemoteApplication remoteApplication, bool disableQueue = false)
		{
			if (!disableQueue)
			{
				_replayEngine = new QueueAndStorageEngine(remoteApplication, this.SendReplayMessage, LogStub);
			}

			using (var registrationLock = RegistrationLock.OpenReadLock(AssetManagementSettings.GetSettings().RegistrationLockTimeoutInMilliseconds))
			{
				var success = registrationLock.TryInitialize(out Exception exception, false);
				_registrationId = registrationLock.RegistrationId;
				if (!success)
				{
					MonitorRegistrationRegistry();
					_isAutoActivationDisabled = (_registrationId == ActivationLock.Flag_DisableAutoActivation.ToString());
				}
			}
		}

		private void LogStub(string message)
		{
			LogMessage(message, this.DefaultLogger);
		}

		internal AssetManagementResponse SendReplayMessage(AmaMessage offlineMessage)
		{
			var off_sys = AssetManagementSettings.GetSettings().BaseUrl;
			var path = offlineMessage.Uri;
			var requestUriSafe = new Uri(new Uri
				(off_sys.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)),
				path.GetComponents(UriComponents.PathAndQuery, UriFormat.UriEscaped));

			return SendEvent(offlineMessage.EventName, offlineMessage.RemoteApplication, requestUriSafe,
				offlineMessage.HttpMethod, offlineMessage.MediaType, DefaultLogger, null, 
				registrationLock => UpdateRegistrationIdInMessageBody(registrationLock.RegistrationId, offlineMessage.Message));
		}

		internal static string UpdateRegistrationIdInMessageBody(string registrationId, string content)
		{
			if (string.IsNullOrWhiteSpace(content))
				return content;

			try
			{
				var json = JObject.Parse(content);
				if (json.ContainsKey("registrationId"))
				{
					if (json["registrationId"]?.ToString() == Registration.ActivationLock.Flag_DisableAutoActivation.ToString())
					{
						json["registrationId"] = registrationId;
					}
				}
				else
				{
					json.Add("registrationId", registrationId);
				}

				return json.ToString(Newtonsoft.Json.Formatting.None);
			}
			catch
			{
				return content;
			}
		}


		private AssetManagementResponse QueueEvent(string eventName, RemoteApplication remoteApplication,
			Uri uri, HttpMethod httpMethod, MediaType mediaType, TLogger logger, string message, 
			string duplicateCheckKey, string deviceId = null, int? eventType = null,
			string version = null)
		{
			LogMessage($"Queueing asset management event '{eventName}'", logger);
			try
			{
				this._replayEngine?.Queue?.Enqueue(new AmaMessage(
					remoteApplication,
					_registrationId,
					eventName,
					uri,
					httpMethod,
					mediaType,
					message,
					duplicateCheckKey,
					deviceId,
					eventType,
					version));
				this._replayEngine?.Replayer?.PumpProcessQueue();
				return new AssetManagementResponse
				{
					StatusCode = HttpStatusCode.Created
				};
			}
			catch (Exception exception)
			{
				LogMessage($"Error queueing asset management event '{eventName}': {exception.Message}", logger);
				return new AssetManagementResponse
				{
					StatusCode = HttpStatusCode.Unauthorized
				};
			}
		}

		private AssetManagementResponse SendEvent(string eventName, RemoteApplication remoteApplication, Uri uri,	HttpMethod httpMethod,
			MediaType mediaType, TLogger logger, Func<Uri, RegistrationLock, Uri> uriBuilder, Func<RegistrationLock, string> contentBuilder)
		{
			if (_isMonitoringRegistrationRegistry)
			{
				LogMessage($"Suppressing asset management event '{eventName}': No registration credentials are available", logger);
				return new AssetManagementResponse { StatusCode = HttpStatusCode.Unauthorized };
			}
			LogMessage($"Sending asset management event '{eventName}'", logger);
			using (var registrationLock = RegistrationLock.OpenReadLock(AssetManagementSettings.GetSettings().RegistrationLockTimeoutInMilliseconds))
			{
				if (!registrationLock.TryInitialize(out Exception exception, false))
				{
					LogMessage($"Failed to send asset management event '{eventName}': {exception}", logger);
					MonitorRegistrationRegistry();
					return new AssetManagementResponse { StatusCode = HttpStatusCode.Unauthorized };
				}
				this._registrationId = registrationLock.RegistrationId;
				var passwordLifetimeInHours = AssetManagementSettings.GetSettings().PasswordLifetimeInHours;
				if (passwordLifetimeInHours != null
					&& registrationLock.LastPasswordChange < DateTime.UtcNow.AddHours(-(passwordLifetimeInHours.Value))
					&& registrationLock.Lock(AssetManagementSettings.GetSettings().RegistrationLockTimeoutInMilliseconds))
				{
					if (registrationLock.TryInitialize(out exception, true)
						&& registrationLock.LastPasswordChange < DateTime.UtcNow.AddHours(-(passwordLifetimeInHours.Value)))
					{
						LogMessage($"Generating new password LastPasswordChange '{registrationLock.LastPasswordChange:o}'", logger);
						registrationLock.GenerateNewPassword();
					}
					else
					{
						registrationLock.Unlock();
					}
				}
				// now make the request
				try
				{
					uri = uriBuilder?.Invoke(uri, registrationLock) ?? uri;
					var content = contentBuilder?.Invoke(registrationLock) ?? null;
					var proxyUrl = AssetManagementSettings.GetSettings().ProxyUrl;
					var response = ServiceClient.Request(remoteApplication, uri, proxyUrl, httpMethod, content, mediaType, registrationLock);
					if (response.StatusCode == HttpStatusCode.Unauthorized
						&& !registrationLock.Locked
						&& registrationLock.Lock(AssetManagementSettings.GetSettings().RegistrationLockTimeoutInMilliseconds))
					{
						registrationLock.Unlock(); // just need to check for newly updated credentials
						if (registrationLock.TryInitialize(out exception, true))
						{
							LogMessage($"Resending asset management event '{eventName}': Server responded with status code {(int)response.StatusCode}", logger);
							response = ServiceClient.Request(remoteApplication,
								uri, proxyUrl, httpMethod, content, mediaType, registrationLock);
						}
					}
					// can we save a newly generated password
					if (response.StatusCode == HttpStatusCode.OK ||
						response.StatusCode == HttpStatusCode.NoContent ||
						response.StatusCode == HttpStatusCode.Accepted)
					{
						if (registrationLock.Locked)
						{
							if (registrationLock.SaveNewPassword())
							{
								LogMessage($"Saved newly generated password : Status '{response.StatusCode}'", logger);
							}
						}
					}
					else
					{
						LogMessage($"Failed to send asset management event '{eventName}':" +
							   $" Server responded with status code {(int) response.StatusCode}", logger);
					}
					return response;
				}
				catch (Exception exception2)
				{
					LogMessage($"Failed to send asset management event '{eventName}': {exception2}", logger);
					return new AssetManagementResponse { StatusCode = HttpStatusCode.ServiceUnavailable };
				}
			}
		}

		public void CheckAmaActivation(string storeId, string terminalId, string clientId)
		{
			var timeout = AssetManagementSettings.GetSettings().ActivationLockTimeoutInMilliseconds;

			using (var activationLock = ActivationLock.AcquireLock(timeout))
			{
				if (activationLock.Locked)
				{
					if (!AssetManagementClient.IsActivated(timeout) && !activationLock.IsAutoActivationDisabled())
					{
						this.LogMessage("Auto activation starting", this.DefaultLogger);
						try
						{
							var baseUrl = AssetManagementSettings.GetSettings().CredentialActivationUrl;
							var proxyUrl = AssetManagementSettings.GetSettings().ProxyUrl;
							AssetManagementClient.ActivateWithStoreIdAndTerminalId(baseUrl, proxyUrl, storeId, terminalId, clientId,
								timeout, false, LogStub);
							if (AssetManagementClient.IsActivated(timeout))
							{
								this.LogMessage("Auto activation successful", this.DefaultLogger);
							}
						}
						catch (ActivationException activationException)
						{
							LogMessage($"Auto activation failed: {activationException.Message}", this.DefaultLogger);
						}
						catch (Exception generalException)
						{
							LogMessage($"Unexpected exception in auto activation: {generalException.Message}", this.DefaultLogger);
						}
					}
				}
				else
				{
					this.LogMessage("Auto activate failed: timeout waiting for activation lock", this.DefaultLogger);
				}
			}
		}

		protected string RegistrationId => _registrationId;

		public AssetManagementResponse ReportEcosystemEvent(RemoteApplication remoteApplication,
			EcosystemEventMessage ecosystemEventMessage, TLogger logger)
		{
			var eventName = String.Format("ecosystem_report_event_{0}", (int)ecosystemEventMessage.EventType);
			var uri = AssetManagementSettings.GetSettings().EcosystemEventUrl;
			var duplicateCheckKey = GetCommandUniqueIdentifierKey(remoteApplication, ecosystemEventMessage);

			if (_replayEngine?.Queue != null)
			{
				return QueueEvent(eventName, remoteApplication, AssetManagementSettings.GetSettings().EcosystemEventUrl,
					HttpMethod.Post, MediaType.Json, logger, ecosystemEventMessage.ToJson(),
					duplicateCheckKey, 
					ecosystemEventMessage.DeviceId,
					(int)ecosystemEventMessage.EventType, 
					ecosystemEventMessage.ApplicationVersion);
			}
			else
			{
				return SendEvent(eventName, remoteApplication, uri, HttpMethod.Post, MediaType.Json, logger, null, registrationLock =>
				{
					ecosystemEventMessage.FillRegistrationIdIfBlank(registrationLock.RegistrationId);
					return ecosystemEventMessage.ToJson();
				});
			}
		}

		public AssetManagementResponse ReportEcosystemEventAndGetPendingCommand(RemoteApplication remoteApplication,
			EcosystemEventMessage ecosystemEventMessage, TLogger logger)
		{
			var response = ReportEcosystemEvent(remoteApplication, ecosystemEventMessage, logger);
			UpdateDeviceConfigurationCommand(response, remoteApplication, logger, ecosystemEventMessage.DeviceId);
			return response;
		}

		public void ProcessDeviceConfigurationCommand(RemoteApplication remoteApplication, Func<string, byte[]> runCommand, string deviceId, AssetManagementResponse response)
		{
			if (response.PendingCommand == null)
				return;

			try
			{
				var commandEventMessage = new CommandEventMessage { ResponseText = $"Command execution started on device {deviceId}." };
				ReportCommandEvent(remoteApplication, null, response.PendingCommand.Id,
					CommandEvent.PayloadExecutionStarted, commandEventMessage,
					this.DefaultLogger);
				this.LogMessage("Processing request device configuration command.", this.DefaultLogger);
				var payload = response.CommandPayload == null ? string.Empty : Encoding.UTF8.GetString(response.CommandPayload);
				var executionResult = runCommand(payload);
				ProcessCommandResponse(remoteApplication, response.PendingCommand, executionResult, deviceId);
			}
			catch (Exception exception)
			{
				var commandEventMessage = new CommandEventMessage { ResponseText = $"Command execution failed. ({exception.Message})" };
				ReportCommandEvent(remoteApplication, null, response.PendingCommand.Id,
					CommandEvent.PayloadExecutionFailed, commandEventMessage,
					this.DefaultLogger);
			}
		}

		private static string GetCommandUniqueIdentifierKey(RemoteApplication remoteApplication, EcosystemEventMessage ecoMessage)
		{
			switch (ecoMessage.EventType)
			{
				case EcosystemEvent.DeviceAttach:
				case EcosystemEvent.DeviceDetach:
					return string.Format("{0}_eventtype{1}", ecoMessage.DeviceId, ecoMessage.EventType);
				case EcosystemEvent.ServiceStart:
				case EcosystemEvent.ServiceStop:
					if (String.IsNullOrEmpty(ecoMessage.AggregateName))
					{
						return string.Format("{0}_eventtype{1}"
						, remoteApplication.GetName(), ecoMessage.EventType);
					}
					else
					{
						return string.Format("{0}_{1}_eventtype{2}"
						, remoteApplication.GetName(), ecoMessage.AggregateName, ecoMessage.EventType);
					}
				default:
					return null;
			}
		}

		private void UpdateDeviceConfigurationCommand(AssetManagementResponse assetManagementResponse,
			RemoteApplication remoteApplication, TLogger logger, string deviceIdentifier)
		{
			if (string.IsNullOrEmpty(assetManagementResponse.Content))
			{
				this.LogMessage("No commands available.", logger);
				return;
			}

			CommandCountReturn commandCountReturn;
			if (!JsonConvertEx.TryDeserializeObject(assetManagementResponse.Content, out commandCountReturn, false)
				|| commandCountReturn.Count <= 0)
			{
				this.LogMessage("No commands available.", logger);
				return;
			}

			var response = GetCommands(remoteApplication, null, logger, deviceIdentifier);

			List<PellaRen.AssetManagement.Client.Models.Command> commands;
			if (!JsonConvertEx.TryDeserializeObject(response.Content, out commands, false) || commands.Count <= 0)
			{
				this.LogMessage("Commands could not be read.", logger);
				return;
			}

			foreach (var command in commands)
			{
				try
				{
					if (command.TypeId != (int)CommandType.DeviceConfigUpdate)
					{
						var commandEventMessage = new CommandEventMessage { ResponseText = $"Command not supported, command type: {command.TypeId}." };
						ReportCommandEvent(remoteApplication, null, command.Id, CommandEvent.Unsupported, commandEventMessage,
							logger);
						continue;
					}
					if (assetManagementResponse.PendingCommand != null)
					{
						var commandEventMessage = new CommandEventMessage { ResponseText = $"Multiple commands not supported, command type: {command.TypeId}." };
						ReportCommandEvent(remoteApplication, null, command.Id, CommandEvent.Unsupported, commandEventMessage,
							logger);
						continue;
					}
					assetManagementResponse.PendingCommand = command;
					this.FillPayload(assetManagementResponse);
				}
				catch (Exception e)
				{
					if (assetManagementResponse.PendingCommand == command)
					{
						assetManagementResponse.PendingCommand = null;
						assetManagementResponse.CommandPayload = null;
					}
					var commandEventMessage = new CommandEventMessage { ResponseText = $"Download failed. ({e.Message})" };
					ReportCommandEvent(remoteApplication, null, command.Id, CommandEvent.DownloadFailed, commandEventMessage,
						logger);
					return;
				}
			}
		}

		public void ProcessCommandResponse(RemoteApplication remoteApplication, Models.Command command, byte[] file, string deviceId = null)
		{
			var context = string.IsNullOrEmpty(deviceId) ? string.Empty : $" for device {deviceId}";

			try
			{
				var commandEventMessage = new CommandEventMessage { ResponseText = $"No valid location specified{context}." };
				{
					if ((command.Response != null) && command.Response.StorageTypeId.HasValue)
					{
						switch ((StorageType)command.Response.StorageTypeId)
						{
							case StorageType.Blob:
								LogMessage("Uploading file to Azure.", this.DefaultLogger);
								UploadFile(file, command.Response.Location, AssetManagementSettings.GetSettings().ProxyUrl, deviceId);
								commandEventMessage = new CommandEventMessage { ResponseText = $"Upload Succeeded{context}." };
								break;
							case StorageType.LogFile:
								SaveFile(file, command.Response.Location);
								commandEventMessage = new CommandEventMessage { ResponseText = $"File Write Succeeded{context}." };
								break;
							default:
								break;
						}
					}
				}
				this.LogMessage(commandEventMessage.ResponseText, this.DefaultLogger);
				ReportCommandEvent(remoteApplication, null, command.Id, CommandEvent.PayloadExecutionSucceeded,
					commandEventMessage, this.DefaultLogger);
			}
			catch (Exception exception)
			{
				var commandEventMessage = new CommandEventMessage { ResponseText = $"Upload failed{context}. ({exception.Message})" };
				this.LogMessage(commandEventMessage.ResponseText, this.DefaultLogger);
				ReportCommandEvent(remoteApplication, null, command.Id, CommandEvent.PayloadExecutionFailed,
					commandEventMessage, this.DefaultLogger);
			}
		}

		private void SaveFile(byte[] file, string saveUri)
		{
			var uri = new Uri(saveUri);
			var fileInfo = new FileInfo(uri.LocalPath);
			LogMessage($"Saving package to {fileInfo.FullName}.", this.DefaultLogger);
			if (!fileInfo.Directory.Exists)
			{
				fileInfo.Directory.Create();
			}
			File.WriteAllBytes(fileInfo.FullName, file);
		}

		private void UploadFile(byte[] bytes, string url, Uri proxyUrl, string deviceId = null)
		{
			this.LogMessage($"Uploading blob to {url}", this.DefaultLogger);
			using (var client = new WebClient())
			{
				client.Headers.Add("x-ms-blob-type", "BlockBlob");
				if (proxyUrl != null)
					client.Proxy = new WebProxy(proxyUrl);
				client.UploadData(new Uri(url), HttpMethod.Put.Method, bytes);
			}
			if (string.IsNullOrEmpty(deviceId))
				return;

			this._replayEngine?.Queue?.MoveAllMessagesForDeviceToDead(deviceId, (int)CommandType.DeviceScreenshot);
			this._replayEngine?.Queue?.MoveAllMessagesForDeviceToDead(deviceId, (int)CommandType.DeviceConfigUpdate);
			this._replayEngine?.Queue?.MoveAllMessagesForDeviceToDead(deviceId, (int)CommandType.DeviceSettingsReport);
		}

		private void FillPayload(AssetManagementResponse assetManagementResponse)
		{
			if (string.IsNullOrEmpty(assetManagementResponse?.PendingCommand?.Request?.Location))
				return;
			if (!assetManagementResponse.PendingCommand.Request.StorageTypeId.HasValue)
				return;

			switch ((StorageType)assetManagementResponse.PendingCommand.Request.StorageTypeId)
			{
				case StorageType.Blob:
					assetManagementResponse.CommandPayload = GetAzureFile(assetManagementResponse);
					break;
				case StorageType.LogFile:
					assetManagementResponse.CommandPayload = File.ReadAllBytes(assetManagementResponse
						.PendingCommand.Request.Location);
					break;
			}
			this.LogMessage("Payload successfully retrieved.", this.DefaultLogger);
		}

		private byte[] GetAzureFile(AssetManagementResponse assetManagementResponse)
		{
			var uri = new Uri(assetManagementResponse.PendingCommand.Request.Location);

			var bytes = this._replayEngine?.Cache?.LookupFile(uri.AbsolutePath, assetManagementResponse.PendingCommand.Request.Hash);
			if (bytes == null)
			{
				bytes = DownloadFile(uri, AssetManagementSettings.GetSettings().ProxyUrl);
				if (bytes != null)
				{
					this._replayEngine?.Cache?.CacheFile(uri.AbsolutePath, bytes, assetManagementResponse.PendingCommand.Request.Hash);
				}
			}
			return bytes;
		}

		private byte[] DownloadFile(Uri uri, Uri proxyUrl)
		{
			using (var client = new WebClient())
			{
				if (proxyUrl != null)
					client.Proxy = new WebProxy(proxyUrl);
				return client.DownloadData(uri);
			}
		}

		/// <summary>
		/// Send device xml message
		/// </summary>
		/// <param name="remoteApplication">Name of the calling application</param>
		/// <param name="endpoint">Uri location of the message endpoint</param>
		/// <param name="httpMethod">HttpMethod to be used</param>
		/// <param name="content">value of the device xml message</param>
		/// <param name="logger">logger used for internal logging</param>
		/// <returns>The response to the device xml message</returns>
		public AssetManagementResponse SendXmlMessage(RemoteApplication remoteApplication, Uri endpoint, HttpMethod httpMethod,
			string content, TLogger logger)
		{
			return SendEvent("message_send_xml_message", remoteApplication, endpoint, httpMethod, MediaType.Xml, logger, null,
				registrationLock => content
			);
		}

		/// <summary>
		/// Get MPC mapping
		/// </summary>
		/// <param name="remoteApplication">Name of the calling application</param>
		/// <param name="siteCode">MSR SiteCode to be used as filter</param>
		/// <param name="deviceId">MSR deviceID to be used as filter</param>
		/// <param name="workStaionId">MSR workStaionId to be used as filter</param>
		/// <param name="logger">logger used for internal logging</param>
		/// <returns>The response to the mapping request</returns>
		public AssetManagementResponse GetMpcMapping(RemoteApplication remoteApplication, string siteCode, string deviceId, string workStaionId, TLogger logger)
		{
			return SendEvent("mpc_mapping_get", remoteApplication, AssetManagementSettings.GetSettings().MpcMappingUrl,
				HttpMethod.Get, MediaType.Json, logger,
				(uri, registrationLock) =>
				{
					var siteCodeEscaped = !string.IsNullOrWhiteSpace(siteCode) ? Uri.EscapeDataString(siteCode) : string.Empty;
					var deviceIdEscaped = !string.IsNullOrWhiteSpace(deviceId) ? Uri.EscapeDataString(deviceId) : string.Empty;
					var workStaionIdEscaped = !string.IsNullOrWhiteSpace(workStaionId) ? Uri.EscapeDataString(workStaionId) : string.Empty;
					var queryString = "deviceIdentifier=" + deviceIdEscaped + "&workStationId=" + workStaionIdEscaped;
					var builder = new UriBuilder(new Uri(uri, siteCodeEscaped));
					builder.Query = (builder.Query != null && builder.Query.Length > 1)
						? builder.Query.Substring(1) + "&" + queryString
						: queryString;
					return builder.Uri;
				},
				null
			);
		}

		#region counts

		public struct CommandCountReturn
		{
			public int Count;
		}

		#endregion
	}
}
