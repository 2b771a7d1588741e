/*
 * Adapts a HidCardReader to the MsrLib driver base, turning stripe events into operation events.
 * BeginPayment records the payment options and resets the request flags. A swipe that arrives
 * while an operation is current becomes a card read, or during a payment an Authorize request,
 * optionally preceded by an informational CardRead whose completion callback issues the Authorize.
 * Host responses and cancellation clear _inPayment and finish the operation. Swipe handling and
 * posted dispatch work share one lock, so they never run at the same time.
 */
using System;
using MsrLib;
using MsrLib.Logging;

namespace SimpleMsrLib
{
	internal class SimpleMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver
	{
		private HidCardReader dev;

		private bool _inPayment;

		private bool _requestedRead;

		private bool _requestedAuthorize;

		private PaymentOptions trans;

		private PaymentState _paymentState;

		/// <summary>
		/// The lock shared by swipe handling and PostToDispatchThread.
		/// </summary>
		private readonly object _dispatchSyncRoot = new object();

		public override string DevicePath => dev.HidDevice.DevicePath;

		public override bool KeysNeeded => false;

		public SimpleMsrDevice(HidCardReader dev, MsrDeviceCreateParams cp)
			: base(cp)
		{
			this.dev = dev;
			// Removal is forwarded as OnDeviceRemoved for the driver's whole lifetime, while swipe
			// events are hooked only between DeviceAttached and DeviceDetached.
			dev.Owner = this;
			dev.ReaderRemoved += dev_ReaderRemoved;
		}

		private void dev_ReaderRemoved(object sender, EventArgs e)
		{
			OnDeviceRemoved();
		}

		protected override PaymentState BeginPayment(PaymentOptions trans)
		{
			// Resets both request flags, so a swipe in this payment can request authorization
			// once; the final amount starts as the tender amount.
			_inPayment = true;
			_requestedRead = false;
			_requestedAuthorize = false;
			_paymentState = new PaymentState();
			_paymentState.PaymentMode = trans.PaymentMode;
			_paymentState.FinalPaymentAmount = trans.TenderAmount;
			this.trans = trans;
			return _paymentState;
		}

		protected override void CancelPayment()
		{
			_inPayment = false;
			SetOperationComplete();
		}

		protected override void RequestRead(CardReadOptions options)
		{
			_requestedRead = true;
		}

		protected override void CancelRequestRead()
		{
			// Cancelling a read ends the whole payment too, through CancelPayment.
			CancelPayment();
		}

		protected override HostResponseStatus ProcessHostResponse(PaymentAuthorizeResponseData responseData)
		{
			HostResponseData hostResponseData = responseData.HostResponseData;
			MsrDevicePaymentOperation operation = responseData.Operation;
			// A referral returns Pending without finishing the payment; ProcessReferralResult
			// later completes it through the same DoProcessHostResponse path.
			if (operation.ShouldActivateReferralProcessing(hostResponseData))
			{
				operation.RaiseReferralEvent(hostResponseData);
				return HostResponseStatus.Pending;
			}
			DoProcessHostResponse(hostResponseData);
			return HostResponseStatus.Success;
		}

		protected override void ProcessReferralResult(PaymentAuthorizeResponseData hrd)
		{
			DoProcessHostResponse(hrd.HostResponseData);
		}

		protected override bool IsForcedEntryModeSupported(string entryMode)
		{
			// Accepts only no forced mode (null or empty) or "keyed"; for example, "swiped"
			// returns false.
			if (!string.IsNullOrEmpty(entryMode) && !(entryMode == "keyed"))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Ends the payment by copying the approval results into the payment state and raising a
		/// payment-complete event marked OperationComplete.
		/// </summary>
		private void DoProcessHostResponse(HostResponseData result)
		{
			_inPayment = false;
			_paymentState.ApprovedAmount = result.ApprovedAmount;
			_paymentState.ApprovalCode = result.ApprovalCode;
			MsrOperationEventFields msrOperationEventFields = new MsrOperationEventFields();
			MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, msrOperationEventFields);
			msrOperationEventFields.OperationComplete = true;
			OnOperationEvent(msrOperationEventFields);
		}

