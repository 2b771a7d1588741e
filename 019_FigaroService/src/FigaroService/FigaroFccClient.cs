/*
 * Wraps a DeviceServiceAssetManagementClient bound to RemoteApplication.DeviceService and uses it
 * to report application start and stop as ecosystem events and to forward activation checks. The
 * startup message carries the application version plus runtime, OS and machine name; the shutdown
 * message carries only the version. FigaroSvc sends the startup event after its service starts and
 * the shutdown event while stopping.
 */
using System;
using System.Reflection;
using WelsaLor;
using PellaRen.AssetManagement.Client;
using MsrLib.Logging;

namespace FigaroService
{
	public class FigaroFccClient
	{
		private readonly DeviceServiceAssetManagementClient _assetMgmtClient;
		private readonly IMsrLogger _defaultLogger;

		public static FigaroFccClient Instance;

		/// <summary>
		/// FigaroSvc passes this same client to OperaService, so both share one asset-management
		/// connection.
		/// </summary>
		public DeviceServiceAssetManagementClient amaInstance { get { return _assetMgmtClient; } }

		public FigaroFccClient( IMsrLogger defaultLogger )
		{
			_defaultLogger = defaultLogger;
			try
			{
				_assetMgmtClient = new DeviceServiceAssetManagementClient( defaultLogger, RemoteApplication.DeviceService, null );
			}
			catch ( Exception ex )
			{
				_defaultLogger.LogMessage( MsrLogLevel.Warning, $"Unable to create DeviceServiceAssetManagementClient: {ex}" );
				// Rethrowing after the warning means construction fails outright, and no instance
				// is left holding a null client.
				throw;
			}
			
		}

		public void SendStartupNotification()
		{
			// GetEntryAssembly returns null when there is no managed entry point, so the calling
			// assembly supplies the version instead.
			var mainAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();

			var message = new EcosystemEventMessage( EcosystemEvent.ApplicationStarted, RemoteApplication.DeviceService );
			message.ApplicationVersion = mainAssembly.GetName().Version.ToString();
			message.ApplicationData.Add( "ApplicationVersion", mainAssembly.GetName().Version.ToString() );
			message.MachineData.Add( "NETVersion", Environment.Version.ToString() );
			message.MachineData.Add( "OSVersion", Environment.OSVersion.ToString() );
			message.MachineData.Add( "NetBIOSName", Environment.MachineName );

			_assetMgmtClient.SendEcosystemEvent( message );
		}

		public void SendShutdownNotification()
		{
			var mainAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();

			var message = new EcosystemEventMessage( EcosystemEvent.ApplicationStopped, RemoteApplication.DeviceService );
			message.ApplicationVersion = mainAssembly.GetName().Version.ToString();

			_assetMgmtClient.SendEcosystemEvent( message );
		}

		/// <summary>
		/// Returns void, so callers cannot await or observe the outcome of the check.
		/// </summary>
		public void CheckAmaActivationAsync( string storeId, string terminalId, string clientId )
		{
			_assetMgmtClient.CheckAmaActivationAsync( storeId, terminalId, clientId );
		}
	}
}
