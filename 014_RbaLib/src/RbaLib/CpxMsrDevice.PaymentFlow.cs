using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using MsrLib;
using MsrLib.Logging;

using Atom = MsrLib.Atom;

namespace RbaLib
{
    partial class CpxMsrDevice
		: MsrDeviceDriverBase,
		  IMsrDeviceDriver,
		  IArgvBuilderVariableProvider
	{
		void CpxIdleThread()
		{
			CpxScriptCommand[] idleScript = _configuration.Idle.IdleScript;

			// An empty idle script would make the index wrap below fail, so the thread exits at
			// once.
			if (idleScript.Length == 0)
			{
				// There are no idle commands, so just let this thread end
				return ;
			}

			var loopThreadWaits = new WaitHandle[] { _shutdownSignal, _idleEnabled };
			// stuff to wait on before sending idle commands
			var sendCommandWaits = new WaitHandle[] { _shutdownSignal, _deviceLock };
			var delayCommandWaits = new WaitHandle[] { _shutdownSignal, _idleDisabled };
			int idleScriptIndex = 0;

			// WaitAny returns the lowest signalled index, so a shutdown wins over an idle signal
			// that is set at the same time. Index 1 means idle is enabled.
			while (WaitHandle.WaitAny(loopThreadWaits) == 1)
			{
				var whichEvent = WaitHandle.WaitAny(sendCommandWaits);

				if (whichEvent == 0)
				{
					// we're shutting down, so break out of infinite loop
					break;
				}
				// otherwise we own the lock on the device

				if (_lastOwner != DeviceOwner.IdleThread)
				{
					if (_keysNeeded)
					{
						RaiseKeysRequired();
					}

					_lastOwner = DeviceOwner.IdleThread;

					// cancel outstanding commands and ...
					try
					{
						if (!CancelCurrentCommand())
						{
							log.LogMessage(MsrLogLevel.Error, "Idle: error sending cancel command");
						}
					}
					catch (Exception e)
					{
						log.LogMessage(MsrLogLevel.Error, "Idle: failed to cancel pending: {0}", e);
					}

					// ... stop any EMV session that is underway
					try
					{
						if (!CloseEmvSession())
						{
							log.LogMessage(MsrLogLevel.Error, "Idle: error terminating EMV session");
						}
					}
					catch (Exception e)
					{
						log.LogMessage(MsrLogLevel.Error, "Idle: failed to terminate EMV session: {0}", e);
					}

					// n.b. No need to reset _scriptState to Ready, because this
					// runs in the idle loop, not in the background script loop
					try
					{
						if (!CancelSmartCardCommand())
						{
							log.LogMessage(MsrLogLevel.Error, "Idle: error sending SC cancel command");
						}
					}
					catch (Exception e)
					{
						log.LogMessage(MsrLogLevel.Error, "Idle: failed to cancel SC: {0}", e);
					}
				}

				// select which command to send, and advance to the next command
				// for the next execution round
				var idleCommandIndex = idleScriptIndex++;
				if (idleScriptIndex == idleScript.Length)
					idleScriptIndex = 0;
				var cmd = idleScript[idleCommandIndex];

				try
				{
					if (!ExecuteScriptCommand(cmd))
					{
						log.LogMessage(MsrLogLevel.Error, "Idle: error sending command at index {0} ('{1}')", idleCommandIndex, cmd.Command);
					}
				}
				catch (Exception e)
				{
					log.LogMessage(MsrLogLevel.Error, "Idle: cmd at index {0} ('{1}') failed: {2}", idleCommandIndex, cmd.Command, e);
				}

				// The mutex is released before the delay, so other owners can take the device
				// while the idle thread waits.
				_deviceLock.ReleaseMutex();

				// The wait ends early when shutdown is signalled (exit) or when idle is disabled
				// (the next round then blocks on _idleEnabled). A timeout means the command's
				// Duration has passed.
				if (WaitHandle.WaitAny(delayCommandWaits, cmd.Duration, false) == 0)
				{
					break;
				}
			}
		}

		// called from script_thread_loop when _inReadState is true, to prepare device for card swipe/insert
		void RunReadScript()
		{
			ReadConfiguration read = _configuration.Read;
			// Read attempt 0 runs TryScript. Attempts from 1 up to RetryLimit - 1 run RetryScript.
			// From RetryLimit on, FailScript runs. For example, with RetryLimit 3, attempts 1 and
			// 2 retry and attempt 3 fails.
			if (_readAttempts == 0)
			{
				RunBackgroundScript("TryScript", read.TryScript);
			}
			else if (_readAttempts < read.RetryLimit)
			{
				RunBackgroundScript("RetryScript", read.RetryScript);
			}
			else
			{
				RunBackgroundScript("FailScript", read.FailScript);
			}
		}

		protected override PaymentState BeginPayment(PaymentOptions trans)
		{
			GrabDevice(DeviceOwner.MainObject);
			try
			{
				if (!CancelCurrentCommand())
					throw new MsrFailureException("Cancel command failed!");

				if (_emvSessionOpen)
					CloseEmvSession();

				ResetTransState();
				_paymentState = new PaymentState();
				_paymentState.MerchantId = MerchantId;
				_paymentState.TerminalId = TerminalId;
				_paymentState.OriginalPaymentAmount = trans.TenderAmount;

				// When TotalDue is not given, the tender amount is taken as the whole amount due.
				// PaymentComplete compares the net tender against this value.
				_origAmountDue = trans.TotalDue ?? trans.TenderAmount;
				_origPaymentAmount = trans.TenderAmount;
				_finalPaymentAmount = _origPaymentAmount;

				_paymentMode = trans.PaymentMode;
				if (_paymentMode == PaymentMode.Unspecified)
					_paymentMode = PaymentMode.Purchase;
				_paymentState.PaymentMode = _paymentMode; ;

				_language = _configuration.B2ConfigObject.Terminal.MerchantLanguage;

				// This must be set before RunReadScript, because the script loop prepares the
				// device for a read only while _inReadState is true.
				_inReadState = true;
				RunReadScript();

				return _paymentState;
			}
			finally
			{
				// The device is released even when the cancel fails and throws, so the idle thread
				// is not locked out.
				ReleaseDevice();
			}
		}

		// NOTE: this should be called only from the script thread
		void SetPaymentLanguage(ZalroNo.TxnObject.Language lang)
		{
			_language = lang;
			_paymentState.Language = GetLanguageCode(lang);
		}

		protected override void CancelPayment()
		{
			TerminatePayment(null);
		}

		void TerminatePayment(MsrInputEventFields eventFields)
		{
			TerminatePayment(eventFields, null);
		}

		void TerminatePayment(MsrInputEventFields eventFields, CpxScriptCommand[] commandList)
		{
			_inReadState = false;

			// The failure is saved while authorizing, so DoProcessAuthResponse can report it when
			// the host reply arrives, instead of continuing the payment.
			if (_authorizing)
				_failureDuringAuthorization = eventFields;

			// this will abort a pending read/write to smart card when we start the
			// termination script!
			_cancelPayment.Set();

			if (eventFields != null)
				RaisePaymentInput(eventFields);

			var commands = new List<CpxScriptCommand>();
			commands.Add(new CpxScriptCommand(0, "SC.12")); // stop a smart card script, if there is one
			if (_emvSessionOpen)
			{
				commands.Add(new CpxScriptCommand(0, "EMV.STOP_TRANSACTION\u001C00")); // reset online state
				commands.Add(new CpxScriptCommand(0, "EMV.CLOSE_SESSION"));
			}
			// flush remaining commands in script; queued commands
			// otherwise will run after the termination script and override what
			// it does
			if (commandList != null && commandList.Length != 0)
			{
				// Queued commands are kept only up to the first IDLE or ENDTRANS, because anything
				// after that would undo the termination script.
				foreach (CpxScriptCommand scc in commandList)
				{
					string command = GetCommandType(scc.Command);
					if (command == "IDLE" || command == "ENDTRANS")
						break;
					commands.Add(scc);
				}
			}

			// With the card still inserted, the script ends in a removal prompt instead of IDLE.
			if (_cardInserted && _configuration.PesterForCardRemoval)
			{
				_removeCardReason = RemoveCardReason.TransactionEnd;
				CpxScriptCommand[] cmds = CreatePromptForCardRemovalScript(
					CpxBlankLine,
					GetCpxText(ZalroNo.Message.PINPadMessageID.REMOVE_CARD),
					CpxBlankLine,
					CpxBlankLine
				);
				commands.AddRange(cmds);
			}
			else
			{
				commands.Add(new CpxScriptCommand(0, "IDLE"));
			}

			RunBackgroundScript("TerminatePaymentScript", commands.ToArray());
		}

		protected override void RequestRead(CardReadOptions options)
		{
			this.CurrentOperation.FailOperation(MsrOperationResult.NotSupported,
				          true, "Not implemented");
		}

		protected override void CancelRequestRead()
		{
			TerminatePayment(null);
		}

		void RaisePaymentCompleteEvent()
		{
			var f = new MsrInputEventFields();
			f.EventType = OldMsrEventType.PaymentComplete;
			RaisePaymentInput(f);
		}

		bool ChipDeclineNeedsReversal(MsrLib.ChipData cd)
		{
			// With no host response recorded, the decline is treated as needing a reversal.
			if (_authResponseData == null)
				return true;

			// offline approval or decline? NO REVERSAL
			if (_authResponseData.IsOffline)
				return false;

			// soft online approval? YES REVERSAL
			if (_authResponseData.IsApproved)
				return true;

			// hard online decline? NO REVERSAL
			return false;
		}

		protected override HostResponseStatus ProcessHostResponse(MsrDeviceDriverBase.PaymentAuthorizeResponseData responseData)
		{
			var result = responseData.HostResponseData;
			_authResponseData = result;
			// The reply is processed on the engine script thread, so this returns Pending. The
			// final outcome is signalled later by the payment complete or cancel events.
			var script = new CpxEngineScript("ProcessAuthResponseScript", EmvStateMessageHandler, new ProcessAuthResponseCommand(result));
			RunEngineScript(script);
			return HostResponseStatus.Pending;
		}

		bool GetBoolKernelSetting(Atom settingKey, bool defaultValue)
		{
			// The safest, and simplest, way of testing booleans is to retrieve the value as an object, and test it
			// to make sure it is a boolean before casting it.
			var settingValue = _kernel.GetSetting(settingKey);
			if (settingValue is bool)
			{
				return (bool)settingValue;
			}
			return defaultValue;
		}

		bool ForceMacKeyDesync()
		{
			return GetBoolKernelSetting(setting_ForceMacKeyDesync, false);
		}

		bool ForcePinKeyDesync()
		{
			return GetBoolKernelSetting(setting_ForcePinKeyDesync, false);
		}
		bool TestMacFailure()
		{
			return GetBoolKernelSetting(setting_TestMacFailures, false);
		}

		bool SendInvalidMac()
		{
			return GetBoolKernelSetting(setting_SendInvalidMac, false);
		}

		bool SendInvalidPin()
		{
			return GetBoolKernelSetting(setting_SendInvalidPin, false);
		}

		bool DoProcessAuthResponse(IScriptCommandApi api, HostResponseData result)
		{
			_authorizing = false;
			bool doRetry = false;
			bool isKeyChange = false;
			// create state object and populated with MAC stuff; this is available
			// to the parser methods
			_paymentState.MacValue = result.Mac;
			_paymentState.MacKey = result.MacKey;
			_paymentState.PinKey = result.PinKey;
			_paymentState.FieldKey = result.FieldKey;
			_paymentState.HostControlData = result.HostControlData;
			_paymentState.ApprovalCode = result.ApprovalCode;
			_paymentState.ApprovedAmount = result.ApprovedAmount;
			if (_macCalculator != null && result.Mac != null)
			{
				try
				{
					var keysChanged = false;

					// set flag for message MAC calculators that need to know about
					// key changes
					if (_hostSupport.AreKeysChanged(_paymentState, result))
					{
						// make sure the MAC calculator knows about our new keys
						_paymentState.KeysChanged = keysChanged = true;

						if (result.MacKey != null)
						{
							LoadWorkingKey(SessionKeyType.MacKey, result.MacKey);
						}
						if (result.PinKey != null)
						{
							isKeyChange = true;
							LoadWorkingKey(SessionKeyType.PinKey, result.PinKey);
						}
						if (result.FieldKey != null)
						{
							LoadWorkingKey(SessionKeyType.FieldKey, result.FieldKey);
						}
					}
					else
					{
						// the state is real now, so let the MAC calculator know about it!
						_paymentState.NewKeysPending = false;
					}

					// n.b. this has to be called AFTER LoadWorkingKey() has updated _paymentState.PinKey and _paymentState.MacKey
					byte[] blockToMac = _macCalculator.GetTransactionResponseMacBlock(_paymentState);

					var verifyResult = VerifyMac(blockToMac, result.Mac);
					// testing hook for MAC failure
					if (TestMacFailure())
					{
						LogMessage(MsrLogLevel.Warning, "testMacFailure is set, forcing MAC failure");
						verifyResult = 'X';
					}

					// Only '0' counts as a match. Any other code, including the forced 'X', rolls
					// back the new keys and cancels the payment.
					if (verifyResult != '0')
					{
						log.LogMessage(MsrLogLevel.Error, "Host response MAC mismatch! " + verifyResult);

						// put everything back the way it was
						if (_curKeyData != null)
						{
							// Each key is restored in its own try, so one failed restore does not
							// skip the others. Any failure sets _keysNeeded so the next attempt
							// asks the host for fresh keys.
							try
							{
								if (result.MacKey != null)
									LoadWorkingKey(SessionKeyType.MacKey, _curKeyData.MacKey);
							}
							catch
							{
								log.LogMessage(MsrLogLevel.Warning, "Unable to restore old MAC key");
								// Force the retry to to request a key, since we couldn't restore the old key
								_keysNeeded = true;
							}

							try
							{
								if (result.PinKey != null)
									LoadWorkingKey(SessionKeyType.PinKey, _curKeyData.PinKey);
							}
							catch
							{
								log.LogMessage(MsrLogLevel.Warning, "Unable to restore old PIN key");
								// Force the retry to to request a key, since we couldn't restore the old key
								_keysNeeded = true;
							}

							try
							{
								if (result.FieldKey != null)
									LoadWorkingKey(SessionKeyType.FieldKey, _curKeyData.FieldKey);
							}
							catch
							{
								log.LogMessage(MsrLogLevel.Warning, "Unable to restore old field key");
								// Force the retry to to request a key, since we couldn't restore the old key
								_keysNeeded = true;
							}
						}

						if (_hostSupport.AfterBadAuthResponse(_paymentState, result) == HostSupportAction.RequestKeys)
						{
							_keysNeeded = true;
						}

						TerminatePayment(CreateCancelResult(PaymentCancelReason.MacMismatch, "Host response MAC mismatch"));
						return true;
					}

					// host response MAC matches device's MAC; overwrite the configured session
					// keys with the new keys issued by host
					log.LogMessage(MsrLogLevel.Verbose, "Host response MAC verified");

					// The new keys are copied into _curKeyData only after the MAC has verified, so
					// a response that fails verification never reaches the persisted key set.
					if (keysChanged)
					{
						// save the updated keys
						if (result.MacKey != null)
							_curKeyData.MacKey = result.MacKey;
						if (result.PinKey != null)
							_curKeyData.PinKey = result.PinKey;
						if (result.FieldKey != null)
							_curKeyData.FieldKey = result.FieldKey;

						_paymentState.PinKey = _curKeyData.PinKey;
						_paymentState.MacKey = _curKeyData.MacKey;
						_paymentState.FieldKey = _curKeyData.FieldKey;
						// calculate new MAC for validation blob, since we have new data from host
						byte[] macBlock = _macCalculator.GetKeyLoadResponseMacBlock(_paymentState);
						string mac = CalculateMac(macBlock);
						_curKeyData.Mac = mac;
						if (_hostSupport != null)
							_hostSupport.AfterKeyLoad(_paymentState, result, false);

						PersistSessionKeys(_curKeyData); // _curKeyInfo may be updated, so it needs to be re-persisted
					}
					_paymentState.KeysChanged = false;
					_paymentState.NewKeysPending = false;
				}
				catch (Exception e)
				{
					// Any exception in the MAC handling ends the payment as an internal error, and
					// the host support may still ask for a key reload.
					if (_hostSupport.AfterBadAuthResponse(_paymentState, result) == HostSupportAction.RequestKeys)
					{
						_keysNeeded = true;
					}

					log.LogMessage(MsrLogLevel.Error, "Error doing MAC stuff: {0}", e);
					TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, e.Message));
					return true;
				}
			}

