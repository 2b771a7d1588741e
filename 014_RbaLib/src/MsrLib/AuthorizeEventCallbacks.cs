/*
 * Carries an authorize event from the device to the POS. The POS answers with ProcessAuthResponse,
 * which stores the host response and completes the event. On completion, the stored response goes
 * to the callback given at construction.
 */
using System;

namespace MsrLib
{
	/// <summary>
	/// Provides details for authorize event issued by IMsrDevice
	/// </summary>
	class AuthorizeEventCallbacks : MsrEventInternalCallbacks, IAuthorizeEventCallbacks
	{
		HostResponseData _hrd;
		ProcessAuthResponseCallback _cb;

		/// <summary>
		/// Public constructor for Authorize event from device to host
		/// </summary>
		public AuthorizeEventCallbacks(IMsrOperation ownerOperation, MsrLib.Logging.IMsrLogger logger, ProcessAuthResponseCallback parcb)
			: base(ownerOperation, logger,true)
		{
			_cb = parcb;
		}

		protected override void OnEventComplete()
		{
			base.OnEventComplete();
			// The callback runs only when the event really reached Complete, not on other terminal
			// states.
			if (EventState == MsrEventState.Complete)
				DoProcessAuthResponse(_hrd);
		}

		protected virtual void DoProcessAuthResponse(HostResponseData hrd)
		{
			_cb(hrd);
		}

		/// <summary>
		/// A plain completion without a host response is refused; it aborts the payment operation
		/// instead.
		/// </summary>
		public override void Complete()
		{
			_logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "Complete() called on IAuthorizeEventCallbacks object, aborting payment operation");
			Abort("POS did not properly respond to Authorize event");
		}

		public HostResponseData HostResponseData { get { return _hrd; } }

		public void ProcessAuthResponse(HostResponseData hrd)
		{
			lock (SyncRoot)
			{
				MsrEventState ces = EventState;
				// A response is accepted only while the event is Interrupted or Idle. Any other
				// state throws and leaves _hrd unchanged.
				if (ces == MsrEventState.Interrupted || ces == MsrEventState.Idle)
				{
					_hrd = hrd;
					_eventState = MsrEventState.Complete;
					TryRaiseEventComplete(null, ces);
				}
				else
					throw new InvalidOperationException("ProcessAuthResponse() called on invalid event state " + EventState.ToString());
			}
		}
	}
}
