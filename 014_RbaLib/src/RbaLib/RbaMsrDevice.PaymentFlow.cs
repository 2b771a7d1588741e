using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Bluetooth;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp;
using RbaLib.Upp.Enums;

using Timer = System.Threading.Timer;
using RbaLib.Upp.Emv;

namespace RbaLib
{
	/// <summary>
	/// Driver for the Ingenico RBA family of devices (DX8000, iUnplug)
	/// </summary>
	partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice {
	
		/// <summary>
		/// Initiate a card read or payment operation, as appropriate.
		/// </summary>
		protected override PaymentState BeginPayment(PaymentOptions p) {
			if (p == null)
				throw new ArgumentNullException("p");
			
			// Clear the payment state data
			_paymentType = UppPaymentType.UNKNOWN;
			_paymentOptions = p;
			ClearTransactionData();
			
			// HACK - forcing credit card modes
			_forceCardType = rbacfg_non_credit_enabled ? NO_FORCED_CARD_TYPE : 'B';
			
			// This returned object will be updated asynchronously
			_paymentState = new PaymentState();

			ExecuteDoBeginPayment(null);
			return _paymentState;
		}
		
		// Cancels the user input operation, if one was in progress
		private void KillUserInputOperation(object unused) {
			RbaUserInputOperation userInput = _currentUserInputOperation;
			if (userInput != null) {
				userInput.PostDeviceIdle();
			}
		}
		
		private void ExecuteDoBeginPayment(object unused) {
			try {
				// A pending user input operation keeps the line display as it is, unless the
				// caller chose otherwise, because ClearLinesOnStart is set only when it is still
				// null.
				if (_currentUserInputOperation != null) {
					// A user input operation (i.e., HOST1.TMS) was in progress. We will immediately
					// cancel it so that we can immediately start the payment operation.
					if (_paymentOptions.ClearLinesOnStart == null)
						_paymentOptions.ClearLinesOnStart = false;
				}
				
				// The kill is queued to run later, and the rest of the start continues on this
				// call.
				ScheduleApc("KillUserInputOperation", KillUserInputOperation);
				
				// We want to start from a clean slate. If we got artifacts left behind by
				// OnGuard (due to some kind of crash), we can end up with stuck message forms. This
				// is also necessary if a user input operation (i.e., HOST1) is in progress. This
				// is because 87.3 and 87.0 cause HOST1 to end, and instead return 21.4 "Form is active"
				// (for 87.3) or 21.1 "Fake transaction time limit reached" (for 87.0).
				UndoTemporaryChanges();
				
				DoBeginPayment(_paymentOptions);
			}
			catch (Exception ex) {
				LogMessage(MsrLogLevel.Error, "Error starting payment operation: {0}", ex);
				AbortRead(ex.Message);
			}
		}

		private static bool Is3301Response(string x) {
			return x.StartsWith("33.01.");
		}
		private static bool Is3309Response(string x) {
			return x.StartsWith("33.09.");
		}
		private static bool Is3308Response(string x) {
			return x.StartsWith("33.08");
		}
		
		// Sends a 33.01 request to fetch the device's current EMV status, returning the status payload if the format is correct.
		private string GetEmvStatusBits(string request) {
			// The reply has to start with "33.01.", and only a "33.01.0000" code with a long
			// enough status field is returned. Everything else yields null.
			string message = SendMessageWaitReply(request, DefaultTimeout, Is3301Response);
			if (message == null)
				return null;

			string[] tokens = message.Split(FS_array);
			if (tokens.Length < 2)
				return null;
			
			string retCode = tokens[0];
			if (retCode != "33.01.0000")
				return null;
			
			string statusBits = tokens[1];
			if (statusBits.Length < RbaPrompt_Declined)
				return null;
			
			return statusBits;
		}
		
		// Asks the device if there's a chip card inserted in the card reader
		private bool QueryChipCardInserted() {
			string statusBits = GetEmvStatusBits(StandardEmvStatusBitMessage);
			return statusBits != null && statusBits[2] == 'I';
		}
		
		// Asks the device if the chip card was removed early
		private bool QueryChipCardRemovedEarly() {
			string statusBits = GetEmvStatusBits(StandardEmvStatusBitMessage);
			return statusBits != null && statusBits[RbaPrompt_Approved] == 'R';
		}
		
		// Asks the device if the EMV stack is paused in such a way that we can send out
		// the 33.04 authorization response. This is a somewhat heavier check than the
		// above ones.
		private bool PrepareForQuickChipPause() {
			// A null result means the stack is not paused in a way that allows a 33.04 reply.
			return GetEmvStatusBits(QuickChipPauseStatusBitMessage) != null;
		}
		
		// This is where we construct the 87.0 **or** 87.3 input request message
		private void DoBeginPayment(PaymentOptions p) {
			_cardRemovalAction = CardRemovalAction.Ignore;
			// Nuke storage variables for 2 reasons:
			// 1. In case the device does not support all of the variables that this method puts
			//			 into the request message fields, they will otherwise carry over from the
			//			 previous form and could cause undefined behavior.
			// 2. GetLastProcessedPanAsync() wants to use the storage variables to construct a PaymentState object.
			ClearDeviceTransactionStateData();
			
			// A missing mode or amount is allowed only as a card-read check. It becomes a purchase
			// of 1.00, so that the device will accept the card.
			if (p.PaymentMode == PaymentMode.Unspecified || p.Amount == null) {
				// No payment mode or amount has been specified. In this case, we are only
				// going to perform a card read. This is used to verify that a customer's
				// card is still around at a register log screen or similar.
				if (p.EnableCardReadEvent) {
					if (p.PaymentMode == PaymentMode.Unspecified)
						p.PaymentMode = PaymentMode.Purchase;
					if (p.Amount == null)
						p.Amount = 1.00M;
				}
				else {
					CurrentOperation.FailOperation(MsrOperationResult.BadRequest, true, "PaymentMode and Amount must be specified if EnableCardReadEvent is false");
					return;
				}
			}
			// Card verification is run on the device as a purchase. Only the mode sent to the
			// device changes here.
			if (p.PaymentMode == PaymentMode.CardVerify) {
				p.PaymentMode = PaymentMode.Purchase;
			}
			// Set up any extra form paramters that were passed in
			UpdateFormElements(GetParameters(p.CustomFormParameters));
			
			bool clearLineDisplay;
			if (p.ClearLinesOnStart != null)
				clearLineDisplay = (bool) p.ClearLinesOnStart;
			else
				clearLineDisplay = (_currentUserInputOperation == null) || (p.DisplayLines != null && p.DisplayLines.Length != 0);

			// Set the original payment amount
			_paymentState.OriginalPaymentAmount = p.TenderAmount;
			_paymentState.PaymentMode = p.PaymentMode;

			// Keyed entry always uses the fake transaction path, even when fake-only mode is off.
			_fakeTransMode = (_fakeTransOnly || p.ForcedEntryMode == "keyed");
			if (_fakeTransMode) {
				if (clearLineDisplay)
					SoftReset(SoftResetType.ClearLineDisplay);
				if (!SetTransactionMode(p.PaymentMode))
					ThrowLastError("SetTransactionMode");
				if (!SetTransactionAmounts(p))
					ThrowLastError("SetTransactionAmounts");

				// Fake transactions always start immediately
				StartFakeTransaction(true);
			}
			else {
				// SetTransactionMode + SetTenderAmount don't work unless there's a transaction active.
				StartTransaction(clearLineDisplay);

				if (!SetTransactionMode(p.PaymentMode))
					ThrowLastError("SetTransactionMode");
				if (!SetTransactionAmounts(p))
					ThrowLastError("SetTransactionAmounts");
			}

			// Force card confirmation screen
			SetupForceCardType(p.ForceCardType);
			
			// Post to the perpetual notice, if applicable
			var displayLines = p.DisplayLines;
			if (displayLines != null && displayLines.Length != 0) {
				if (p.LineDisplayMode == LineDisplayMode.Scrolling)
					DisplayScrollingLines(displayLines, RequiresSetVariableResponse);
				else
					DisplayLines(displayLines, RequiresSetVariableResponse);
			}

			// If the operation fails or is cancelled, we use the default HardReset action, which exits the transaction state and returns
			// to advertising mode or idle state.
			_hardResetAction = HardResetAction.TransactionEnd_UserCancel;
		}
		
		private void StartTransaction(bool clearLineDisplay) {
			// If we're not accepting chip cards, and we have a card inserted, eject it and ask the
			// user to remove it before trying to start the transaction. This is necessary to get
			// the RBA to properly switch to the MSR D formfile.
			if (!_emvEnabled && QueryChipCardInserted()) {
				DisplayMsgForm(RbaPrompt_PleaseRemoveCard);
				WaitForCardRemoval();
			}
			
			// An already inserted card is continued where it is, with no reset. The HardReset
			// below would otherwise force it to be removed and inserted again.
			if (_emvEnabled && QueryChipCardInserted()) {
				// HACK:
				// This card is already inserted, send the 33.04.0000 device to continue the EMV stack
				// processing, so we don't need to eject and take in the card again. This check
				// will never catch processing-during-boot, since _cardInserted cannot be true
				// until we've completed initialization.
				SendMessage(TransactionInitiationMessage);
				OnCardInserted(false);
			}
			else {
				// We are going to have to take in a card, start the full transaction
				if (!HardReset(clearLineDisplay))
					ThrowLastError("HardReset");
				
				// QuickChip needs to restore contactless mode after the transaction is reset.
				EndDeferRestoreClessMode();
			}
		}
		
		/// <summary>
		/// Setup tendering and transaction amounts.
		/// The only reason this method exists to to re-use code between the chip and message-form driven
		/// transaction paths
		/// </summary>
		/// <param name="p">Information on the transaction to perform</param>
		private bool SetTransactionAmounts(PaymentOptions p) {
			if (p == null)
				throw new ArgumentNullException("p");
			
			// First, the tender amount
			if (!SetTenderAmount(p.TenderAmount)) {
				log.LogMessage(MsrLogLevel.Error, "SetTenderAmount failed!");
				return false;
			}
			if (!SendTenderAmount()) {
				log.LogMessage(MsrLogLevel.Error, "SendTenderAmount failed!");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Overridable handler for processing online responses that indicate a payment event
		/// </summary>
		protected override HostResponseStatus ProcessHostResponse(PaymentAuthorizeResponseData responseData) {
			// First, we want to check for a re-entrancy condition, which can occur when performing an operation such as
			// attempting to abort a read or transaction, and at the same time, a host response is received. We ignore responses
			// that arrive after the operation is completed, and log a message.
			if (CurrentOperation == null) {
				LogMessage(MsrLogLevel.Error, "Error: Host response received after the operation has terminated (possibly due to an abort).");
				return HostResponseStatus.OtherError;
			}
			HostResponseData responseToProcess = responseData.HostResponseData;
			// These fields are set before the MAC and referral checks, so they hold the last
			// response even when processing stops early.
			_approvedAmount = responseData.HostResponseData.ApprovedAmount;
			_wentOnline = true;

			// By default, we'll just exit transaction mode and go back to boot init or waiting for a new customer:
			// Hard reset always ends transaction mode.
			_hardResetAction = HardResetAction.TransactionEnd_Complete;

			if (responseToProcess.NewDisplayLines != null) {
				// Notes:
				// 1) In cases where the final offline approval code is displayed (ie. in fake transaction mode or timeout), this
				//    will overwrite what we displayed when we received the offline result.
				// 2) If we are in chip card mode, we will do this forms change, handle .... and then do ANOTHER forms change
				//    to the prompt the customer to remove their card. If their card is still inserted at the time of 33.09,
				//    this new forms change will immediately reset the device back to emv_00 and we will never see the result.
				SoftReset(SoftResetType.ClearLineDisplay);
				DisplayLines(responseToProcess.NewDisplayLines, RequiresSetVariableResponse);
			}

			// A failed MAC check stops the processing here: nothing is displayed for the result
			// and nothing is sent to the card.
			if (_sessionKeyManager != null) {
				// Verify any MAC
				if (!_sessionKeyManager.VerifyTransactionResponseMac(responseToProcess, _paymentState)) {
					// Well, we're in a big pickle now.
					return HostResponseStatus.Pending;
				}
			}
			// In chip mode the answer goes back to the EMV stack, and the swipe referral and
			// PaymentComplete steps below are skipped. Every path after the operation check
			// returns Pending, so completion is always reported later through events.
			if (emvMode) {
				ContinueChipPayment(responseToProcess);
				return HostResponseStatus.Pending;
			}

			// Check for swipe referral before finalizing approval.
			if (StartSwipeReferral(responseToProcess)) {
				return HostResponseStatus.Pending;
			}
			
			// PaymentComplete will determine if we need to wait for card removal or not
			PaymentComplete(responseToProcess);
			return HostResponseStatus.Pending;
		}
		
		private bool StartSwipeReferral(HostResponseData hrd) {
			// If a referral is already in progress (i.e., we got this authorization response from a
			// referral phone), or if the host is sending this response for some other reason, skip this.
			if (_referralResultAction != ReferralResultAction.None)
				return false;
			
			// If the payment or authorization is not in a state that requires a referral, also bypass this.
			RbaMsrDevicePaymentOperation paymentOperation = _paymentOperation;
			if (!paymentOperation.ShouldActivateReferralProcessing(hrd))
				return false;
			
			DisplayReferralResultMessage(hrd);
			
			// Perform the actual referral event.
			_referralResultAction = ReferralResultAction.ProcessAuthResponse;
			paymentOperation.RaiseReferralEvent(hrd);
			return true;
		}
		
		private void DisplayReferralResultMessage(HostResponseData hrd) {
			string referralMessage =
				hrd.AuthorizationResult == AuthorizationStatus.OnlineReferral
					? (hrd.Message ?? RbaPrompt_CallForAuth)
					: (hrd.AuthorizationResult == AuthorizationStatus.Offline)
						? RbaPrompt_PleaseWaitForCashier
						: RbaPrompt_HandCardToCashier;
			
			UpdateFormElements(new FormTextOverride("PROMPTLINE1", referralMessage, false));
		}
		
		protected override void ProcessReferralResult(PaymentAuthorizeResponseData hrd) {
			// Any other action aborts the operation, including a referral result that arrives when
			// no referral was started.
			if (_referralResultAction == ReferralResultAction.ProcessAuthResponse) {
				// Handle via the regular host-response handling path
				ProcessHostResponse(hrd);
			}
			else {
				AbortRead("Unexpected referral result" + _referralResultAction);
			}
		}

		private bool StartChipReferral(HostResponseData r) {
			// If a referral is already in progress (i.e., we got this authorization response from a
			// referral phone), or if the host is sending this response for some other reason, skip this.
			if (_referralResultAction != ReferralResultAction.None)
				return false;

			if (!_quickChipCapable) {
				// Only QuickChip-capable hardware can use this code path
				return false;
			}

			// If the payment or authorization is not in a state that requires a referral, also bypass this.
			RbaMsrDevicePaymentOperation paymentOperation = _paymentOperation;
			if (!paymentOperation.ShouldActivateReferralProcessing(r))
				return false;

			DisplayReferralResultMessage(r);

			// For EMV PassThru and QuickChip, there's no separate stage to defer.
			if (_quickchipPauseActive || !_cardInserted) {
				LogMessage(MsrLogLevel.Debug1, "Raising referral event for EMV contactless or QuickChip");
				// Perform the actual referral event.
				_referralResultAction = ReferralResultAction.ProcessAuthResponse;
				paymentOperation.RaiseReferralEvent(r);
				return true;
			}

			// At this point, we know that this is an EMV contact transaction. We cannot proceed with final
			// transaction processing until the customer removes his card.
			// Only raise this for a true online referral. In all other cases (LocalApproval, LocalDeny,
			// OnlineApproval, OnlineDeny) the operation is already concluded on the host's end, and we
			// should finish our end and then tell the user to retrieve the card.
			if (r.AuthorizationResult != AuthorizationStatus.OnlineReferral) {
				return false;
			}
			// The response is kept so the referral can be finished after the card is removed,
			// since the 33.09 handling is deferred until then.
			_referralResultAction = ReferralResultAction.EmvContactReferral;
			_emvReferralHrd = r;
			
			if (r.AuthorizationResult != AuthorizationStatus.OnlineReferral && !PrepareForQuickChipPause()) {
				AbortRead(@"Error sending 33.01 EMV pause message", MsrOperationResult.DriverError);
			}

			log.LogMessage(MsrLogLevel.Debug3, "Preparing EMV contact referral");
			// We need to stop the card event processing that occurs during the 33.09.
			// For contact EMV, setting this flag defers the 33.09 handling until after the card removal.
			_paymentState.QuickChipProcessing = true;

			// But then we send a 33.04 contact EMV response.
			// The AuthorizationResult should always be OnlineReferral here.
			if (r.AuthorizationResult == AuthorizationStatus.OnlineReferral)
				Send3304(r);
			else
				SendQuickChip3304();
			return true;
		}

		/// <summary>
		/// Reply to an EMV device event after getting an online response
		/// </summary>
		private void ContinueChipPayment(HostResponseData r) {
			// This path never sends a 33.04 to the device. Completion is reported straight away.
			if (_fake_online_emv) {
				// We're in HACK mode, simulate a 33.09 that we got done
				OnOperationEvent(CreatePaymentCompleteEvent());
				// A fabricated 33.09 means the next card removal would otherwise restart
				// processing. For an authorized EMV return with the card still inserted, the
				// removal is told to end the transaction instead, and the transaction state is
				// left alone here.
				if (_paymentOptions.PaymentMode == PaymentMode.Return && AuthorizeEmvRefunds && _cardInserted) {
					// We need to do this because we've fabricated a 33.09 which would otherwise result in the *next* card removal
					// restarting processing.
					_cardRemovalAction = CardRemovalAction.EndTransaction;
					return;
				}
				// Display success message if isn't already displayed
				if (r.IsApproved) {
					TryDisplayMultiSensoryTimeForm(_paymentState.PANMasked);
				}
				ExitTransactionState();
				return;
			}
			
			// Check first for referrals w/ chip data. These are not "signed" approvals, but "0073:Offline decline", which
			// still have cvm 3F2E32 (signature verified) although the signature was not actually recorded and no 33.09 response
			// will be forthcoming if we send a "continue" response. Although this seems to be used for "call your bank" responses
			// in terminal-to-terminal offline referral situations, it should still work for online referrals.
			if (StartChipReferral(r))
				return;

			if (_sigcapEnabled && r.SuppressSignaturePrompt) {
				LogMessage(MsrLogLevel.Verbose, "Will cancel signature prompt");
				_cancelSignaturePrompt = true;
			}

			if (_paymentState.QuickChipProcessing)
				ContinueQuickChipPayment(r);
			else
				Send3304(r);
		}

		private void Send3304(HostResponseData r) {
			List<ChipDataElement> chipDataToSerialize = GetResponseChipData(r);
			Send3304(chipDataToSerialize);
		}
		
		private void Send3304(List<ChipDataElement> chipDataToSerialize) {
			StringBuilder message = new StringBuilder();
			message.Append("33.04.0000" + FS).Append(RbaChipDataFormatter.FormatChipData(chipDataToSerialize));

			// At this point in the EMV stack, anything we do to the LCD will be bumped due to
			// a transaction state change, so don't bother with issuing DISPLAY_LINE commands.
			if (!SendMessage(message.ToString()))
				ThrowLastError("SendMessage(33.04)");
		}
		
		private List<ChipDataElement> GetResponseChipData(HostResponseData r) {
			// Parse the raw chip data from the server
			EmvTagData chipDataToSerialize = new EmvTagData(r.ChipData ?? new ChipData());
			
			// An offline result always gets the 4100 tag. The approval-code tags are added only
			// when it is approved.
			if (r.IsOffline) {
				chipDataToSerialize.AddElement(new ChipDataElement(4100, new byte[] { (byte) '0' }));
				if (r.IsApproved) {
					if (!r.IsRequestingChipApproval) {
						// Normal chip approval
						chipDataToSerialize.AddElement(new ChipDataElement(4113, new byte[] { (byte)'0', (byte)'0' }));
						// A tag 138 supplied by the host is kept. A default is added only when it
						// is missing.
						if (!chipDataToSerialize.ContainsTag(138)) {
							chipDataToSerialize.AddElement(ChipDataElement.CreateText(138, "00"));
						}
					}
					else if (r.IsRequestingChipApproval) {
						// Issuer referral
						chipDataToSerialize.AddElement(ChipDataElement.CreateText(138, "Z3"));
					}
				}
			}
			else if (r.AuthorizationResult == AuthorizationStatus.OnlineReferral) {
				ChipDataElement referralResponseCode;
				// Tag 138 is overwritten only when the host sent one. The 4113 tag is added for
				// every online referral.
				if (chipDataToSerialize.TryGetElement(138, out referralResponseCode)) {
					LogMessage(MsrLogLevel.Debug4, "Overwriting authorization response code value [{0}] with [01] due to referral", referralResponseCode.StringValue);
					chipDataToSerialize.AddElement(ChipDataElement.CreateText(138, "01")); // Refer to card issuer
				}
				chipDataToSerialize.AddElement(ChipDataElement.CreateText(4113, "01"));
			}
			else if (r.AuthorizationResult == AuthorizationStatus.OnlineDeclineInvalidPIN) {
				// The retry counter lives on the payment operation, so it counts across host
				// responses within one payment. The pre-increment means the first two invalid-PIN
				// declines add the retry tag and the third does not, which leaves the device to
				// end the PIN attempts.
				if (++_paymentOperation.InvalidPinRetries < 3) {
					// The RBA looks at this tag to determine if pin retry is allowed.
					chipDataToSerialize.AddElement(new ChipDataElement(4113, new byte[] { (byte)'5', (byte)'5' }));
				}
			}
			else if (r.AuthorizationResult == AuthorizationStatus.OnlineApproval && chipDataToSerialize.Count == 0 && _referralResultAction == ReferralResultAction.ProcessAuthResponse) {
				chipDataToSerialize.AddElement(ChipDataElement.CreateText(4113, "00"));
			}
			
			// Send back contactless specific chip data
			// EMV_RESPONSE - The 8A value is used to differentiate between declined and approved transactions
			if (!_cardInserted && _paymentState.PaymentMode == PaymentMode.Return) {
				bool found = false;
				foreach (var tag in chipDataToSerialize) {
					if (tag.TagId == 138) {
						found = true;
						break;
					}
				}
				// Add 8A value if not sent from host, but approved
				if (!found) {
					if (r.AuthorizationResult == AuthorizationStatus.LocalApproval || r.AuthorizationResult == AuthorizationStatus.OnlineApproval) {
						LogMessage(MsrLogLevel.Information, "Tag 8A is missing from an approved contactless return. Injecting to complete transaction.");
						chipDataToSerialize.AddElement(ChipDataElement.CreateText(138, "00"));
					}
				}
			}
			
			// The result is copied into a new list, so the caller can change it without touching
			// the tag set.
			return new List<ChipDataElement>(chipDataToSerialize.GetAllEmvTagData());
		}
		
		/// <summary>
		/// Determine if the ChipData indicates that a signature is required as the CVM for this transaction
		/// </summary>
		private bool IsSignatureCvm(ChipData cd) {
			// Check for one the standard tag
			string cvmResult = cd.GetStringValue(4098);
			// When the standard tag is present, its value alone decides the answer, and the raw
			// CVM bytes are not looked at.
			if (cvmResult != null) {
				return cvmResult == "1";
			}
			
			// Okay, maybe the 'cvm' value is present. This is what HTC would send in the 59.03 responses, and is also what
			// older Vital terminals used to send us.
			byte[] cvm = cd.GetRawValue(40756);
			if (cvm != null && cvm.Length != 0) {
				// Only the low six bits of the first CVM byte are compared, so the upper two bits
				// never affect the result. For example, 0x43 & 63 is 3, which counts as a
				// signature.
				byte ruleModel = (byte) (cvm[0] & 63);
				switch (ruleModel) {
				case 3:
				case 5:
					return true;
				}
				return ruleModel == 30;
			}
			
			return false;
		}

		private void ContinueQuickChipPayment(HostResponseData r) {
			bool isDecline = !r.IsApproved;
			// When a signature is needed, the complete event is held back and raised after the
			// signature is captured, not here.
			bool delayCompleteEvent = false;
			MsrOperationEventFields msrEvent = new MsrOperationEventFields();
			msrEvent.NotificationType = MsrEventNotificationType.OneWay;
			msrEvent.ChipData = _quickchipChipData;
			msrEvent.ChipMode = true;
			msrEvent.EntryMode = emvp_03.IsContactlessEmv ? "ricc" : "icc";

			// Should we get the signature?
			if (_sigcapEnabled && !isDecline && !r.SuppressSignaturePrompt && !_cancelSignaturePrompt && IsSignatureCvm(_quickchipChipData)) {
				LogMessage(MsrLogLevel.Information, "CVM indicates signature required, waiting for signature for QuickChip...");
				delayCompleteEvent = true;
			}

			// After the QuickChip reply, removing the card ends the transaction rather than
			// restarting processing.
			_cardRemovalAction = CardRemovalAction.EndTransaction;
			MsrEventUtil.FillAuthorizeResultEventFields(msrEvent, r);
			if (!delayCompleteEvent)
				OnOperationEvent(msrEvent);
			
			if (!isDecline) {
				if (!TryDisplayMultiSensoryTimeForm(_paymentState.PANMasked)) {
					SendMessage(BuildUpdateFormElementsCommand(new FormTextOverride("PROMPTLINE1", RbaPrompt_Approved)));
				}
			} else {
				SendMessage(BuildUpdateFormElementsCommand(new FormTextOverride("PROMPTLINE1", RbaPrompt_Declined)));
			}

			if (delayCompleteEvent) {
				// Yet SIGCAP is required.
				_paymentCompleteEventData = msrEvent;
				_displayApprovedScreenAfterSignature = true;
				DisplaySignaturePrompt();
			}
			else {
				// No SIGCAP required anymore
				if (!rbacfg_AlternateOnDemandMode) {
					HardReset(false);
				}
				ExitTransactionState();
			}
		}
		
		private bool DisplayScrollingLines(string[] lines, bool requireResponse) {
			if (lines != null && lines.Length != 0) {
				foreach (string line in lines) {
					// The first failure stops the loop and returns false, so later lines are not
					// sent.
					if (!SetVariable(requireResponse, RbaVar_ScrollingLine, line)) {
						return false;
					}
				}
			}
			return true;
		}

		private void DisplayLines(string[] lines, bool requireResponse) {
			DoDisplayLines(0, lines, requireResponse);
		}
		
		private void DoDisplayLines(int lineOffset, string[] lines, bool requireResponse) {
			if (lines != null && lines.Length != 0) {
				// Lines past the end of the display map are dropped without a message. A null
				// entry leaves that line as it is, and a failed line only logs a warning and does
				// not stop the rest.
				for (int i = 0, j = lineOffset; i < lines.Length && j < RbaVar_DisplayLineMap.Length; i++, j++) {
					if (lines[i] != null && !SetVariable(requireResponse, RbaVar_DisplayLineMap[j], lines[i]))
						log.LogMessage(MsrLogLevel.Warning, "SetVariable() for line {0} failed!", j);
				}
			}
		}

		/// <summary>
		/// Prepares the device for an 87.x card read request and sends it
		/// </summary>
		protected override void RequestRead(CardReadOptions options) {
			RestoreClessMode();
			string prompt = options.Prompt;
			// An empty prompt falls back to "3", which makes an 87.3 request.
			if (string.IsNullOrEmpty(prompt)) {
				prompt = "3";
			}

			// Base request
			StringBuilder cardReadRequest = new StringBuilder("87.");
			cardReadRequest.Append(prompt);
			cardReadRequest.Append(FS);
			if (!string.IsNullOrEmpty(options.FormName)) {
				cardReadRequest.Append(options.FormName);
			}
			cardReadRequest.Append(FS);
			cardReadRequest.Append(FS);
			
			// 1. Backwards compatible way of setting force entry mode
			if (options.ForcedEntryMode == "keyed") {
				// Keyed mode sends 'H' as the entry-mode flag. Every other value, including null,
				// gets 'M'.
				cardReadRequest.Append('H');
			}
			else {
				cardReadRequest.Append('M');
			}
			
			// Stopping the RBA first - bad device cannot handle 87.3 sent over 87.3 in process
			if (!SoftReset(SoftResetType.StopAction))
				ThrowLastError("SoftReset(SoftResetType.StopAction)");

			// Send the 87.3
			string message = cardReadRequest.ToString();
			if (!SendMessage(message)) {
				ThrowLastError("SendMessage(" + message + ")");
			}

			// Update the display lines, if any were given
			if (options.DisplayLines != null) {
				SoftReset(SoftResetType.ClearLineDisplay);
				DisplayLines(options.DisplayLines, RequiresSetVariableResponse);
			}
			
			// Allow card readers to customize the fields on the 87.3 prompt (the same way we can
			// do the fields on the 87.x prompt)
			if (options.CustomFormParameters != null) {
				UpdateFormElements(GetParameters(options.CustomFormParameters));
			}
		}

		/// <summary>
		/// Cancels a card read request
		/// </summary>
		protected override void CancelRequestRead() {
			if (!GotoIdleState())
				ThrowLastError("EnterAdvertisingMode");
		}
		
		protected override void CancelPayment() {
			// The lines get cleared when the transaction ends but only the *new* lines are displayed
			// on screen. Usually this doesn't matter, but when stopping a read operation and entering
			// transaction state, chip-and-pin cards need to be removed before the EMV stack starts
			// up correctly. When the lines are cleared (but replaced with nothing since the new form
			// we are displaying does not include any specific line items) we can get stuck in the
			// the special-case "quit.tms" form file. This hardreset restores back to the splash screen
			// before ending the transaction so that the EMV stack finds emv_00.tms available (to display
			// a ProvideCard message) when the transaction state is exited.
			// If no chip card was inserted at the time the transaction req is canceled then there's no
			// need for this version of HardReset().
			if (_cardInserted) {
				_ignoreOneReset = false;
				_hardResetAction = HardResetAction.GoToAdvertising;
				HardReset(false);
			}
			else {
				// Exit transaction state if we are, immediately displaying the splash screen
				if (!ExitTransactionState())
					ThrowLastError("ExitTransactionState");
				
				if (rbacfg_AlternateOnDemandMode && InTransaction) {
					DisplayMsgForm((RbaPrompt_TransactionCancelled));
				}
			}
		}
		
		private MsrOperationEventFields CreateFailureResult(MsrOperationResult res) {
			return CreateFailureResult(res, (string) null);
		}
		
		private MsrOperationEventFields CreateFailureResult(MsrOperationResult res, string errorMessage) {
			return new MsrOperationEventFields {
				ChipMode = emvMode,
				EventType = MsrEventType.OperationFailed,
				NotificationType = MsrEventNotificationType.OneWay,
				Result = res,
				ErrorMessage = errorMessage
			};
		}
		
		private MsrOperationEventFields CreateUserCancelResult() {
			var result = new MsrOperationEventFields();
			MsrEventUtil.FillPaymentCancelEventFields(logShim, _paymentState, result, PaymentCancelReason.UserCancel);
			return result;
		}
		
		private MsrOperationEventFields CreateBadSwipeResult() {
			var result = new MsrOperationEventFields();
			MsrEventUtil.FillPaymentFailedEventFields(logShim, _paymentState, result, MsrOperationResult.ReadError, true);
			return result;
		}
		
		private MsrOperationEventFields CreateUserCancelResult(string message) {
			var result = CreateUserCancelResult();
			result.ErrorMessage = message;
			return result;
		}
		
		/// <summary>
		/// This method must be run from a APC
		/// </summary>
		private MsrOperationEventFields CreateCardReadResult(string rawmsg) {
			string statusString;
			MsrEventType evType;
			MsrOperationResult result;

			// This is returned
			MsrOperationEventFields evfields = new MsrOperationEventFields();
			evfields.NotificationType = MsrEventNotificationType.OneWay;

			// Parse common data
			if (rawmsg.Length < 4) {
				// malformed format
				log.LogMessage(MsrLogLevel.Error, "Card read response is missing the status code");
				evfields.EventType = MsrEventType.OperationFailed;
				evfields.Result = MsrOperationResult.UnknownError;
				return evfields;
			}
			// Evaluate the status code
			switch(rawmsg[3]) {
			case '0':
				statusString = "Good Read";
				evType = MsrEventType.CardRead;
				result = MsrOperationResult.Success;
				break;
			case '1':
				statusString = "Bad Read";
				evType = MsrEventType.OperationFailed;
				result = MsrOperationResult.ReadError;
				break;
			case '2':
				statusString = "Cancelled";
				evType = MsrEventType.OperationFailed;
				result = MsrOperationResult.UserCancel;

				// A cancel resets the fake-transaction counter.
				_fakeTransDeathCounter = 0;
				break;
			case '3':
				statusString = "Button Pressed";
				evType = MsrEventType.KeyPressed;
				result = MsrOperationResult.Success;
				evfields.InputData = new SecuredString(rawmsg.Substring(4), SecurityMode.None);
				break;
			case '7':
				statusString = "Encryption Failed";
				evType = MsrEventType.OperationFailed;
				result = MsrOperationResult.SredEncryptionError;
				break;
			case '9':
				statusString = "Declined";
				evType = MsrEventType.OperationFailed;
				result = MsrOperationResult.DeviceError;
				break;
			default:
				statusString = "Unknown";
				evType = MsrEventType.OperationFailed;
				result = MsrOperationResult.UnknownError;
				break;
			}
			
			log.LogMessage(MsrLogLevel.Verbose, "Card read response has status code {0} which is '{1}' according to RBA docs and is interpreted as {2}",
				rawmsg[3], statusString, result);

			evfields.EventType = evType;
			evfields.Result = result;

			if (evType != MsrEventType.CardRead) {
				return evfields;
			}
			// At this point, we're expecting all of the pertinent card data tossed into the return values
			// However, we might be getting hand-keyed reads, and we don't want to treat those quite as
			// cardswipe reads
			bool handKeyedData = false;

			// Parse the card input mode
			int dptrStart = 4;
			// The card data begins after the status code and the entry-mode character, that is at
			// index 5.
			++dptrStart;
			if (rawmsg.Length < 5) {
				// No input mode character
				log.LogMessage(MsrLogLevel.Error, "Card read response is missing the input mode");
				evfields.EventType = MsrEventType.OperationFailed;
				evfields.Result = MsrOperationResult.UnknownError;
				return evfields;
			}
			switch(rawmsg[4]) {
			case 'M':
				evfields.EntryMode = "swiped";
				break;
			case 'C':
				evfields.EntryMode = "rfid";
				break;
			case 'H':
			case 'T':
				evfields.EntryMode = "keyed";
				handKeyedData = true;
				break;
			case 'S':
				// There is no card data for ICC card reads, since the card is left in the chip
				// card reader (ACR + ICC SAM).
				// However, we should return 'true' here since we got a valid read back from the device
				evfields.EntryMode = "icc";
				// Chip reads return here with no track data, since the card stays in the reader.
				return evfields;
			case 'E':
				evfields.EntryMode = "ricc";
				return evfields;
			}

			// The remaining data of the string is the card data
			string message;
			if (dptrStart >= rawmsg.Length || (message = rawmsg.Substring(dptrStart)).Length == 0) {
				LogMessage(MsrLogLevel.Error, "No track data included in the card read response");
				evfields.EventType = MsrEventType.OperationFailed;
				evfields.Result = MsrOperationResult.DeviceError;
				evfields.ErrorMessage = "No track data in card read response";
				return evfields;
			}

			string[] card_info_tokens = message.Split(FS_array);

			// B388 Simulated track-2 only crap.
			if (rawmsg[0] == '8' && card_info_tokens[0].Length > 0) {
				card_info_tokens = new string[] {"", card_info_tokens[0]};
			}
			
			// Query the encryption mode
			string encMode = GetVariable(RbaVar_23xEncryptionStatus, DefaultTimeout);
			log.LogMessage(MsrLogLevel.Verbose, "Encryption mode is {0} ({1})", encMode, DecodeEncryptionMode(encMode) ?? "Unknown");
			// The encryption mode is asked for on every read, and it decides how the tokens are
			// read.
			if (encMode == "2") {
				// Telium SRED requested. XXX: this translates to Ingenico Multi-Track SRED in RBA terms.
				evfields.MsrType = "ingenicorba";
				string rawSredStr = card_info_tokens[1];
				TeliumSredData sredData;
				try {
					sredData = TeliumUtil.ParseTeliumSredData(new StringScanner(rawSredStr), evfields, handKeyedData);
					// Data that is really keyed but reported as swiped is recognised by these
					// fixed values and marked as keyed.
					if (!sredData.manual && _manualEntryKludge &&
						sredData.serviceCode == "000" &&
						sredData.nameOnCard == "MANUAL ENTRY/") {
						LogMessage(MsrLogLevel.Verbose, "Detected manual-entry data misreported as swiped, correcting...");
						evfields.Track1Masked = null;
						evfields.EntryMode = "keyed";
						evfields.Track2Encrypted = "M" + evfields.Track2Encrypted;
					}
					if (_fakeTransMode) {
						// APA-1043
						SetSredMacData(_paymentState, sredData);
					}
				}
				catch (Exception ex) {
					LogMessage(MsrLogLevel.Error, "Unhandled exception in ParseTeliumSredData: {0}", ex);
					// A read ending in this pattern is reported as a track-1-only swipe and not as
					// a parse failure.
					if (rawSredStr.EndsWith("1B0000000")) {
						// COL-753: B388 simulated track2-only data has a special meaning to Telium devices
						LogMessage(MsrLogLevel.Error, "Looks like someone swiped a track1-only card");
						return CreateFailureResult(MsrOperationResult.ReadError, @"OnGuard requires track 2 but only track1 was read");
					}
					
					// Return a v3.0.x compatible response
					sredData = new TeliumSredData();
					sredData.errorMessage = ex.Message;
				}

				if (!sredData.Success) {
					return CreateFailureResult(MsrOperationResult.DriverError, "SRED parse failed: " + sredData.errorMessage);
				}

				return evfields;
			}
			else if (encMode == "11") {
				string[] track_ksn_splitter = card_info_tokens[2].Split(new char[] {':'});
				evfields.Track1Masked = card_info_tokens[0];
				evfields.Track2Masked = card_info_tokens[1];
				evfields.Encrypted = true;
				evfields.TrackKsn = track_ksn_splitter[0];
				evfields.TrackBothEncrypted = track_ksn_splitter[3];

				evfields.MsrType = "ingenicorba";
				evfields.EncryptionMode = EncryptionMode.TripleDES;
			} else if (card_info_tokens.Length >= 3) {
				// Since v1.0, we're now using a variable length string for tracks so the behavior here
				// is slightly different than the 3.0.x Telium drvier strategy of exactly 3 parts
				// RSA track data provided
				evfields.Encrypted = true;
				evfields.EncryptionMode = EncryptionMode.RSA;
				evfields.Track1Masked = card_info_tokens[0];
				evfields.Track2Masked = card_info_tokens[1];

				string sredData = card_info_tokens[2];
				int splitPos = sredData.IndexOf(':');
				if (splitPos >= 0) {
					evfields.TrackKsn = sredData.Substring(splitPos + 1);
					evfields.TrackBothEncrypted = sredData.Substring(0, splitPos);
				}
				else {
					evfields.TrackBothEncrypted = sredData;
					// With no separator, the device key ID is used as the KSN.
					evfields.TrackKsn = keyId;
				}
			}
			else {
				// plaintext data provided
				// Track 1
				if (card_info_tokens.Length >= 1 && card_info_tokens[0].Length > 0)
					evfields.Track1 = (SecretString) Encoding.ASCII.GetBytes(card_info_tokens[0]);
				// Track 2
				if (card_info_tokens.Length > 1 && card_info_tokens[1].Length > 0)
					evfields.Track2 = (SecretString) Encoding.ASCII.GetBytes(card_info_tokens[1]);
				// If there's no track data, something very wrong happened
				if (evfields.Track1 == null && evfields.Track2 == null) {
					LogMessage(MsrLogLevel.Error, "No track data included in the card read response");
					evfields.EventType = MsrEventType.OperationFailed;
					evfields.Result = MsrOperationResult.DeviceError;
					evfields.ErrorMessage = "No track data in card read response";
					return evfields;
				}
			}

			return evfields;
		}
		
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification="VSTS: #4911811")]
		private WaitCallback GetDeviceMessageHandler(string message) {
			// Routing uses the first two characters. Shorter messages and unknown codes return
			// null, which means there is no handler.
			if (message.Length < 2)
				return null;
			
			switch (message[0]) {
			case '0':
				switch (message[1]) {
				case '4':
					return Handle04Response;
				case '9':
					return Handle09Message;
				}
				break;
			case '1':
				switch (message[1]) {
				case '0':
					return HardResetCallback;
				case '1':
					return Handle11Response;
				case '9':
					// Undocumented DX5000 message: "1902 Reset HRS and TCP"
					// We don't really know what this means or what effect it might have,
					// but it certainly doens't make any sense to prompt the user for a value.
					return Handler_19x;
				}
				break;
			case '2':
				switch (message[1]) {
				case '0':
					return SigCapResponseCallback;
				case '1':
				case '7':
					// Data entry, from either 56.1 or 56.7. Since they are almost identical (48.1 is two fields smaller than
					// 48.7) there is no need to operate on them differently.
					
					// Spelunking in the transtar assembly tells us that on F2 (cancel), 48.7 has different output which indicates
					// more information: 
					// 1) Key not supported: '1' (N.B. according to Ingenico docs, this may never happen)
					// 2) Operator stop: '2'
					// 3) Invalid input: '3'
					// 4) Timeout: '4'
					return DataEntryResponseCallback;
				case '3':
					return CardReadResponseCallback;
				case '4':
					return FormResponseCallback;
				case '5':
					return TcResponseCallback;
				}
				break;
			case '3':
				switch (message[1]) {
				case '3':
					// A 33.x chip message needs at least five characters, since it carries a
					// sub-code.
					if (message.Length < 5)
						return null;
					return ChipMessageCallback;
				}
				break;
			case '5':
				switch (message[1]) {
				case '0':
					return AuthorizeCallback;
				}
				break;
			case '8':
				switch (message[1]) {
				case '6':
					return Handler_86x;
				case '7':
					return CardReadResponseCallback;
				}
				break;
			}
			return null;
		}
		
		// Convenience function
		private bool AbortRead(string message) {
			return AbortRead(message, MsrOperationResult.DriverError);
		}

		// Convenience function
		private bool AbortRead(string message, MsrOperationResult result) {
			return AbortRead(CreateFailureResult(result, message));
		}
		
		// Aborts the current message-handling operation due to some unexpected error, posting a
		// suitable OperationFailed notification.
		private bool AbortRead(MsrOperationEventFields f) {
			log.LogMessage(MsrLogLevel.Warning, (f.ErrorMessage ?? "Unspecified error") + ", aborting transaction");

			// The failure event is posted before the cancel, so the caller is told even if the
			// cancel throws. An exception from the cancel is logged and swallowed, and this always
			// returns true.
			OnOperationEvent(f);
			try {
				// If the error is fatal, no event will be posted notifying the user callback of the error.
				// However, although CancelPayment() is already calling User event posting when
				// neccessary, we are choosing to error on the side of too many user notification
				// events because the user code should already be written to tolerate it.
				CancelPayment();
			} catch (Exception ex) {
				log.LogMessage(MsrLogLevel.Critical, "CancelTransaction() failure while aborting read: {0}", ex);
			}
			return true;
		}

		// This handler may get called from a background thread in certain cases due to the way the command handlers
		// are posted. Ensure that any background thread errors are properly killed, but logged.
		private void Handle23xResponse(object message) {
			// Exceptions are caught here because this can run on a background thread, where an
			// uncaught exception would end the process.
			try {
				Handle23xResponse((string) message);
			}
			catch (Exception ex) {
				log.LogMessage(MsrLogLevel.Critical, "Internal error in Handle23xResponse() request: {0}", ex);
			}
		}
	}
}
