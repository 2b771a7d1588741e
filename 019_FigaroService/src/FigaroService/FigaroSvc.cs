/*
 * Windows service host that starts and stops OperaService in a fixed order around the logger, the
 * TOR queue and the FigaroFccClient notifications. On start, StartService applies an optional
 * culture, creates the TOR queue, builds and starts OperaService, then sends the startup
 * notification. On stop, StopService closes the ServiceStopLock to new requests, stops
 * OperaService, waits for in-flight requests, disposes the TOR queue, flushes the logger, sends
 * the shutdown notification and closes database connections. SimulateStart and SimulateStop drive
 * the same path outside the service control manager.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Globalization;

using WelsaLor;
using WelsaLor.Utilities;
using WelsaLor.TOR;

using OperaServiceLibrary;
using OperaServiceLibrary.Offline;

using FigaroService;

using PellaRen.Components.OfflineTracker;
using PellaRen.StoreAndForwardComponent;

using Atlas.Utilities;

namespace FigaroService
{
	/// <summary>
	/// The main entry point and worker methods for the Figaro windows service.
	/// 
	/// The main functional API is contained in the OperaService class defined in OperaServiceLibrary.
	/// </summary>
	[DesignerCategory( "" )]
	public class FigaroSvc : ServiceBase
	{

		#region Declarations

		Logger logger;
		OperaService operaService;

		/// <summary>
		/// Created anew by each StartService; StopService dereferences it, so StopService must only
		/// run after StartService.
		/// </summary>
		private ServiceStopLock _stopLock;
		/// <summary>
		/// Set only by OnStart; simulated runs leave it false, so RequestAdditionalTime is skipped.
		/// </summary>
		private bool _runningAsService;

		ManualResetEvent _stopEvent = new ManualResetEvent( false );

		#region dmp registration

		private FigaroFccClient _dmpRegistrar;

		#endregion
		#endregion


		#region Component Designer generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		#endregion

		public FigaroSvc( Logger logger, FigaroFccClient dmpRegistrar )
		{
			InitializeComponent();

			this.logger = logger;

			_dmpRegistrar = dmpRegistrar;
		}

		public void SimulateStart( string[] args )
		{
			// A fresh event per run keeps an earlier SimulateStop from ending this run at once.
			_stopEvent = new ManualResetEvent( false );
			StartService( args );
			// Blocks this thread until SimulateStop sets the event, then stops on the same thread.
			_stopEvent.WaitOne();
			StopService();
		}

		public void SimulateStop()
		{
			if ( _stopEvent != null )
				_stopEvent.Set();
		}

		protected override void OnStart( string[] args )
		{
			try
			{
				_runningAsService = true;
				StartService( args );
			}
			catch ( Exception ex )
			{
				// The exception is reported and logged, then rethrown so that the start fails.
				UnhandledExceptionReceiver.OnUnhandledException( ex );
				logger?.LogMessage( MsrLib.Logging.MsrLogLevel.Error, "Unhandled Exception while starting service: {0}", ex );
				throw;
			}
		}

		protected override void OnStop()
		{
			StopService();
		}


		private void StartService( string[] args )
		{
			_stopLock = new ServiceStopLock();

			//DS 98651082 try & get the string from config file. 
			string DMPCultureConfig = ConfigurationManagerEx.GetStringSetting( "baseCulture", "" );
			// An empty or whitespace setting leaves the culture unchanged; otherwise only the
			// thread running StartService gets it, and false ignores user overrides.
			if ( !string.IsNullOrWhiteSpace( DMPCultureConfig ) )
			{
				// Apply the configured culture to the current thread.
				Thread.CurrentThread.CurrentCulture = new CultureInfo( DMPCultureConfig, false );
				Thread.CurrentThread.CurrentUICulture = new CultureInfo( DMPCultureConfig, false );
			}

			// The logger must also implement ISfcLogger or this cast throws; StopService later
			// disposes this instance.
			TORQueue.CreateInstance( (PellaRen.Components.OfflineTracker.ISfcLogger)logger );

			operaService = new OperaService( logger, _dmpRegistrar.amaInstance, _stopLock, args );
			
			operaService.Start();
			// The startup notification is sent only if OperaService.Start returns without
			// throwing.
			_dmpRegistrar.SendStartupNotification();
		}

		private void WaitForServiceLock()
		{
			// A zero timeout just polls: with no active requests the method returns with no extra
			// time and no sleep.
			if ( _stopLock.WaitOne( 0 ) )
			{
				return;
			}

			// Asks for 30 seconds before the unbounded wait (-1), then 2 seconds to cover the
			// 1-second sleep.
			if ( _runningAsService )
				RequestAdditionalTime( 30000 );

			logger.LogMessage( MsrLib.Logging.MsrLogLevel.Debug, "Waiting for {0} requests to finish being serviced", _stopLock.ActiveLockCount );
			_stopLock.WaitOne( -1 );

			if ( _runningAsService )
				RequestAdditionalTime( 2000 );

			Thread.Sleep( 1000 );
		}

		public void StopService()
		{
			logger.LogMessage( MsrLib.Logging.MsrLogLevel.Debug, "Service stopping..." );

			//  Ensure no new incoming requests are accepted.
			int activeLockCount = _stopLock.InitiateShutdown();

			logger.LogMessage( MsrLib.Logging.MsrLogLevel.Debug, "There are {0} requests still being serviced", activeLockCount );

			operaService.Stop();
			
			WaitForServiceLock();

			// Disposed only after in-flight requests have drained.
			TORQueue.Instance.Dispose();

			logger.LogMessage( MsrLib.Logging.MsrLogLevel.Debug, "Flushing queued log messages and switching to synchronous logging..." );
			// Flushes queued messages so the shutdown notification and final message follow them.
			logger.PrepareForShutdown();

			_dmpRegistrar.SendShutdownNotification();
			logger.LogMessage( MsrLib.Logging.MsrLogLevel.Debug, "Service stopped." );

			// Database connections close last, after all logging and notifications.
			operaService.CloseDatabaseConnections();
		}

		protected override void OnCustomCommand( int command )
		{
			// Both replay commands take the same path; any other value goes to the base handler.
			if ( command == ( int ) FigaroOnCustomCommand.OfflineReplay ||
				 command == ( int ) FigaroOnCustomCommand.OfflineDeclineReplay )
			{
				QueueOfflineReplay( command == ( int ) FigaroOnCustomCommand.OfflineDeclineReplay );
			}
			else if ( command == ( int ) FigaroOnCustomCommand.CrashTest )
			{
				CrashTest();
			}
			else
				base.OnCustomCommand( command );
		}

		private void CrashTest()
		{
			logger.LogMessage( MsrLib.Logging.MsrLogLevel.Debug, "Performing crash test in 5 seconds..." );
			// After a 5-second delay, reading address -1 faults and takes the process down,
			// exercising the crash path.
			Thread.Sleep( 5000 );
			// Access inaccessible memory location via pointer
			System.Runtime.InteropServices.Marshal.ReadIntPtr( new IntPtr( -1 ) );
		}

		private void QueueOfflineReplay( bool replayDeclines )
		{
			SfcDaemon<OfflineData, OfflineData> daemon = SfcDaemon<OfflineData, OfflineData>.Instance;
			// ForceReplay runs for either command, and nothing happens if no daemon instance
			// exists.
			if ( daemon != null )
				daemon.ForceReplay();
		}

		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.ServiceName = "FigaroSvc";
		}
		#endregion
	}



}