		public override MsrDeviceFeatureStatus GetFeatureStatus(MsrDeviceFeature feature)
		{
			switch (feature)
			{
			case MsrDeviceFeature.SigCap:
				return MsrDeviceFeatureStatus.NotSupported;
			case MsrDeviceFeature.UnsolicitedReads:
				return MsrDeviceFeatureStatus.Supported;
			case MsrDeviceFeature.ReferralEvent:
				return MsrDeviceFeatureStatus.Supported;
			default:
				return MsrDeviceFeatureStatus.Unknown;
			}
		}

		public override void PreInitialize()
		{
			dev.EstablishLink();
		}

		public override void GetIdentity(MsrDeviceProperties identity)
		{
			identity.Driver = "simple";
			identity.AppSerialNumber = dev.GetSerialNumber();
		}

		public override void Initialize(bool laneOpen)
		{
		}

		protected override bool LoadKeys(HostResponseData result)
		{
			throw new NotSupportedException();
		}

		protected override bool BeginKeyExchange(bool force)
		{
			throw new NotSupportedException();
		}

		public override void DeviceAttached()
		{
			dev.CardSwiped += dev_CardSwiped;
			base.DeviceAttached();
		}

		public override void DeviceDetached()
		{
			dev.CardSwiped -= dev_CardSwiped;
			base.DeviceDetached();
		}

		private void dev_CardSwiped(object sender, CardSwipedEventArgs e)
		{
			lock (_dispatchSyncRoot)
			{
				// Swipes that arrive with no current operation are dropped.
				if (base.CurrentOperation != null)
				{
					HandleCardSwipe(e);
				}
			}
		}

		private void HandleCardSwipe(CardSwipedEventArgs e)
		{
			// The flag is read once, so every branch below sees the same value.
			bool inPayment = _inPayment;
			MsrOperationEventFields msrOperationEventFields = new MsrOperationEventFields();
			// An invalid read reports ReadError and completes the operation, even during a
			// payment.
			if (!IsValidCardRead(e))
			{
				msrOperationEventFields.EventType = MsrEventType.OperationFailed;
				msrOperationEventFields.NotificationType = MsrEventNotificationType.OneWay;
				msrOperationEventFields.Result = MsrOperationResult.ReadError;
				OnOperationEvent(msrOperationEventFields);
				SetOperationComplete();
				return;
			}
			if (inPayment)
			{
				// Only the first valid swipe in a payment requests authorization; later swipes are
				// ignored until BeginPayment resets the flag.
				if (_requestedAuthorize)
				{
					return;
				}
				_requestedAuthorize = true;
				msrOperationEventFields.EventType = MsrEventType.Authorize;
				msrOperationEventFields.NotificationType = MsrEventNotificationType.ResponseRequired;
				msrOperationEventFields.TransactionAmount = trans.TenderAmount;
			}
			else
			{
				msrOperationEventFields.EventType = MsrEventType.CardRead;
				msrOperationEventFields.NotificationType = MsrEventNotificationType.OneWay;
				msrOperationEventFields.Result = MsrOperationResult.Success;
			}
			msrOperationEventFields.Encrypted = e.Encrypted;
			if (e.Encrypted)
			{
				switch (e.EncryptionMode)
				{
				case EncryptionMode.AES:
					msrOperationEventFields.EncryptionMode = "aes";
					break;
				case EncryptionMode.TripleDES:
					msrOperationEventFields.EncryptionMode = "tdes";
					break;
				default:
					msrOperationEventFields.EncryptionMode = e.EncryptionMode.ToString();
					break;
				}
			}
			msrOperationEventFields.AvsStreet = e.AvsStreet;
			msrOperationEventFields.AvsZip = e.AvsZip;
			if (e.IsManualInput)
			{
				msrOperationEventFields.EntryMode = "keyed";
				if (inPayment)
				{
					_paymentState.CardEntryMode = CardEntryMode.keyed;
				}
			}
			else
			{
				msrOperationEventFields.EntryMode = "swiped";
				if (inPayment)
				{
					_paymentState.CardEntryMode = CardEntryMode.swiped;
				}
			}
			msrOperationEventFields.TrackKsn = e.Ksn;
			if (e.Track1 != null)
			{
				msrOperationEventFields.Track1 = (SecretString)System.Text.Encoding.ASCII.GetBytes(e.Track1);
			}
			msrOperationEventFields.Track1Encrypted = e.Track1Encrypted;
			msrOperationEventFields.Track1Masked = e.Track1Masked;
			msrOperationEventFields.Track1PlaintextLength = e.Track1PlaintextLength;
			if (e.Track2 != null)
			{
				msrOperationEventFields.Track2 = (SecretString)System.Text.Encoding.ASCII.GetBytes(e.Track2);
			}
			msrOperationEventFields.Track2Encrypted = e.Track2Encrypted;
			msrOperationEventFields.Track2Masked = e.Track2Masked;
			msrOperationEventFields.Track2PlaintextLength = e.Track2PlaintextLength;
			msrOperationEventFields.Track3 = e.Track3;
			msrOperationEventFields.TrackBothEncrypted = e.TrackBothEncrypted;
			// With EnableCardReadEvent the Authorize is deferred: an informational CardRead goes
			// out first, and cb_EventComplete sends the Authorize afterwards.
			if (inPayment && trans.EnableCardReadEvent)
			{
				RaisePaymentCardReadEvent(msrOperationEventFields);
			}
			else
			{
				OnOperationEvent(msrOperationEventFields);
			}
			// A requested read finishes after one card; unsolicited reads, with no RequestRead,
			// leave the operation open.
			if (!inPayment && _requestedRead)
			{
				_requestedRead = false;
				SetOperationComplete();
			}
		}

