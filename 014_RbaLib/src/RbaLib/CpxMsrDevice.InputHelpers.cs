/*
 * Answers the terminal's asynchronous EMV requests and runs the amount-entry prompts of a payment
 * on the CPX script engine. Each handler answers by building a CpxEngineScript and returning it
 * through the ref result, either as a subroutine call or a tail call. The go-online request is
 * split into steps: the handler stores the message in goOnlineMessage, a delegate command later
 * reads it, builds the event fields and requests authorization, and SendEmvGoOnlineResponse
 * finally encodes the host's chip data back to the terminal. The nested helpers chain the
 * cashback, tip, confirm-amount and account-type screens, and each handler picks the next script
 * from the key pressed. V2ConfigFormatter writes scripts out as sectioned key/value text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using static ZalroNo.Message;
using MsrLib;
using MsrLib.Logging;
using System.IO;
using System.IO.Ports;
using System.Reflection;

namespace RbaLib
{
	internal partial class CpxMsrDevice : MsrDeviceDriverBase
	{
		/// <summary>
		/// Runs while a confirmation prompt is on screen. On timer expiry it cancels the pending
		/// device command and ends the payment as a timeout. A 58 response with F1, Enter or Enter0
		/// leaves the switch and sends EMV_CONFIRM/EMV_OK as a tail call. F4, Cancel or Correct
		/// ends the payment as a user cancel. Any other input type ends it as an internal error.
		/// </summary>
		private void EmvConfirmMessageHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
		{
			if (message.MessageType == CpxMessageType.TimerExpired)
			{
				CancelCurrentCommand();
				TerminatePayment(CreateCancelResult(PaymentCancelReason.Timeout, "Timeout during confirmation"));
				return;
			}

			// Standard messages that are not 58 responses, and other message types, leave result
			// unchanged.
			if (message.MessageType == CpxMessageType.StandardMessage && Is58Response(message.Data))
			{
				CpxInputType inputType = ParseCpx58Mode1Response(message.Data);
				switch (inputType)
				{
					case CpxInputType.F1Key:
					case CpxInputType.EnterKey:
					case CpxInputType.Enter0Key:
						break;

					case CpxInputType.F4Key:
					case CpxInputType.CancelKey:
					case CpxInputType.CorrectKey:
						TerminatePayment(CreateCancelResult(PaymentCancelReason.UserCancel, "EMV_CONFIRM result " + inputType.ToString()));
						return;

					default:
						TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, "EMV_CONFIRM result " + inputType.ToString()));
						return;
				}

				CpxEngineScript script = new CpxEngineScript(nameof(EmvConfirmMessageHandler) + "_Reply",
					handler: null,
					commands: new[]
					{
						new GenericEmvReplyScriptCommand(VegaEmvService.EMV_CONFIRM, VegaEmvReason.EMV_OK, data: new byte[0], fallbackIfFailed: true, duration: 0),
					});

				result = CpxMessageResult.TailCall(script);
			}
		}

		/// <summary>
		/// Picks the confirmation script from the reason code and runs it as a subroutine. A last
		/// PIN try shows a yes/no prompt, and an invalid PIN sends "5B.00" and then an EMV_OK
		/// reply. EMV_UNDEF shows the application-confirm prompt with text taken from the message.
		/// Any other reason is logged and answered EMV_OK without a prompt.
		/// </summary>
		private void HandleEmvConfirm(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			CpxEngineScript confirmScript;

			switch (msg.Reason)
			{
				case VegaEmvReason.EMV_LAST_PIN_TRY:
					confirmScript = GetEmvConfirmYesNoScript("11", PINPadMessageID.LAST_PIN_TRY, null);
					break;

				case VegaEmvReason.EMV_INVALID_PIN:
					confirmScript = new CpxEngineScript("EmvInvalidPin", null, new[]
					{
						new CpxScriptCommand("5B.00"),
						new GenericEmvReplyScriptCommand(VegaEmvService.EMV_CONFIRM, VegaEmvReason.EMV_OK, data: new byte[0], fallbackIfFailed: true, duration: 0),
					});
					break;

				case VegaEmvReason.EMV_UNDEF:
					// Decodes as ASCII the DataCount bytes of Data that start at DataOffset.
					confirmScript = GetEmvConfirmYesNoScript(null, PINPadMessageID.CONFIRM_APP, Encoding.ASCII.GetString(msg.Data, msg.DataOffset, msg.DataCount));
					break;

				default:
					log.LogMessage(MsrLogLevel.Information, "Returning EMV_OK for unanticipated reason code " + msg.Reason.ToString());
					confirmScript = new CpxEngineScript("EmvConfirm" + "Unknown" + "Type", null, new[]
					{
						new GenericEmvReplyScriptCommand(VegaEmvService.EMV_CONFIRM, VegaEmvReason.EMV_OK, data: new byte[0], fallbackIfFailed: true, duration: 0),
					});
					break;
			}

			result = CpxMessageResult.CallSubroutine(confirmScript);
		}

		/// <summary>
		/// The delegate command receives only an IScriptCommandApi, so the message is parked in
		/// goOnlineMessage for DoEmvGoOnline to read when the subroutine runs. A later go-online
		/// request overwrites it.
		/// </summary>
		private void HandleEmvGoOnline(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult event_result)
		{
			goOnlineMessage = msg;

			CpxDelegateScriptCommand delegateCommand = new CpxDelegateScriptCommand(nameof(HandleEmvGoOnline) + "()", DoEmvGoOnline);

			CpxEngineScript script = new CpxEngineScript("HandleEvmGoOnline", handler: null, commands: new CpxScriptCommand[]
			{
					delegateCommand
			});

			event_result = CpxMessageResult.CallSubroutine(script);
		}

		/// <summary>
		/// Turns the stored go-online TLV data into MsrInputEventFields and starts authorization.
		/// Every path returns true, and failures are reported through a fallback or
		/// TerminatePayment rather than through the return value.
		/// </summary>
		private bool DoEmvGoOnline(IScriptCommandApi api)
		{
			CpxEmvAsyncMessage msg = goOnlineMessage;

			_chipMode = true;

			ChipData chipData = new ChipData(CpxTlvParser.ParseTlvData(msg.Data, msg.DataOffset, msg.DataCount));

			MsrInputEventFields evtFields;

			// If tag 0xFF1D is present, Parse_ChipTag_VegaE2EEData supplies the fields, the masked
			// PAN and the SRED MAC. Otherwise track 2 must come in clear from tag 0x57.
			ChipDataElement e2eeElement = chipData[0xFF1D];

			if (e2eeElement != null)
			{
				Parse6IResult result = Parse_ChipTag_VegaE2EEData(e2eeElement.Value);
				// A parse failure triggers a technical MSR fallback instead of ending the payment.
				if (result.evtFields == null)
				{
					DoMsrFallback(MsrFallbackReasonCode.EmvCodeMalfunction, FallbackMode.Technical, reasonDesc: "Unable to parse E2EE tag data");
					return true;
				}
				evtFields = result.evtFields;

				_paymentState.PANMasked = result.sredData.maskedpan;

				SetTrack2SredMac(result.sredData);
			}
			else
			{
				evtFields = new MsrInputEventFields();

				ChipDataElement track2Element = chipData[0x57];

				if (track2Element != null)
				{
					// Tag 57 is decoded with the cn format decoder and wrapped as a SecretString.
					evtFields.Track2 = (SecretString)MsrLib.ChipTags.Formats.Decode_cn(track2Element);
				}
				else
				{
					TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, "Missing tag 57"));
					return true;
				}
			}

			evtFields.ChipMode = true;

			// _didEmvStart selects the entry mode: "icc" when set, "ricc" otherwise. The same
			// choice is written to the payment state.
			if (_didEmvStart)
			{
				evtFields.EntryMode = "icc";
				_paymentState.CardEntryMode = CardEntryMode.icc;
			}
			else
			{
				evtFields.EntryMode = "ricc";
				_paymentState.CardEntryMode = CardEntryMode.ricc;
			}

			evtFields.ChipData = chipData;

			// For Interac the card is reported as debit, and track 2 is copied into _paymentState
			// before CalculateInteracMac runs. If that step fails, the payment ends. On success
			// the MAC and POS sequence number are read back from _paymentState.
			if (_paymentState.InteracMode)
			{
				evtFields.CardType = "debit";

				if (evtFields.Track2 != null)
				{
					_paymentState.Track2 = evtFields.Track2;
				}

				if (!CalculateInteracMac())
				{
					TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, nameof(CalculateInteracMac) + "() failed!"));
					return true;
				}

				evtFields.Mac = _paymentState.MacValue;
				evtFields.PosSeqNum = _paymentState.InteracSequenceNumber;
			}

			// The fields are kept in _emvGoOnlineData before authorization is requested.
			_emvGoOnlineData = evtFields;

			RequestAuthorization(evtFields);

			return true;
		}
		/// <summary>
		/// Builds the TLV reply from the host's chip data. It returns an empty array when there is
		/// none. Elements are encoded in list order: tag 138 (0x8A), an optional 57113, tag 137
		/// (0x89), then 0x91, 0x71 and 0x72, each added only if present. The decimal and hex forms
		/// passed to the indexer name the same tags.
		/// </summary>
		private byte[] BuildEmvGoOnlineResponse(HostResponseData result)
		{
			ChipData authChipData = result.ChipData;

			if (authChipData == null || authChipData.Count == 0)
			{
				return new byte[0];
			}

			List<ChipDataElement> tlvElements = new List<ChipDataElement>();

			ChipDataElement e138 = authChipData[138];
			if (e138 != null)
			{
				tlvElements.Add(e138);

				string authResponseCode = e138.StringValue;
				// The extra text tag is added only for response codes "08" and "10". For "08" its
				// text is "Y1Z1Y2Z2Y3Z308050104".
				if (authResponseCode == "08" || authResponseCode == "10")
				{
					string tag57113Text = String.Format("Y1Z1Y2Z2Y3Z3{0}050104", authResponseCode);
					tlvElements.Add(ChipDataElement.CreateText(57113, tag57113Text));
				}
			}

			ChipDataElement auth;

			auth = authChipData[137];
			// When the host sent no tag 137 but an approval code is present, the code is padded to
			// 6 with PadTo(..., 'L') and sent as tag 137. A null or empty approval code adds
			// nothing.
			if (auth == null && result.ApprovalCode != null && result.ApprovalCode.Length > 0)
			{
				auth = ChipDataElement.CreateText(137, PadTo(result.ApprovalCode, 6, 'L'));
			}
			if (auth != null)
			{
				tlvElements.Add(auth);
			}

			ChipDataElement e91 = authChipData[0x91];
			if (e91 != null)
			{
				tlvElements.Add(e91);
			}

			ChipDataElement e71 = authChipData[0x71];
			if (e71 != null)
			{
				tlvElements.Add(e71);
			}

			ChipDataElement e72 = authChipData[0x72];
			if (e72 != null)
			{
				tlvElements.Add(e72);
			}

			return CpxTlvParser.EncodeTlvData(tlvElements);
		}

		/// <summary>
		/// Has no engine result to return through, so it starts the reply script itself with
		/// RunEngineScript. EmvStateMessageHandler handles the replies to it, fallbackIfFailed is
		/// false and the duration is -1. It always returns true.
		/// </summary>
		private bool SendEmvGoOnlineResponse(VegaEmvService service, VegaEmvReason reason, HostResponseData paymentResult)
		{
			byte[] cmvData = BuildEmvGoOnlineResponse(paymentResult);

			CpxEngineScript script = new CpxEngineScript("EmvGoOnline_Reply",
				handler: EmvStateMessageHandler,
				commands: new[]
				{
					new GenericEmvReplyScriptCommand(service, reason, cmvData, false, -1),
				});

			RunEngineScript(script);

			return true;
		}

		/// <summary>
		/// Every call-back request gets EMV_CALL_BACK/EMV_OK with empty data, run as a subroutine.
		/// </summary>
		private void HandleEmvCallback(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			CpxEngineScript thisCallbackScript = new CpxEngineScript("EmvCallBack_Reply",
				null, new CpxScriptCommand[]
				{
					new GenericEmvReplyScriptCommand(VegaEmvService.EMV_CALL_BACK, VegaEmvReason.EMV_OK, data: new byte[0], fallbackIfFailed: true, duration: 0)
				});

			result = CpxMessageResult.CallSubroutine(thisCallbackScript);
		}

		/// <summary>
		/// Only one operation may be current. Initialize runs before SetCurrentOperation, so if
		/// Initialize throws, no current operation is registered.
		/// </summary>
		public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
		{
			if (CurrentOperation != null)
			{
				throw new MsrDeviceBusyException();
			}

			CpxUserInputOperation uio = new CpxUserInputOperation(this, options);
			uio.Initialize();

			SetCurrentOperation(uio);

			return uio;
		}

		protected override MsrDevicePaymentOperation CreatePaymentOperation(PaymentOptions mpp)
		{
			return new CpxPaymentOperation(mpp, this);
		}

		protected override MsrDeviceKeyExchangeOperation CreateKeyExchangeOperation()
		{
			return new CpxKeyExchangeOperation(this);
		}

		/// <summary>
		/// Base for prompts that use the 58 prompt-input command. InputHandler turns timer expiry
		/// into a Timeout result with null input. It parses 58 responses into an input type and
		/// text, ignores other messages, and passes the result to the subclass's OnPromptResult.
		/// </summary>
		private abstract class UserInputHelper : ScriptEngineHelperBase
		{
			/// <summary>
			/// Called with the result of the user input prompt.
			/// </summary>
			/// <param name="userInput">the user input, which may be null; null is valid for many CpxInputType values</param>
			protected abstract void OnPromptResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, string userInput);

			protected UserInputHelper(CpxMsrDevice owner)
				: base(owner)
			{
			}

			/// <summary>
			/// Wraps a single prompt command with duration -1, and InputHandler receives its
			/// messages. The prompt text comes from the owner's GetSecurePrompt.
			/// </summary>
			protected CpxEngineScript BuildSubroutine(string scriptName, PINPadMessageID prompt, Cpx58PromptInputMode inputMode, int timeoutMs, int maxInputLength)
			{
				CpxSecurePrompt promptText = _owner.GetSecurePrompt(prompt);
				string secureCmd = CpxMsrDevice.BuildCpx58PromptInput(promptText, timeoutMs, inputMode, maxInputLength);
				return new CpxEngineScript(scriptName, InputHandler, new[] { new CpxScriptCommand(secureCmd, duration: -1) });
			}

			protected virtual void OnTimerExpired(IMessageHandlerApi engine, ref CpxMessageResult result)
			{
				OnPromptResult(engine, ref result, CpxInputType.Timeout, null);
			}

			protected virtual void InputHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
			{
				if (message.MessageType == CpxMessageType.TimerExpired)
				{
					OnTimerExpired(engine, ref result);
				}
				else if (message.MessageType == CpxMessageType.StandardMessage && Is58Response(message.Data))
				{
					CpxInputType inputType;
					string userInput;
					inputType = ParseCpx58xPromptInputResponse(message.Data, out userInput);

					OnPromptResult(engine, ref result, inputType, userInput);
				}
			}
		}

		/// <summary>
		/// Amount prompt in Amount input mode with at most 9 characters, timed by the terminal's
		/// StandardEntryTimeout. The parsed amount is delivered through the InputResult event. With
		/// no subscriber, the result is dropped.
		/// </summary>
		private class AmountInputHelper : UserInputHelper
		{
			public delegate void AmountInputResultCallback(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, decimal amount);
			public event AmountInputResultCallback InputResult;
			private void OnInputResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, decimal amount)
			{
				// Copying the delegate to a local keeps the null check and the call on the same
				// delegate, even if a handler is removed in between.
				AmountInputResultCallback handler = InputResult;
				if (handler != null)
				{
					handler(engine, ref result, inputType, amount);
				}
			}

			public AmountInputHelper(CpxMsrDevice owner)
				: base(owner)
			{
			}

			public CpxEngineScript BuildSubroutine(string scriptName, PINPadMessageID message)
			{
				int timeoutMs = _configuration.B2ConfigObject.Terminal.StandardEntryTimeout;
				return BuildSubroutine(scriptName, message, Cpx58PromptInputMode.Amount, timeoutMs, maxInputLength: 9);
			}

			protected override void OnPromptResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, string userInput)
			{
				// The digits are cents. For example, "1250" gives 1250 / 100 = 12.50. Null or
				// empty input (timeout, cancel) gives 0. Non-numeric text makes Decimal.Parse
				// throw.
				decimal amount;
				if (!string.IsNullOrEmpty(userInput))
				{
					amount = Decimal.Parse(userInput, CultureInfo.InvariantCulture) / 100;
				}
				else
				{
					amount = default(decimal);
				}
				OnInputResult(engine, ref result, inputType, amount);
			}
		}

		/// <summary>
		/// Immutable pair of prompt text and index, as returned by GetSecurePrompt.
		/// </summary>
		private struct CpxSecurePrompt
		{
			public readonly string Text;
			public readonly int Index;

			public CpxSecurePrompt(string text, int index)
			{
				this.Text = text;
				this.Index = index;
			}
		}

		/// <summary>
		/// Walks the screens cashback, then tip, then confirm amount, then the account type when
		/// required, and skips any screen that is not allowed. InputType holds the outcome. When
		/// the flow ends, result is set to StopScript and then OperationComplete is raised, so a
		/// subscriber can replace the result. enable_correct becomes true once an amount has been
		/// entered, and from then on Correct restarts the flow.
		/// </summary>
		private class CashbackTipConfirmAmountHelper : ScriptEngineHelperBase
		{
			public delegate void OperationCompleteCallback(IMessageHandlerApi engine, ref CpxMessageResult result, CashbackTipConfirmAmountHelper helper);

			public CpxInputType InputType;

			private bool enable_correct;
			/// <summary>
			/// Stays -1 until GetConfirmAmountScript computes the total.
			/// </summary>
			private decimal use_amount = -1;

			public CashbackTipConfirmAmountHelper(CpxMsrDevice owner)
				: base(owner)
			{
			}

			private bool IsCashbackAllowed()
			{
				return _owner.IsCashbackAllowed();
			}

			private bool IsTipAllowed()
			{
				return _owner.IsTipAllowed();
			}

			public event OperationCompleteCallback OperationComplete;
			private void OnOperationComplete(IMessageHandlerApi engine, ref CpxMessageResult result)
			{
				OperationCompleteCallback handler = OperationComplete;
				if (handler != null)
				{
					handler(engine, ref result, this);
				}
			}

			/// <summary>
			/// Resets enable_correct, so a restart behaves like the first pass. Earlier cashback
			/// and tip amounts are not cleared here; only a new entry overwrites them.
			/// </summary>
			public CpxEngineScript GetFirstScript()
			{
				enable_correct = false;
				if (IsCashbackAllowed())
				{
					return GetCashbackScript();
				}
				else if (IsTipAllowed())
				{
					return GetTipScript();
				}
				else
				{
					return GetConfirmAmountScript();
				}
			}

			/// <summary>
			/// A new AmountInputHelper is created per prompt, and its result handler is attached
			/// before the returned script runs.
			/// </summary>
			private CpxEngineScript GetCashbackScript()
			{
				AmountInputHelper amountInputHelper = new AmountInputHelper(_owner);
				CpxEngineScript subroutine = amountInputHelper.BuildSubroutine("PromptForCashback", PINPadMessageID.CASHBACK_AMOUNT);
				amountInputHelper.InputResult += cashback_helper_InputResult;
				return subroutine;
			}

			/// <summary>
			/// Correct or CorrEmpty after an earlier entry restarts the flow. Any other non-Amount
			/// input ends the flow with that input type, including Correct on the first screen. An
			/// Amount stores the cashback and moves on to tip or confirm.
			/// </summary>
			private void cashback_helper_InputResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, decimal amount)
			{
				CpxInputType inputType0 = InputType = inputType;
				if (enable_correct && (inputType0 == CpxInputType.CorrEmpty || inputType0 == CpxInputType.CorrectKey))
				{
					result = CpxMessageResult.TailCall(GetFirstScript());
					return;
				}

				if (inputType0 != CpxInputType.Amount)
				{
					result = CpxMessageResult.StopScript;
					OnOperationComplete(engine, ref result);
					return;
				}

				enable_correct = true;
				_cashbackAmount = amount;

				CpxEngineScript nextScript;
				if (IsTipAllowed())
				{
					nextScript = GetTipScript();
				}
				else
				{
					nextScript = GetConfirmAmountScript();
				}
				result = CpxMessageResult.TailCall(nextScript);
			}

			private CpxEngineScript GetTipScript()
			{
				AmountInputHelper amountInputHelper = new AmountInputHelper(_owner);
				CpxEngineScript subroutine = amountInputHelper.BuildSubroutine("PromptForTip", PINPadMessageID.TIP_AMOUNT);
				amountInputHelper.InputResult += tip_helper_InputResult;
				return subroutine;
			}

			/// <summary>
			/// Same rules as the cashback handler, except that an entered tip always leads to the
			/// confirm screen.
			/// </summary>
			private void tip_helper_InputResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, decimal amount)
			{
				CpxInputType inputType0 = InputType = inputType;
				if (enable_correct && (inputType0 == CpxInputType.CorrEmpty || inputType0 == CpxInputType.CorrectKey))
				{
					result = CpxMessageResult.TailCall(GetFirstScript());
					return;
				}

				if (inputType0 != CpxInputType.Amount)
				{
					result = CpxMessageResult.StopScript;
					OnOperationComplete(engine, ref result);
					return;
				}

				enable_correct = true;
				_tipAmount = amount;

				result = CpxMessageResult.TailCall(GetConfirmAmountScript());
			}

			/// <summary>
			/// The total is the original amount plus cashback and tip, with a null counting as 0.
			/// For example, 20.00 + 5.00 + 3.00 = 28.00. The total is stored in FinalPaymentAmount
			/// and shown in the current culture's currency format. The script sends "TIMEOUT." plus
			/// the invariant timeout digits first (30000 gives "TIMEOUT.30000"), then the display
			/// command, which waits for a key.
			/// </summary>
			private CpxEngineScript GetConfirmAmountScript()
			{
				use_amount = _origPaymentAmount + _cashbackAmount.GetValueOrDefault() + _tipAmount.GetValueOrDefault();

				_owner._paymentState.FinalPaymentAmount = use_amount;

				string title = this.GetCpxTransactionDesc();
				string prompt = GetCpxText(PINPadMessageID.CONFIRM_AMOUNT);
				string amount = use_amount.ToString("C");
				string ynLine = GetYesNoLine(enable_correct);
				int entryTimeout = _configuration.B2ConfigObject.Terminal.StandardEntryTimeout;
				string timeoutCmd = "TIMEOUT." + entryTimeout.ToString("D", CultureInfo.InvariantCulture);
				string cmd = BuildCpx58Mode01(title, prompt, amount, ynLine, waitForKeypress: true);
				return new CpxEngineScript("ConfirmAmount", ConfirmAmountInputHandler, new CpxScriptCommand[] { new CpxScriptCommand(timeoutCmd), new CpxScriptCommand(cmd, -1) });
			}

			/// <summary>
			/// Timeout cancels the device command and ends the flow as Timeout. F1 or Enter commits
			/// use_amount to _finalPaymentAmount and then shows the account-type screen or ends as
			/// EnterKey. F4 or Cancel ends as CancelKey. Correct restarts only if enable_correct is
			/// set, otherwise it ends as CorrEmpty.
			/// </summary>
			private void ConfirmAmountInputHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
			{
				if (message.MessageType == CpxMessageType.TimerExpired)
				{
					_owner.CancelCurrentCommand();

					InputType = CpxInputType.Timeout;
					result = CpxMessageResult.StopScript;
					OnOperationComplete(engine, ref result);
				}
				else if (message.MessageType == CpxMessageType.StandardMessage && Is58Response(message.Data))
				{
					CpxInputType inputType = InputType = ParseCpx58Mode1Response(message.Data);

					switch (inputType)
					{
						case CpxInputType.F1Key:
						case CpxInputType.EnterKey:
							this._finalPaymentAmount = use_amount;
							if (_owner.ShouldPromptForAccountType())
							{
								result = CpxMessageResult.TailCall(GetAccountTypeScript());
							}
							else
							{
								InputType = CpxInputType.EnterKey;
								result = CpxMessageResult.StopScript;
								OnOperationComplete(engine, ref result);
							}
							break;

						case CpxInputType.F4Key:
						case CpxInputType.CancelKey:
							InputType = CpxInputType.CancelKey;
							result = CpxMessageResult.StopScript;
							OnOperationComplete(engine, ref result);
							break;

						case CpxInputType.F2F3Key:
						case CpxInputType.CorrectKey:
							// corr
							if (enable_correct)
							{
								result = CpxMessageResult.TailCall(GetFirstScript());
							}
							else
							{
								InputType = CpxInputType.CorrEmpty;
								result = CpxMessageResult.StopScript;
								OnOperationComplete(engine, ref result);
							}
							break;

						default:
							// Depends on the declaration order of CpxInputType. Any type ordered
							// after Amount redraws the same screen, and any other type ends the
							// flow with that type.
							if (inputType > CpxInputType.Amount)
							{
								result = CpxMessageResult.TailCall(GetConfirmAmountScript());
							}
							else
							{
								InputType = inputType;
								result = CpxMessageResult.StopScript;
								OnOperationComplete(engine, ref result);
							}
							break;
					}
				}
			}

			/// <summary>
			/// Lays the labels onto a copy of CpxBlankLine: cheque at column 0, savings at column
			/// 13, and the correction label at column 6 only when correction is enabled. Each label
			/// must fit inside the blank line from its column, or CopyTo throws.
			/// </summary>
			private CpxEngineScript GetAccountTypeScript()
			{
				char[] sblLine1 = CpxBlankLine.ToCharArray();
				string cheq = GetCpxText(PINPadMessageID.CHEQ);
				string sav = GetCpxText(PINPadMessageID.SAV);
				string corr = GetCpxText(PINPadMessageID.CORR);
				cheq.CopyTo(0, sblLine1, 0, cheq.Length);
				sav.CopyTo(0, sblLine1, 13, sav.Length);
				if (enable_correct)
				{
					corr.CopyTo(0, sblLine1, 6, corr.Length);
				}

				string title = GetCpxText(PINPadMessageID.SELECT_ACCOUNT);
				string prompt = CpxBlankLine;
				string end = CpxBlankLine;
				string ynLine = new string(sblLine1);

				int entryTimeout = _configuration.B2ConfigObject.Terminal.StandardEntryTimeout;
				string timeoutCmd = "TIMEOUT." + entryTimeout.ToString("D", CultureInfo.InvariantCulture);
				string cmd = BuildCpx58Mode01(title, prompt, end, ynLine, waitForKeypress: true);

				return new CpxEngineScript("AccountType", AccountTypeInputHandler, new CpxScriptCommand[] { new CpxScriptCommand(timeoutCmd), new CpxScriptCommand(cmd, -1) });
			}

			/// <summary>
			/// F1 selects Checking and F4 selects Savings, and both are reported as EnterKey. F4 is
			/// not a cancel here, unlike the confirm screen. Cancel, correction and the remaining
			/// types follow the confirm-screen rules, and this screen is redrawn for types ordered
			/// after Amount.
			/// </summary>
			private void AccountTypeInputHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
			{
				if (message.MessageType == CpxMessageType.TimerExpired)
				{
					_owner.CancelCurrentCommand();

					InputType = CpxInputType.Timeout;
					result = CpxMessageResult.StopScript;
					OnOperationComplete(engine, ref result);
				}
				else if (message.MessageType == CpxMessageType.StandardMessage && Is58Response(message.Data))
				{
					CpxInputType inputType = InputType = ParseCpx58Mode1Response(message.Data);

					switch (inputType)
					{
						case CpxInputType.F1Key:
							_owner._accountType = AccountType.Checking;
							InputType = CpxInputType.EnterKey;
							result = CpxMessageResult.StopScript;
							OnOperationComplete(engine, ref result);
							break;

						case CpxInputType.F4Key:
							_owner._accountType = AccountType.Savings;
							InputType = CpxInputType.EnterKey;
							result = CpxMessageResult.StopScript;
							OnOperationComplete(engine, ref result);
							break;

						case CpxInputType.CancelKey:
							InputType = CpxInputType.CancelKey;
							result = CpxMessageResult.StopScript;
							OnOperationComplete(engine, ref result);
							break;

						case CpxInputType.F2F3Key:
						case CpxInputType.CorrectKey:
							// corr
							if (enable_correct)
							{
								result = CpxMessageResult.TailCall(GetFirstScript());
							}
							else
							{
								InputType = CpxInputType.CorrEmpty;
								result = CpxMessageResult.StopScript;
								OnOperationComplete(engine, ref result);
							}
							break;

						default:
							if (inputType > CpxInputType.Amount)
							{
								result = CpxMessageResult.TailCall(GetAccountTypeScript());
							}
							else
							{
								InputType = inputType;
								result = CpxMessageResult.StopScript;
								OnOperationComplete(engine, ref result);
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// Script command that runs in code: SelfExecute returns the owner's CalculateInteracMac
		/// result, and Command only labels it.
		/// </summary>
		private class CalculateMacCommand : CpxScriptCommand
		{
			public CalculateMacCommand()
			{
				Command = "CalculateMac" + "()";
			}

			internal override bool CanSelfExecute { get { return true; } }

			internal override bool SelfExecute(IScriptCommandApi api)
			{
				return api.Owner.CalculateInteracMac();
			}
		}

		public partial class V2ConfigFormatter
		{
			/// <summary>
			/// Every write goes to this writer. The layout is "[name]" or "[class:name]" section
			/// headers, "key=value" lines, "; " comments and a blank line after each section.
			/// </summary>
			readonly TextWriter tw;

			public V2ConfigFormatter(TextWriter tw)
			{
				this.tw = tw;
			}

			/// <summary>
			/// This overload always adds surrounding quotes.
			/// </summary>
			public static string QuoteString(string s)
			{
				return QuoteString(s, true);
			}

			/// <summary>
			/// s must not be null. Each UTF-16 unit is handled on its own. Letters, digits,
			/// punctuation, symbols and unassigned code points are copied, except '"'. '[' becomes
			/// "[[", units below 32 become "[name]" from RbaUtil.GetControlName, and space is
			/// copied. Any other unit becomes "[U+XXXX]", for example '"' gives "[U+0022]" and DEL
			/// gives "[U+007F]".
			/// </summary>
			public static string QuoteString(string s, bool forceQuotes)
			{
				bool hasSpecial = false;

				var sb = new StringBuilder(s.Length);

				for (int i = 0; i < s.Length; i++)
				{
					char c = s[i];

					if (c == '[')
					{
						hasSpecial = true;
						sb.Append("[[");
						continue;
					}

					UnicodeCategory uc = Char.GetUnicodeCategory(c);
					switch (uc)
					{
						case UnicodeCategory.UppercaseLetter:
						case UnicodeCategory.LowercaseLetter:
						case UnicodeCategory.TitlecaseLetter:
						case UnicodeCategory.ModifierLetter:
						case UnicodeCategory.OtherLetter:

						case UnicodeCategory.DecimalDigitNumber:
						case UnicodeCategory.LetterNumber:
						case UnicodeCategory.OtherNumber:

						case UnicodeCategory.ConnectorPunctuation:
						case UnicodeCategory.DashPunctuation:
						case UnicodeCategory.OpenPunctuation:
						case UnicodeCategory.ClosePunctuation:
						case UnicodeCategory.InitialQuotePunctuation:
						case UnicodeCategory.FinalQuotePunctuation:
						case UnicodeCategory.OtherPunctuation:

						case UnicodeCategory.MathSymbol:
						case UnicodeCategory.CurrencySymbol:
						case UnicodeCategory.OtherSymbol:

						case UnicodeCategory.OtherNotAssigned:
							if (c != '"')
							{
								sb.Append(c);
								continue;
							}
							break;

						default:
							break;
					}

					// A space also marks the string as special. So QuoteString("A B", false) gives
					// "\"A B\"", while QuoteString("AB", false) stays AB.
					hasSpecial = true;
					if (c < 32)
					{
						hasSpecial = true;
						sb.Append('[').Append(RbaUtil.GetControlName((byte)c)).Append(']');
					}
					else if (c == ' ')
					{
						sb.Append(' ');
					}
					else
					{
						hasSpecial = true;
						sb.AppendFormat("[U+{0:X4}]", (int)c);
					}
				}

				// Quotes are also added for an empty result or a leading or trailing space, even
				// when forceQuotes is false.
				if (forceQuotes || hasSpecial || sb.Length == 0 || sb[0] == ' ' ||
					sb[sb.Length - 1] == ' ')
				{
					sb.Insert(0, '\"');
					sb.Append('\"');
				}

				return sb.ToString();
			}

			void WriteComment(string comment)
			{
				this.tw.WriteLine("; " + comment);
			}

			void WriteKeyless(string value)
			{
				this.tw.WriteLine(value);
			}

			void WriteEntry(string key, string value)
			{
				this.tw.WriteLine(key + "=" + value);
			}

			void WriteEntry(string key, bool value)
			{
				this.tw.WriteLine(key + "=" + value.ToString());
			}

			void WriteEntry(string key, int value)
			{
				this.tw.WriteLine(key + "=" + value.ToString());
			}

			/// <summary>
			/// Null or empty values write nothing, not even the key.
			/// </summary>
			void WriteNonBlank(string key, string value)
			{
				if (String.IsNullOrEmpty(value))
				{
					return;
				}
				WriteEntry(key, value);
			}

			void BeginSection(string name)
			{
				BeginSection(null, name);
			}

			/// <summary>
			/// A non-empty className gives "[className:name]". A null or empty one gives "[name]".
			/// </summary>
			void BeginSection(string className, string name)
			{
				string fullName;

				if (!String.IsNullOrEmpty(className))
				{
					fullName = className + ":" + name;
				}
				else
				{
					fullName = name;
				}

				this.tw.WriteLine("[{0}]", fullName);
			}

			void EndSection()
			{
				this.tw.WriteLine();
			}

			/// <summary>
			/// Writes a "[Script:name]" section with one quoted command per line. A command with a
			/// nonzero duration is prefixed with it, so duration -1 and command X give -1,"X".
			/// Self-executing commands get a warning comment line first.
			/// </summary>
			void WriteScript(string scriptName, CpxScriptCommand[] commands)
			{
				this.BeginSection("Script", scriptName);

				foreach (CpxScriptCommand command in commands)
				{
					if (command.CanSelfExecute)
					{
						this.WriteComment("WARNING: the following command is marked as self-execute and will probably not work");
					}

					string quoted_value = V2ConfigFormatter.QuoteString(command.Command);
					if (command.Duration != 0)
					{
						WriteKeyless(String.Format("{0},{1}", command.Duration, quoted_value));
					}
					else
					{
						WriteKeyless(quoted_value);
					}
				}

				this.EndSection();
			}
		}
	}
}
