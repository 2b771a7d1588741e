using System;
using System.Linq;

namespace MsrLib
{
	/// <summary>
	/// Callbacks for a card-read event that can be completed by handing over replacement payment
	/// options.
	/// </summary>
	internal class CardReadEventCallbacks : MsrEventInternalCallbacks, ICardReadEventCallbacks
	{
		public CardReadEventCallbacks(IMsrOperation ownerOperation, Logging.IMsrLogger logger)
			: base(ownerOperation, logger, true)
		{
		}

		private PaymentOptions _newPaymentOptions;

		public void UpdatePaymentOptions(PaymentOptions options)
		{
			lock (SyncRoot)
			{
				// If we have a new PaymentOptions block (generally we won't, if we are cancelling the operation), we
				// do a lightweight validation of it first to detect unsupported settings, in order to help prevent
				// the device from aborting with an error code.
				if (options != null && _operation != null)
				{
					if (!_operation.DeviceInstance.IsValidationModeSupported(options.ValidationMode))
					{
						string err = string.Format("Requested Validation mode not supported on this device, mode: {0}", options.ValidationMode.ToString());
						this.Abort(err);
						throw new MsrFailureException(err, MsrOperationResult.NotSupported);
					}
				}

				var state = this.EventState;
				// Only an interrupted or pending event can be completed; any other state throws,
				// so a second call after completion fails.
				if (state == MsrEventState.Interrupted || state == MsrEventState.Pending)
				{
					_newPaymentOptions = options;
					// The state is set to Complete before raising the event so handlers already
					// see the completed state.
					this._eventState = MsrEventState.Complete;
					TryRaiseEventComplete(null, state);
				}
				else
					throw new InvalidOperationException("UpdatePaymentOptions() called on invalid event state " + this.EventState.ToString());
			}
		}

		public PaymentOptions NewPaymentOptions
		{
			get { return _newPaymentOptions; }
		}

		public object UserData;
	}
}