			if (_hostSupport != null)
			{
				var hsa = _hostSupport.AfterAuthorize(_paymentState, result);
				if (hsa != HostSupportAction.None)
				{
					log.LogMessage(MsrLogLevel.Information, "Host support manager says: " + hsa);

					if (hsa == HostSupportAction.RequestKeys)
						_keysNeeded = true;
					else if (hsa == HostSupportAction.RetryTransaction)
						doRetry = true;
				}
			}

			// check for "transaction aborted" conditions signaled by request insertion/removal/swiping
			if (_failureDuringAuthorization != null)
			{
				OnInput(MsrInputEventArgs.Create(_failureDuringAuthorization));
				RunIdleScript();
				return true;
			}

			if (_chipMode)
			{
				// VEGA expects processing of HOST_RESPONSE to complete before second GENERATE_AC
				if (doRetry && RetryChipAuth())
					return true;
				ContinueChipPayment(result);
			}
			else
			{
				if (doRetry && RetrySwipeAuth(api, isKeyChange))
					return true;
				PaymentComplete(result);
			}

			return true;
		}


		bool RetryChipAuth()
		{
			// this is an optimization: if EMV disconnects from terminal, new data
			// element will be null, and nothing else needs to happen
			var fields = Interlocked.Exchange(ref _emvGoOnlineData, null);

			if (fields == null)
				return false;

			if (!CalculateInteracMac())
				return false;

			// request authorization will re-send online data with new key information
			fields.Mac = _paymentState.MacValue;
			fields.PosSeqNum = _paymentState.InteracSequenceNumber;

			RequestAuthorization(fields);

			return true;
		}

		bool RetrySwipeAuth(IScriptCommandApi api, bool newPinKey)
		{
			if (!_interacMode)
				return false;

			// A new PIN key means the PIN block must be re-entered under it. Otherwise only the
			// MAC has to be recalculated.
			if (newPinKey)
			{
				// n.b. safe to call without checking _cardInserted, because we're in proc_host_response
				RunBackgroundScript("InteracOnlinePin", new CpxDelegateScriptCommand("PromptForPin()", PromptForPin));
			}
			else
			{
				// send the next (and final) MAC-type command: MAC block of PAN & NII, or part of a chip message
				RunBackgroundScript("GetInteracMac", new CpxDelegateScriptCommand("CalculateInteracMac()", SendInteracMacCalculateCommand));
			}

			return true;
		}


		HostResponseStatus PaymentComplete(HostResponseData result)
		{
			_approvedAmount = result.ApprovedAmount;

			// Cashback and tip are removed before comparing with the amount due. For example, an
			// approved 60.00 with 10.00 cashback gives 50.00; against 50.00 due this runs
			// ApprovalScript, and against any other amount it runs PartialScript.
			var netTender = _approvedAmount - _cashbackAmount.GetValueOrDefault() - _tipAmount.GetValueOrDefault();
			if (result.IsApproved)
			{
				if (netTender == _origAmountDue)
				{
					log.LogMessage(MsrLogLevel.Debug1, "Decision is ACCEPT, net tender amount is equal to amount due, running ApprovalScript");
					RunBackgroundScript("ApprovalScript", _configuration.Completion.ApprovalScript);
					RaisePaymentCompleteEvent();
					return MsrLib.HostResponseStatus.Success;
				}
				else
				{
					log.LogMessage(MsrLogLevel.Debug1, "Decision is ACCEPT, net tender amount ({0:C}) not equal to amount due ({1:C}), running PartialScript", netTender, _origAmountDue);
					RunBackgroundScript("PartialScript", _configuration.Completion.PartialScript);
					RaisePaymentCompleteEvent();
					return MsrLib.HostResponseStatus.Success;
				}
			}

			log.LogMessage(MsrLogLevel.Debug1, "Decision is '{0}', running DeclineScript", result.AuthorizationResult);
			RunBackgroundScript("DeclineScript", _configuration.Completion.DeclineScript);
			RaisePaymentCompleteEvent();
			return MsrLib.HostResponseStatus.Success;
		}

		HostResponseStatus ContinueChipPayment(HostResponseData result)
		{
			// NOTE: it shouldn't happen often, but this type of flow is supported
			// by Vega v1.3:
			//  1. Insert card, begin transaction
			//  2. Engine sends request to host
			//  3. Before host replies:
			//  a. FreewayMsrLib loses interest in transaction, which causes a Cancel to VEGA, or is closing
			//  b. Card is removed
			//  4. Host response message received
			// in this state, if VEGA receives a HOST_RESPONSE message, it will
			// send a seg fault back. to work around this, we cancel the txn
			// properly and don't interact with the inserted card at all when it
			// is removed
			if (result == null)
				throw new ArgumentNullException("result");
			// A zero timeout only tests whether the cancel signal is set, without blocking.
			if (_cancelPayment.WaitOne(0, false))
				throw new InvalidOperationException("There is no transaction in progress.");
			if (!_chipMode)
				throw new InvalidOperationException("The current transaction is not an online chip transaction.");

			_approvedAmount = result.ApprovedAmount;

			bool isTerminal = false;
			VegaEmvReason reason;
			VegaEmvService service;
			// An offline result is answered as host-not-available, and a hard decline stops the
			// transaction. Only the decline finishes here; the other two leave the chip flow
			// Pending.
			if (result.IsOffline)
			{
				log.LogMessage(MsrLogLevel.Verbose, "ContinueChipPayment: Replying with EMV_GO_ONLINE / EMV_HOST_NOT_AVAILABLE");
				service = VegaEmvService.EMV_GO_ONLINE;
				reason = VegaEmvReason.EMV_HOST_NOT_AVAILABLE;
			}
			else if (!result.IsApproved)
			{
				log.LogMessage(MsrLogLevel.Verbose, "ContinueChipPayment: Replying with EMV_STOP_TRANSACTION / EMV_OK");
				service = VegaEmvService.EMV_STOP_TRANSACTION;
				reason = VegaEmvReason.EMV_OK;
				isTerminal = true;
			}
			else
			{
				log.LogMessage(MsrLogLevel.Verbose, "ContinueChipPayment: Replying with EMV_GO_ONLINE / EMV_OK");
				service = VegaEmvService.EMV_GO_ONLINE;
				reason = VegaEmvReason.EMV_OK;
			}

			if (!SendEmvGoOnlineResponse(service, reason, result))
			{
				throw new MsrFailureException("Error sending response message to VEGA!");
			}

			if (isTerminal)
			{
				RunBackgroundScript("DeclineScript", _configuration.Completion.DeclineScript);
				RaisePaymentCompleteEvent();
				return HostResponseStatus.Success;
			}

			return HostResponseStatus.Pending;
		}

		#region Overrides of MsrDeviceDriverBase

		protected override void OnDeviceRemoved()
		{
			// Signal any loop that is looking at this signal to terminate
			_shutdownSignal.Set();
			base.OnDeviceRemoved();
		}

		[Obsolete]
		void RaisePaymentInput(MsrInputEventFields f)
		{
			f.State = _paymentState;
			f.FallbackReason = _msrFallbackMode;
			// save anything useful from chip data that parsers can't/don't access
			if (f.ChipData != null)
			{
				// These values are copied into the payment state because parsers read the state,
				// not the raw chip data.
				var el = f.ChipData[0x9F37]; // unpredictable number
				if (el != null)
					_paymentState.UnpredictableNumber = el.StringValue;
				// TAC Default / TAC Denial / TAC Online, for future expansion
				el = f.ChipData[0xDF03];
				if (el != null)
					_paymentState.TACDefault = ChipTags.Formats.b.GetStringValue(el);
				el = f.ChipData[0xDF04];
				if (el != null)
					_paymentState.TACDenial = ChipTags.Formats.b.GetStringValue(el);
				el = f.ChipData[0xDF05];
				if (el != null)
					_paymentState.TACOnline = ChipTags.Formats.b.GetStringValue(el);
				var iss1 = f.ChipData[0xDF11];
				if (iss1 != null)
					f.IssuerScriptResults = HexUtil.HexFromBytes(iss1.Value);
			}

			// if it's a decline and I'm in follow-up mode, tell parsers to
			// expect an additional card read.
			if (f.EventType == OldMsrEventType.PaymentComplete && _hostSupport != null && IsFollowupRequired(f))
				f.FollowupRequired = true;

			OnInput(MsrInputEventArgs.Create(f));
		}

		[Obsolete]
		void OnInput(MsrInputEventArgs e)
		{
			var po = CurrentOperation as IPostInputEvent;
			if (po != null)
				po.PostInputEvent(e);
		}

		#endregion

		public override MsrDeviceFeatureStatus GetFeatureStatus(MsrDeviceFeature feature)
		{
			if (feature == MsrDeviceFeature.SigCap || feature == MsrDeviceFeature.UnsolicitedReads)
				return MsrDeviceFeatureStatus.NotSupported;
			return MsrDeviceFeatureStatus.Unknown;
		}

		public override String DevicePath
		{
			get { return _devicePath; }
		}

		static bool Is51Response(byte[] x)
		{
			return StartsWith(x, "51.");
		}

		//
		// IDeviceDriver interface
		//
		public override void PreInitialize()
		{
			log.LogMessage(MsrLogLevel.Debug1, "Trying to attach to CPX device: {0}", DevicePath);

			input_thread.Start();

			// failedAt records the last step that was started, so the rethrown exception shows
			// where the sequence stopped.
			string failedAt = "Preparing";
			try
			{
				failedAt = "Sending 50.x";

				// TickCount can wrap around, so the remaining time is found by subtracting and
				// checking the sign rather than comparing the raw values. The cancel is retried
				// every 5 seconds until InitialTimeout runs out.
				int timeout = Environment.TickCount + InitialTimeout;
				bool success = false;

				success = CancelCurrentCommand(); // 50.x
				while (!success && timeout - Environment.TickCount > 0)
				{
					System.Threading.Thread.Sleep(5000);
					success = CancelCurrentCommand();
				}

				if (!success)
				{
					throw new Exception("PreInitialize: Unable to perform 50. command");
				}

				if (!dev.StopEmvSession()) // 51.1
				{
					throw new Exception("PreInitialize: StopEmvSession failed");
				}

				if (!CancelSmartCardCommand()) // 69.2
				{
					throw new Exception("PreInitialize: CancelSmartCardCommand failed");
				}

				failedAt = "(end of setup sequence!)";
			}
			catch (Exception e)
			{
				log.LogMessage(MsrLogLevel.Error, "Error while attaching to MSR device: {0}", e);
				throw new Exception("PreInitialize: Failure occured at step " + failedAt, e);
			}
		}

		static bool Is5DResponse(byte[] x)
		{
			return StartsWith(x, "5D.");
		}

		string[] GetDeviceInformation(DeviceInformationType type)
		{
			byte[] devInformation;
			if (type == DeviceInformationType.Undefined)
			{
				devInformation = new byte[] {0x35, 0x44, 0x2E}; // "5D."
			}
			else
			{
				// The type is ORed into the ASCII digit '0', so a type value of 2 becomes '2'.
				// This holds only for values 0 to 9.
				devInformation = new byte[] {0x35, 0x44, 0x2E, (byte) ((int) '0' | (int) type)};
			}
			// Query identity
			var v3DeviceInfo = SendMessageWaitReply(devInformation, 1500, Is5DResponse);
			if (v3DeviceInfo == null)
			{
				return null;
			}
			// The reply is split on '/'. Callers pick fields by position and check the length
			// first.
			return Encoding.GetString(v3DeviceInfo).Split('/');
		}

		public override void GetIdentity(MsrDeviceProperties identity)
		{
			identity.Driver = "cpx";

			var v3CpxInfo = GetDeviceInformation(DeviceInformationType.CpxInfo);
			if (v3CpxInfo != null && v3CpxInfo.Length > 2)
				identity.AppManufacturer = v3CpxInfo[2];

			var v3DeviceInfo = GetDeviceInformation(DeviceInformationType.DeviceType);
			if (v3DeviceInfo != null && v3DeviceInfo.Length > 1)
				identity.AppProduct = v3DeviceInfo[1];

			var serialNum = GetDeviceSerialNumber();
			if (serialNum != null)
				identity.AppSerialNumber = serialNum;

			var serialNum2 = GetDeviceSerialNumber2();
			if (serialNum2 != null)
				identity.AppSerialNumber2 = serialNum2;
		}

		private string GetDeviceSerialNumber()
		{
			if (_deviceSerialNumber != null)
			{
				// Cache it so any calls after the first is quick.
				return _deviceSerialNumber;
			}

			var v3DeviceInfo = GetDeviceInformation(DeviceInformationType.HardwareSerial);

			if (v3DeviceInfo != null && v3DeviceInfo.Length > 1)
				return _deviceSerialNumber = v3DeviceInfo[1];

			return null;
		}

		private string GetDeviceSerialNumber2()
		{
			if (_deviceSerialNumber2 != null)
			{
				// Cache it so any calls after the first is quick.
				return _deviceSerialNumber2;
			}

			var v3DeviceInfo = GetDeviceInformation(DeviceInformationType.SerialOptions);

			if (v3DeviceInfo != null && v3DeviceInfo.Length > 1)
				return _deviceSerialNumber2 = v3DeviceInfo[1];
			return null;
		}

		static bool Is6TResponse(byte[] x)
		{
			return StartsWith(x, "6T.");
		}

		void RaiseKeysRequired()
		{
			// The persisted keys are tried only once. After that, and whenever loading fails, a
			// KeysRequired event is raised with a fresh payment state.
			if (_tryToLoadPersistedSessionKeys)
			{
				_tryToLoadPersistedSessionKeys = false;
				if (LoadPersistedSessionKeys())
				{
					return;
				}
			}

			_paymentState = new PaymentState();
			_paymentState.MerchantId = MerchantId;
			_paymentState.TerminalId = TerminalId;
			var fields = new MsrInputEventFields();
			fields.State = _paymentState;
			fields.EventType = OldMsrEventType.KeysRequired;
			OnInput(MsrInputEventArgs.Create(fields));
		}


		//
		// Key management
		//
		protected override bool BeginKeyExchange(bool force)
		{
			if (!_useKeyExchange)
				return false;

			// Clearing the flag forces a real key request instead of reusing the persisted keys.
			_tryToLoadPersistedSessionKeys = false;
			RaiseKeysRequired();

			return true;
		}


		//
		// Config file parsing
		//
		TextReader OpenConfigFile()
		{
			try
			{
				var mode = new OpenFileParameters();
				mode.Access = FileAccess.Read;
				mode.Mode = FileMode.Open;
				mode.Path = String.Format("cpxconfig-{0}.ini", Lane.LaneId);

				return new StreamReader(lsh.OpenFile(mode));
			}
			catch (FileNotFoundException)
			{
				log.LogMessage(MsrLogLevel.Information, "Config file not found");
			}
			catch (Exception e)
			{
				log.LogMessage(MsrLogLevel.Error, "Error opening configuration file: {0}", e);
			}
			return null;
		}


		DeviceConfiguration ReadConfigFile()
		{
			TextReader fh = OpenConfigFile();
			if (fh == null)
				return null;

			using (fh)
			{
				try
				{
					var conf = GetBlankConfiguration();
					var errs = ParseV2ConfigFile(fh, conf);
					// A partly parsed file is rejected as a whole. The caller then falls back to
					// the default configuration.
					if (errs == null || errs.Length == 0)
						return conf;

					log.LogMessage(MsrLogLevel.Error, "{0} error(s) while parsing config file:", errs.Length);
					for (int i = 0; i < errs.Length; i++)
						log.LogMessage(MsrLogLevel.Error, "#{0}: {1}", i + 1, errs[i]);
				}
				catch (Exception e)
				{
					log.LogMessage(MsrLogLevel.Error, "Error opening configuration file: {0}", e);
				}

				return null;
			}
		}


		public override void Initialize(bool laneOpen)
		{
			var stopwatch = new Stopwatch();
			stopwatch.Start();
			try
			{
				// Device tracing is turned off only for the init sequence and turned back on at
				// the end of the success path.
				if (!MsrLibConfig.GetBoolSetting(_kernel, setting_cpx_trace_init_sequence, true))
					dev.EnableDebugOutput = false;

				// get misc. device identity information to log
				var v3CpxInfo = GetDeviceInformation(DeviceInformationType.CpxInfo);
				var v3DeviceInfo = GetDeviceInformation(DeviceInformationType.DeviceType);
				var v3SerialNumber = GetDeviceInformation(DeviceInformationType.HardwareSerial);

				log.LogMessage(MsrLogLevel.Verbose, "Device Make/Model/Serial/AppVersion/AppDate: {0}\t{1}\t{2}\t{3}\t{4}/{5}",
					v3CpxInfo[2], v3DeviceInfo[1], v3SerialNumber[1], v3CpxInfo[4], v3CpxInfo[5], v3CpxInfo[6]);

				var v3DeviceE2EEStatus = GetDeviceInformation(DeviceInformationType.E2EE);
				_e2eeMode = v3DeviceE2EEStatus[1] != "0";

				var getConfigFile = new OpenFileParameters();
				_configuration = ReadConfigFile();
				if (_configuration == null)
				{
					log.LogMessage(MsrLogLevel.Information, "Using default configuration parameters");
					_configuration = GetDefaultConfiguration();
				}

				// override config file with python-side info
				if (MerchantId == null)
					MerchantId = _configuration.B2ConfigObject.Host.MerchantID;

				if (TerminalId == null)
					TerminalId = _configuration.B2ConfigObject.Host.TerminalID;

				if (_configuration.Init != null && _configuration.Init.InitScript != null && _configuration.Init.InitScript.Length != 0)
				{
					int step = 0;
					foreach (var scriptCmd in _configuration.Init.InitScript)
					{
						step++;
						var logMessage = string.Format("Running init script step #{0}: {1}", step, scriptCmd.Command);
						if (!ExecuteScriptCommand(scriptCmd))
						{
							throw new Exception("ExecuteScriptCommand failed");
						}
						// Init steps run in order. The first failure aborts Initialize, and a
						// positive Duration adds a pause after that step.
						if (scriptCmd.Duration > 0)
						{
							Thread.Sleep(scriptCmd.Duration);
						}
					}
				}
				if (_configuration.HostSupportType == HostSupporType.GlobalEast && !(HostSupport is GlobalNorthHostSupport))
					HostSupport = new GlobalNorthHostSupport(_kernel, logShim, lsh);

				//
				// set device time and date
				//
				var d = "6T.1" + DateTime.Now.ToString("yyyyMMddHHmmss");
				log.LogMessage(MsrLogLevel.Information, "Setting device's clock: {0}", d);
				var clockResp = SendMessageWaitReply(d, 1500, Is6TResponse);
				if (clockResp == null)
					log.LogMessage(MsrLogLevel.Warning, "Unable to set device clock!");
				else
					if (clockResp[3] != (byte)'0')
						log.LogMessage(MsrLogLevel.Warning, "6T (clock set) command returned failure!");

				log.LogMessage(MsrLogLevel.Verbose, "Device initialization complete");

				// Key exchange is used only when a MAC calculator exists, and keys are then
				// requested from the start.
				if (_macCalculator != null)
				{
					_useKeyExchange = true;
					_keysNeeded = true;
				}

				dev.EnableDebugOutput = true;

				return;
			}
			catch
			{
				// make fallback failure look consistent in case the only thing to
				// boot the device is swiping failures
				try
				{
					// This shows a failure message on the terminal display and then rethrows the
					// original error. An error from the display call is swallowed so it cannot
					// hide that error.
					Cpx58Mode0(CpxBlankLine, PadTo("Initialization", 16, 'C'), PadTo("Failed", 16, 'C'), CpxBlankLine);
				}
				catch
				{
					// nothing else we can do!
				}

				throw;
			}
			finally
			{
				stopwatch.Stop();
				LogMessage(MsrLogLevel.Verbose, "Initialization sequence completed in {0}", stopwatch.Elapsed);
			}
		}


		public override void DeviceAttached()
		{
			if (_keysNeeded)
			{
				// Request keys when plugin is initialized.
				// If we can't load the session keys that we have persisted, we will
				// re-raise Keys_Required later.
				if (!LoadPersistedSessionKeys())
				{
					// If loading fails now, it is tried again the first time the idle thread takes
					// the device.
					_tryToLoadPersistedSessionKeys = true;
				}
			}

			// fire up background threads
			idle_thread.Start();
			script_thread.Start();

			// then kick them into gear
			RunIdleScript();

			base.DeviceAttached();
		}


		public override void Dispose()
		{
			// Setting the shutdown signal lets the idle and script loops exit before the device is
			// disposed.
			if (_shutdownSignal != null)
				_shutdownSignal.Set();
			if (dev != null)
			{
				dev.Dispose();
				dev = null;
			}
		}

		MsrInputEventFields CreateFailureResult(OldMsrEventType res)
		{
			return CreateFailureResult(res, null);
		}
	}
}
