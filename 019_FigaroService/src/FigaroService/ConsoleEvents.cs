using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace FigaroService
{
	/// <summary>
	/// Provides information about a console event
	/// </summary>
	public class ConsoleEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ConsoleEventArgs"/> class.
		/// </summary>
		/// <param name="eventType">The <see cref="ConsoleEventType"/> that was received by this process.</param>
		public ConsoleEventArgs( ConsoleEventType eventType )
		{
			_eventType = eventType;
		}

		private readonly ConsoleEventType _eventType;

		/// <summary>
		/// Gets the <see cref="ConsoleEventType"/> that was received by this process.
		/// </summary>
		/// <value>The event's <see cref="ConsoleEventType"/>.</value>
		public ConsoleEventType EventType { get { return _eventType; } }

		/// <summary>
		/// Gets or sets a value indicating whether the event has been handled.
		/// </summary>
		public bool Handled { get; set; }
	}

	/// <summary>
	/// Exposes the ability to attach delegates to the .NET Framework to handle the unmanaged console events that are sent to processes
	/// attached to a console session.
	/// 
	/// When a console is loaded, the ConsoleEvents class will connect to the underlying framework codes to enable callbacks for delegates you attach to
	/// <cref>ConsoleEvents.ConsoleEvent</cref>.  When all delegates are detached, the connection is closed.  
	/// </summary>
	/// <remarks>
	/// The .NET Framework does not expose any mechanism to programmatically react to console events.  If your application has any resources that need to
	/// be cleaned up, or other actions that need to be executed in the case of unloading, logoff, or shutdown, you can write a managed code delegate and attach to ConsoleEvent.
	/// 
	/// It is not necessary to install a library, driver, or create an event sink.  Applications can simply P/Invoke against the methods exposed via the ConsoleEvents class to install a control
	/// handler that the OS will activate on behalf of your application when the events occur.
	/// 
	/// ConsoleEvents provides a managed interface one level above P/Invoke.  If the control handler registration fails, the native
	/// error is wrapped in a .NET Framework <see cref="Win32Exception"/>.
	/// </remarks>
	public static class ConsoleEvents
	{
		#region P/Invoke exports from kernel32.dll

		/// <summary>
		/// PInvoke method that adds or removes an application-defined HandlerRoutine function from the list of handler functions
		/// for the calling process.
		/// </summary>
		/// <param name="handlerRoutine">Unmanaged function pointer to the control event handler code.</param>
		/// <param name="bAdd">Dictates whether we are adding or removing the control event handler.</param>
		/// <returns>Whether the control event handler method registration succeeded.</returns>
		[DllImport( @"kernel32", SetLastError = true )]
		private static extern bool SetConsoleCtrlHandler( IntPtr handlerRoutine, bool bAdd );

		/// <summary>
		/// Declares a delegate method reference for defining delegates that match the unmanaged calling semantics of a ConsoleCtrlHandler method.
		/// </summary>
		private delegate bool CtrlHandler( ConsoleEventType evt );

		/// <summary>
		/// Provides an object upon which we can lock in order to enforce serialized access to the event handlers collection.  The console
		/// event handler api uses static state, so this managed code interface must be thread safe so that a multithreaded application
		/// does not render the underlying API in an inconsistent state.
		/// </summary>
		private static readonly Object _syncRoot = new Object();

		/// <summary>
		/// The static field keeps the delegate reachable while the OS holds a function pointer made
		/// from it. If it were collected, the native callback would point at freed code.
		/// </summary>
		private static CtrlHandler _handlerDelegate;

		#endregion

		/// <summary>
		/// Method that participates in dispatching incoming native console events to delegate handlers attached to the .NET Framework runtime.
		/// It is referenced by the static delegate variable <see cref="_handlerDelegate"/>, which is registered with the OS so that the
		/// delegate is kept alive while unmanaged code may call it.
		/// </summary>
		/// <param name="evt">Console event received by the OS.</param>
		/// <returns>Whether or not the event has been handled by the managed delegates that were registered.</returns>
		private static bool CtrlHandlerMethod( ConsoleEventType evt )
		{
			// Copying to a local means a handler removed on another thread between the null check
			// and the call cannot cause a null invocation.
			var handlers = _eventHandlers;
			var args = new ConsoleEventArgs( evt );
			if ( handlers != null )
				handlers( typeof( ConsoleEvents ), args );
			// True tells the OS the event is handled and stops later handlers in the process
			// chain. It stays false when there are no handlers or none sets Handled.
			return args.Handled;
		}

		private static EventHandler<ConsoleEventArgs> _eventHandlers;

		/// <summary>
		/// Gets an event which allows managed application code to be called if and when the console sessions events occur.  On WinForm apps
		/// you could also accomplish this by overriding the WndProc method of the main form, but this method is more broadly applicable in that
		/// it will catch events even when the console has no attached WinForms.  (Service, batch file, etc.)
		/// 
		/// Connection to the event notification pump happens when the first delegate is attached to the event, and the connection is
		/// closed when the last event handler delegate is detached.  This ensures our unmanaged notification delegate is never referenced
		/// by unmanaged code when there are no managed event handler delegates to be called.
		/// 
		/// Note that in order to complete your shutdown work before the process is terminated by the framework you must minimize the amount
		/// of work you will do in your managed event handler delegate.
		/// 
		/// Please review the documentation at the Windows API reference for the SetConsoleCtrlHandler method.  If the actions of your event
		/// handler delegate require a longer amount of time to complete than is allowed by the mechanism documented therein, you should defer
		/// the action to the response provided by the WM_ENDSESSION window message on a hidden window created for a WinForm application instead.
		/// 
		/// Also note that the thread that calls your managed event handler is a system level thread and not part of the .NET thread pool.  You
		/// should immediately lauch new or unhandled work you need to accomplish on a new thread or the system thread pool using an asynchronous
		/// call to a method.
		/// </summary>
		#region Public access to the console event pump and event handlers

		public static event EventHandler<ConsoleEventArgs> ConsoleEvent
		{
			add
			{
				lock ( _syncRoot )
				{
					_eventHandlers += value;
					// The OS registration happens only for the first subscriber. Later subscribers
					// just join the multicast delegate, and adding the same handler twice makes it
					// run twice.
					if ( _handlerDelegate == null && _eventHandlers != null )
					{
						_handlerDelegate = CtrlHandlerMethod;
						if ( !SetConsoleCtrlHandler( Marshal.GetFunctionPointerForDelegate( _handlerDelegate ), true ) )
						{
							// The error code is read straight after the failed call, before any
							// other call can overwrite the thread's last error.
							var ex = Marshal.GetLastWin32Error();
							// Clearing the field lets the next add attempt OS registration again.
							_handlerDelegate = null;
							throw new Win32Exception( ex );
						}
					}
				}
			}
			remove
			{
				lock ( _syncRoot )
				{
					// Removing a handler that was never attached leaves the list unchanged.
					_eventHandlers -= value;
					if ( _eventHandlers == null && _handlerDelegate != null )
					{
						// The pointer is built from the same delegate instance, so it matches the
						// one registered. The result is not checked, and the field is cleared
						// either way.
						SetConsoleCtrlHandler( Marshal.GetFunctionPointerForDelegate( _handlerDelegate ), false );
						_handlerDelegate = null;
					}
				}
			}
		}

		#endregion
	}
}
