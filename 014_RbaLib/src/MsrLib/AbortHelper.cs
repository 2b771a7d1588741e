using System;
using System.Threading;

namespace MsrLib
{
	/// <summary>
	/// Helper class that contains logic for graceful handling of aborted operations.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Abort is implemented in a user-specific way. It doesn't fit either thrown 
	/// exceptions or traditional method return values, as aborts should not require
	/// "noise" handling code. AbortHelper provides operation to check abort state,
	/// initiate abort, and also to stop the watchdog of an already initiated abort.
	/// </para>
	/// <para>
	/// AbortHelper keeps operating even after it is disposed; disposing only stops
	/// a running watchdog timer.
	/// </para>
	/// </remarks>
	class AbortHelper : IDisposable
	{
		/// <summary>
		/// The sign of the status carries the state: below None means abort pending, above None
		/// means abort received.
		/// </summary>
		private AbortStatus _abortStatus;
		private bool _operationTerminated = false;
		private System.Threading.Timer _watchdogTimer;

		/// <summary>
		/// Gets value that tells whether Abort request was initiated.
		/// </summary>
		public bool IsAbortRequested { get { return (AbortStatus != AbortStatus.None); } }

		/// <summary>
		/// true when Abort was requested, but pending.
		/// </summary>
		/// <remarks>
		/// IsAbortPending=true implies that Operation must be terminated when possible.
		/// Watchdog timer is running to detect this.
		/// </remarks>
		public bool IsAbortPending { get { return (_abortStatus < AbortStatus.None); } }

		/// <summary>
		/// true when Abort was received.
		/// </summary>
		public bool IsAborted { get { return (_abortStatus > AbortStatus.None); } }

		/// <summary>
		/// Gets abort status
		/// </summary>
		public AbortStatus AbortStatus { get { return _abortStatus; } }


		/// <summary>
		/// true when the operation was signalled as terminated.
		/// </summary>
		public bool IsOperationTerminated { get { return _operationTerminated; } }

		/// <summary>
		/// Marks the active operation as terminated.
		/// </summary>
		public void SetOperationTerminated()
		{
			_operationTerminated = true;
		}

		/// <summary>
		/// Starts a one-shot timer that invokes the callback after the given delay
		/// </summary>
		/// <param name="watchdog_cb"></param>
		/// <returns></returns>
		private bool StartWatchdog(TimerCallback watchdog_cb,int delay)
		{
			// start watchdog thread only once
			if (_watchdogTimer != null)
				return false;

			// One-shot timer: the due time is delay and the period is Infinite, so the callback
			// fires at most once; the helper itself is passed as its state.
			_watchdogTimer = new Timer(watchdog_cb, this, delay, Timeout.Infinite );
			return true;
		}

		/// <summary>
		/// Initiates abort on a high level.
		/// </summary>
		/// <remarks>
		/// Call this method to record abort intention and start the watchdog timer.
		/// </remarks>
		/// <param name="watchdog_cb">Callback that implements actual Abort sequence</param>
		/// <param name="delay">Delay between setting abort pending state and invoking watchdog callback</param>
		/// <returns>true when abort was initiated, false if not</returns>
		public bool InitiateAbort(TimerCallback watchdog_cb, int delay)
		{
			// The check and the set happen under one lock, so only the first of several concurrent
			// callers starts a watchdog; later callers get false.
			lock (this)
			{
				if (AbortStatus != AbortStatus.None)
					return false;

				_abortStatus = AbortStatus.AbortPending;
				// This call's result is ignored; once the status has left None this method cannot
				// be reached again, and StopWatchdog does not reset the status to None.
				StartWatchdog(watchdog_cb,delay);
				return true;
			}
		}

		/// <summary>
		/// Stops watchdog timer (if running) and marks abort as received.
		/// </summary>
		/// <returns>True if watchdog was stopped by this call</returns>
		public bool StopWatchdog()
		{
			lock (this)
			{
				// The status becomes AbortReceived even when no abort was initiated, so Dispose
				// also leaves IsAborted true and blocks any later InitiateAbort.
				_abortStatus = AbortStatus.AbortReceived;

				if (_watchdogTimer != null)
				{
					// Disposing the timer stops further callbacks, but it does not wait for a
					// callback that is already running.
					_watchdogTimer.Dispose();
					_watchdogTimer = null;
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Stops the watchdog.
		/// </summary>
		private void Reset()
		{
			StopWatchdog();
		}

		/// <summary>
		/// Dispose the object.
		/// </summary>
		/// <remarks>
		/// Implements IDisposable to stop any running watchdog timer.
		/// </remarks>
		public void Dispose()
		{
			Reset();
		}
	}
}