		private void RaisePaymentCardReadEvent(MsrOperationEventFields f)
		{
			CardReadEventCallbacks cardReadEventCallbacks = new CardReadEventCallbacks(base.CurrentOperation, logShim);
			// The fields object travels as UserData so the completion callback can reuse it for
			// the Authorize event.
			cardReadEventCallbacks.UserData = f;
			cardReadEventCallbacks.EventComplete += cb_EventComplete;
			f.EventCallbacks = cardReadEventCallbacks;
			f.EventType = MsrEventType.CardRead;
			f.NotificationType = MsrEventNotificationType.Informational;
			OnOperationEvent(f);
		}

		private void cb_EventComplete(MsrEventInternalCallbacks eventCallbacks)
		{
			CardReadEventCallbacks cardReadCallbacks = (CardReadEventCallbacks)eventCallbacks;
			// If the event did not reach Complete, no Authorize is sent.
			if (cardReadCallbacks.EventState != MsrEventState.Complete)
			{
				return;
			}
			PaymentOptions newPaymentOptions = cardReadCallbacks.NewPaymentOptions;
			// A missing or zero amount keeps the current tender. For example, a tender of 10.00
			// and a new amount of 12.50 updates both trans and the final amount to 12.50, and the
			// Authorize then carries 12.50.
			if (newPaymentOptions != null && newPaymentOptions.TenderAmount != decimal.Zero)
			{
				if (newPaymentOptions.TenderAmount != trans.TenderAmount)
				{
					LogMessage(MsrLogLevel.Verbose, "Updating tender amount to {0:C}", newPaymentOptions.TenderAmount);
					_paymentState.FinalPaymentAmount = trans.TenderAmount = newPaymentOptions.TenderAmount;
				}
			}
			MsrOperationEventFields msrOperationEventFields = (MsrOperationEventFields)cardReadCallbacks.UserData;
			msrOperationEventFields.EventCallbacks = null;
			msrOperationEventFields.EventType = MsrEventType.Authorize;
			msrOperationEventFields.NotificationType = MsrEventNotificationType.ResponseRequired;
			msrOperationEventFields.TransactionAmount = trans.TenderAmount;
			OnOperationEvent(msrOperationEventFields);
		}

		public override void Dispose()
		{
			dev.Dispose();
			base.Dispose();
		}

		protected override void PostToDispatchThread(DispatchType dt, Action a)
		{
			// Runs the action synchronously on the calling thread under the swipe lock rather than
			// handing it to another thread.
			lock (_dispatchSyncRoot)
			{
				a();
			}
		}

		/// <summary>
		/// Manual entries pass. Swipes need plaintext track 2, or an encrypted track 2 together
		/// with its masked form; for example, an encrypted track 2 with no masked form fails.
		/// </summary>
		private static bool IsValidCardRead(CardSwipedEventArgs e)
		{
			if (e == null)
			{
				return false;
			}
			if (e.IsManualInput)
			{
				return true;
			}
			if (e.Track2 == null)
			{
				if (e.Track2Encrypted != null)
				{
					return e.Track2Masked != null;
				}
				return false;
			}
			return true;
		}
	}
}
