/*
 * Drives the device's EMV chip dialog: it opens and closes the session, turns each asynchronous
 * EMV request from the device into a handler result or a small script, and sends the replies back.
 * EmvStateMessageHandler routes each request by service to a Handle method. Most handlers do not
 * reply directly. They return a CallSubroutine or TailCall script whose "EMVCMD." commands come
 * back through RunEmvSubcommand, which passes their fields to a SendEmv...Reply method. Shared
 * fields such as _emvSessionOpen, _chipMode, _langSelected and goOnlineMessage carry state from
 * one request to the next, so handlers depend on the order in which the device sends requests.
 */
using ZalroNo;
using MsrLib;
using MsrLib.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RbaLib
{
	internal partial class CpxMsrDevice : MsrDeviceDriverBase
	{
		#region EMV Session Management
		/// <summary>
		/// Returns true if the session is already open or the device confirms OpenSession with OK,
		/// and false on start failure, timeout or a non-OK status. The lock serialises concurrent
		/// openers, so only one caller installs the temporary callback at a time.
		/// </summary>
		private bool OpenEmvSession()
		{
			lock (_emvSyncMessageSyncRoot) {
				// Guard against being called twice (don't know if that ever happens)
				if (_emvSessionOpen) {
					log.LogMessage(MsrLogLevel.Verbose, "Ignoring redundant OpenEmvSession() call");
					return true;
				}

				CpxEmvSyncMessage rsp = null;
				ManualResetEvent rspSignal = new ManualResetEvent(false);
				// Saved so the temporary callback can forward non-OpenSession responses and so the
				// finally block can restore it on every exit path.
				CpxEmvSyncResponseCallback oldSyncResponse = dev.EmvSyncResponseReceived;
				try {
					// Captures only the OpenSession response and passes every other sync message
					// to the previous handler. rsp is read only after WaitOne succeeds, and the
					// wait orders that read after the callback's write.
					dev.EmvSyncResponseReceived = delegate (CpxEmvCommManager sender, CpxEmvSyncMessage message) {
						if (message.Function == CpxEmvSyncFunction.OpenSession) {
							rsp = message;
							rspSignal.Set();
						} else {
							if (oldSyncResponse != null) {
								oldSyncResponse(sender, message);
							}
						}
					};

					if (!dev.StartEmvSession())
						return false;

					// 3.5 seconds is from staring at CPX_SF_VEGACRS.pdc and figuring out the chain of
					// requests and manual delays it does.
					if (!rspSignal.WaitOne(3500, false)) {
						log.LogMessage(MsrLogLevel.Warning, "Timed out waiting for response to VEGA Open Session request");
						return false;
					}

					CpxEmvCommandStatus status = CpxEmvCommManager.GetEmvSyncCommandStatus(rsp);
					if (status == CpxEmvCommandStatus.OK) {
						log.LogMessage(MsrLogLevel.Verbose, "VEGA session now open");
						_emvSessionOpen = true;
						// Reset so waiters on _emvClosedSignal block again until this new session
						// is closed, either here or by the device.
						_emvClosedSignal.Reset();
						return true;
					} else {
						log.LogMessage(MsrLogLevel.Error, "Cannot open VEGA session: " + status.ToString());
						return false;
					}
				}
				finally {
					dev.EmvSyncResponseReceived = oldSyncResponse;
				}
			}
		}

		/// <summary>
		/// Runs without the open lock and is a no-op when no session is open. The closed signal is
		/// set before the flag is cleared, so anything waiting on the signal wakes as soon as the
		/// device has been told to stop.
		/// </summary>
		private bool CloseEmvSession()
		{
			// If we're not open, there's nothing to do
			if (!_emvSessionOpen)
				return true;

			dev.StopEmvSession();
			_emvClosedSignal.Set();
			_emvSessionOpen = false;
			log.LogMessage(MsrLogLevel.Verbose, "EMV session now closed");

			return true;
		}
		#endregion

		#region EMV message parsing

		/// <summary>
		/// Lazily decodes a list of length-prefixed entries: one length byte followed by that many
		/// ASCII bytes used as the AID. For example, count 4 over bytes 3,'A','B','C' yields one
		/// entry "ABC". Each enumeration parses the bytes again, and count 0 yields nothing.
		/// </summary>
		private IEnumerable<ApplicationListEntry> ParseSelectApplication(byte[] buffer, int offset, int count)
		{
			int appCount = 0;
			int stop = offset + count;
			while (offset < stop)
			{
                appCount++;
                int len = buffer[offset++];
				string AID = Encoding.ASCII.GetString(buffer, offset, len);
				offset += len;

				yield return new ApplicationListEntry(AID);
			}
		}

		/// <summary>
		/// Builds one debug line for an async message. Service and reason values with no enum name
		/// print as hex, for example "Unknown 0a".
		/// </summary>
		void TraceEmvAsyncMessage(CpxEmvAsyncMessage msg)
		{
			string serviceName;
			if (Enum.IsDefined(typeof(VegaEmvService), msg.Service))
				serviceName = msg.Service.ToString();
			else
				serviceName = string.Format("Unknown {0:x2}", (byte)msg.Service);

			string reasonName;
			// For callbacks the reason byte holds a step value, so it is printed as VegaEmvStep.
			// No IsDefined check is made on this path.
			if (msg.Service == VegaEmvService.EMV_CALL_BACK)
				reasonName = ((VegaEmvStep)msg.Reason).ToString();
			else {
				if (Enum.IsDefined(typeof(VegaEmvReason), msg.Reason))
					reasonName = msg.Reason.ToString();
				else
					reasonName = string.Format(CultureInfo.InvariantCulture, "Unknown {0:x2}", (byte)msg.Reason);
			}

			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("EMV async message: Service = {0}, Status = {1}", serviceName, reasonName);
			switch (msg.Service) {
				case VegaEmvService.EMV_SELECT_LANGUAGE:
                    if (msg.DataCount == 0)
						sb.Append(" (No language provided)");
					else
						sb.AppendFormat(" Language={0}", Encoding.ASCII.GetString(msg.Data, msg.DataOffset, msg.DataCount));
					break;
				case VegaEmvService.EMV_SELECT_APPLICATION:
					sb.Append(" List: ");
					foreach (var entry in ParseSelectApplication(msg.Data, msg.DataOffset, msg.DataCount))
					{
						sb.AppendFormat("{0} = '{1}'; ", entry.AID, entry.Name);
					}
					// Drops the trailing space of the last "; " separator. With an empty list it
					// drops the space after "List:" instead.
					--sb.Length;
					break;
				case VegaEmvService.EMV_CONFIRM:
					sb.AppendFormat(" Application Name = '{0}'", Encoding.ASCII.GetString(msg.Data, msg.DataOffset, msg.DataCount));
					break;
			}
			log.LogMessage(MsrLogLevel.Debug1, sb.ToString());
		}

		/// <summary>
		/// Handles messages from the device that occur while we are sending commands to the chip.
		/// </summary>
		/// <param name="engine"></param>
		/// <param name="message"></param>
		/// <param name="result"></param>
		private void EmvStateMessageHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
		{
			if (message.MessageType == CpxMessageType.ScriptError) {
				TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError));

				result = CpxMessageResult.Handled;
				return;
			}

			if (message.MessageType != CpxMessageType.EmvAsyncMessage)
				return;

			CpxEmvAsyncMessage msg = message.AsyncMessage;

			if (log.WillLog(MsrLogLevel.Debug1))
				TraceEmvAsyncMessage(msg);

			// The device ended the session on its own. The flag is cleared and the signal set so
			// that a later OpenEmvSession starts a new session instead of returning early.
			if (msg.Service == VegaEmvService.EMV_SERVICE_NONE && msg.Status == CpxEmvAsyncMessageStatus.EmvClosedSession) {
				// VEGA closed the session without our permission
				_emvSessionOpen = false;
				_emvClosedSignal.Set();
				log.LogMessage(MsrLogLevel.Debug1, "VEGA session terminated by device");

				result = CpxMessageResult.Handled;
				return;
			}

			switch (msg.Service) {
				case VegaEmvService.EMV_START:
					HandleEmvStart(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_STOP_TRANSACTION:
					HandleEmvStopTransaction(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_SELECT_LANGUAGE:
					HandleEmvSelectLanguage(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_SELECT_APPLICATION:
					HandleEmvSelectApplication(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_PASS_ICC_CVM_LIST:
					// For now, just reply with OK, we don't support CVM checks
					result = CpxMessageResult.Handled;
					break;
				case VegaEmvService.EMV_GET_AMOUNT:
					HandleEmvGetAmount(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_GET_PREVIOUS_AMOUNT:
					HandleEmvGetPreviousAmount(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_GO_ONLINE:
					HandleEmvGoOnline(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_RELEASE_SSA:
					HandleEmvReleaseSsa(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_CALL_BACK:
					HandleEmvCallback(engine, msg, ref result);
					break;
				case VegaEmvService.EMV_CONFIRM:
					HandleEmvConfirm(engine, msg, ref result);
					break;

				// The default case shares the empty body with the listed services, so any
				// unrecognised service is ignored in the same way.
				default:
					// Requests we are not interested in at this point in time
				case VegaEmvService.EMV_SELECT_ACCOUNT:
				case VegaEmvService.EMV_GET_ONLINE_PIN:
				case VegaEmvService.EMV_PROMPT_FORCE_ONLINE:
				case VegaEmvService.EMV_CHECK_HOT_LIST:
				case VegaEmvService.EMV_PROMPT_PIN_BYPASS:
				case VegaEmvService.EMV_AS_REQUESTED:
				case VegaEmvService.EMV_GET_TLV:
				case VegaEmvService.EMV_GET_VERSIONS:
					break;
			}
		}

		/// <summary>
		/// Runs the "EMVCMD." script commands built by the handlers below. The name after the
		/// prefix is upper-cased, so matching ignores case. The remaining split fields are passed
		/// on as argv, and each Send method reads its values from argv[1] onward.
		/// </summary>
		private bool RunEmvSubcommand(IScriptCommandApi api, CpxScriptCommand cmd)
		{
			string[] argv = cmd.Command.Substring("EMVCMD.".Length).Split(FS_array);
			string argv0up = argv[0].ToUpperInvariant();
			switch (argv0up)
			{
				case "EMV_RELEASE_SSA":
					return SendEmvAsyncReply(VegaEmvService.EMV_RELEASE_SSA, VegaEmvReason.EMV_OK, (byte[])null, true);

				case "EMV_SELECT_LANGUAGE":
					return SendEmvSelectLanguageReply(argv);

				case "EMV_SELECT_APPLICATION":
					return SendEmvSelectApplicationReply(argv);

				case "EMV_GET_PREVIOUS_AMOUNT":
					return SendEmvGetPreviousAmountReply(argv);

				case "EMV_GET_AMOUNT":
					return SendEmvGetAmountReply(argv);
			}

			log.LogMessage(MsrLogLevel.Error, "Asked to execute unknown EMV subcommand '{0}'", argv0up);
			return false;
		}

		/// <summary>
		/// Returns the device's send result so the script command fails when the send fails. Before
		/// that, a failure either starts MSR fallback or terminates the payment with an internal
		/// error, depending on fallbackIfFailed.
		/// </summary>
		private bool SendEmvAsyncReply(VegaEmvService service, VegaEmvReason reason, byte[] payload, bool fallbackIfFailed)
		{
			CpxEmvCommandStatus status;
			bool ok = dev.SendEmvAsyncCommand(service, reason, payload, out status);
			if (!ok) {
				if (fallbackIfFailed) {
					DoMsrFallback(MsrFallbackReasonCode.EmvCodeMalfunction, FallbackMode.Technical, "Error sending " + service.ToString() + " message: " + status.ToString());
				} else {
					log.LogMessage(MsrLogLevel.Error, "Error sending to " + service.ToString() + " message: " + status.ToString());
					TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, service.ToString() + " message failed"));
				}
			}
			return ok;
		}

		private bool SendEmvAsyncReply(VegaEmvService service, VegaEmvReason reason, string payload, bool fallbackIfFailed)
		{
			// ASCII-encodes the payload string, so a null string fails here, before anything is
			// sent to the device.
			byte[] payloadBytes = Encoding.ASCII.GetBytes(payload);
			return SendEmvAsyncReply(service, reason, payloadBytes, fallbackIfFailed);
		}

		/// <summary>
		/// A non-OK EMV_START leads to fallback. Otherwise _chipMode is set, and
		/// DoSemiChipTransaction later clears it again.
		/// </summary>
		private void HandleEmvStart(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			// No need to do anything unless this is one of our semi-chip test cases, in which EVM_START fails
			if (msg.Reason != VegaEmvReason.EMV_OK) {
				log.LogMessage(MsrLogLevel.Warning, "HandlEmvStart(): VEGA replied to EMV_START with status " + msg.Reason.ToString());
				DoMsrFallback(MsrFallbackReasonCode.EmvCodeMalfunction, FallbackMode.Technical, "EMV_START failed: " + msg.Reason.ToString());
			}
			else {
				_chipMode = true;
			}

			result = CpxMessageResult.Handled;
		}

		private void HandleEmvReleaseSsa(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			// Replies through a script rather than directly, so the send happens as an engine
			// command handled by the EMV_RELEASE_SSA case in RunEmvSubcommand.
			CpxEngineScript rsp = new CpxEngineScript("HandleEmvReleaseSsa", null, new CpxScriptCommand[] {
				new CpxScriptCommand("EMVCMD.EMV_RELEASE_SSA"),
			});

			result = CpxMessageResult.CallSubroutine(rsp);
		}

		/// <summary>
		/// Closes the session before acting on the outcome, so every exit path, contactless
		/// included, leaves _emvSessionOpen false.
		/// </summary>
		private void HandleEmvStopTransaction(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			CloseEmvSession();

			// Cheesy way to tell whether this is a contactless transaction
			if (!_didEmvStart) {
				log.LogMessage(MsrLogLevel.Information, "Got EMV_STOP_TRANSACTION for cless: Reason = {0}", msg.Reason.ToString());
				RunBackgroundScript("ClessFallbackScript", _configuration.Read.ClessFallbackScript);
				return;
			}

			MsrInputEventFields fields;
			CpxScriptCommand[] extraScript = null;

			ChipData chipData = new ChipData(CpxTlvParser.ParseTlvData(msg.Data, msg.DataOffset, msg.DataCount));

			switch (msg.Reason) {
				case VegaEmvReason.EMV_END_OF_EMV_DIALOG:
					// Only Return-mode payments go on as a semi-chip flow after the end of the EMV
					// dialog. Other modes fall through to a chip-problem cancel.
					if (_paymentState.PaymentMode == PaymentMode.Return) {
						ContinueSemiChipTransaction(engine, msg, ref result);
						return;
					}
					else
						goto default;

				case VegaEmvReason.EMV_CARD_REMOVED:
					fields = CreateCancelResult(PaymentCancelReason.CardRemoved, msg.Reason.ToString());
					break;

				case VegaEmvReason.EMV_DECLINED:
				case VegaEmvReason.EMV_CARD_OR_APP_BLOCKED:
				case VegaEmvReason.EMV_AID_BLOCKED:
					// The decline script is attached for all three reasons, including declines
					// that are reported as PaymentComplete.
					extraScript = _configuration.Completion.DeclineScript;
					// Only MSR decline outcomes can be considered approval; not declines due to 
					// blocked AID or other chip-level issues.
					if (msg.Reason == VegaEmvReason.EMV_DECLINED && !ChipDeclineNeedsReversal(chipData)) {
	                    fields = new MsrInputEventFields();
	                    fields.EventType = OldMsrEventType.PaymentComplete;
					}
					else
						fields = CreateCancelResult(PaymentCancelReason.ChipDeclined, msg.Reason.ToString());
					break;

				case VegaEmvReason.EMV_CHIP_DATA_INACCESSIBLE:
					// A true return means fallback took over the payment. Otherwise the
					// chip-problem cancel in the default case ends it.
					if (DoMsrFallback(MsrFallbackReasonCode.ChipMalfunction, FallbackMode.Technical, msg.Reason.ToString()))
						return;

					goto default;

				case VegaEmvReason.EMV_NO_AID_MATCH:
					// The terminal tried to select an application from the card and the card gave back a file not found message
					if (DoMsrFallback(MsrFallbackReasonCode.EmvNotSupported, FallbackMode.BrandNotPresent, msg.Reason.ToString()))
						return;

					goto default;
				
				case VegaEmvReason.EMV_APPROVED:
					fields = new MsrInputEventFields();
					fields.EventType = OldMsrEventType.PaymentComplete;
					extraScript = _configuration.Completion.ApprovalScript;
					break;

				default:
					fields = CreateCancelResult(PaymentCancelReason.ChipProblem, msg.Reason.ToString());
					break;
			}

			// Every path that reaches here has assigned fields. The parsed chip data and the
			// chip-mode flag are attached to every outcome.
			fields.ChipData = chipData;
			fields.ChipMode = true;
			TerminatePayment(fields, extraScript);
		}

		/// <summary>
		/// The delegate command is passed only the script API, so the stop-transaction message is
		/// kept in goOnlineMessage for DoSemiChipTransaction to read.
		/// </summary>
		private void ContinueSemiChipTransaction(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			// 0x81 Normal end of dialog
			// save goOnlineMessage
			goOnlineMessage = msg;

			CpxDelegateScriptCommand cmd = new CpxDelegateScriptCommand("DoSemiChipTransaction()", DoSemiChipTransaction);
			CpxEngineScript script = new CpxEngineScript("DoSemiChipTransaction", null, new CpxScriptCommand[] { cmd });
			result = CpxMessageResult.CallSubroutine(script);
		}

		/// <summary>
		/// Card data comes from tag 0xFF1D, parsed as E2EE data, when that tag is present.
		/// Otherwise it comes from tag 57, decoded as track 2. If neither can be used, fallback
		/// starts. True is returned on every path, so the script command counts as successful even
		/// after fallback.
		/// </summary>
		private bool DoSemiChipTransaction(IScriptCommandApi api)
		{
			CpxEmvAsyncMessage msg = goOnlineMessage;
			_chipMode = false;

			ChipData chipData = new ChipData(CpxTlvParser.ParseTlvData(msg.Data, msg.DataOffset, msg.DataCount));

			MsrInputEventFields results;

			ChipDataElement e2eeElement = chipData[0xFF1D];
			ChipDataElement track2Element;

			if (e2eeElement != null) {
				Parse6IResult parseSredResult = Parse_ChipTag_VegaE2EEData(e2eeElement.Value);
				if (parseSredResult.evtFields == null) {
					DoMsrFallback(MsrFallbackReasonCode.EmvCodeMalfunction, FallbackMode.Technical, "Unable to parse E2EE tag data");
					return true;
				}

				results = parseSredResult.evtFields;
				_paymentState.PANMasked = parseSredResult.sredData.maskedpan;
				SetTrack2SredMac(parseSredResult.sredData);
			}
			else {
				results = new MsrInputEventFields();

				track2Element = chipData[0x57];

				if (track2Element != null) {
					results.Track2 = (SecretString)ChipTags.Formats.Decode_cn(track2Element);
				} else {
					DoMsrFallback(MsrFallbackReasonCode.EmvCodeMalfunction, FallbackMode.Technical, "Missing tag 57");
					return true;
				}
			}

			results.ChipMode = false;
			// POS entry modes https://en.wikipedia.org/wiki/ISO_8583#Application_ID_.22Entry_mode.22
			if (_didEmvStart) {
				results.EntryMode = "icc";
				_paymentState.CardEntryMode = CardEntryMode.icc;
			}
			else {
				results.EntryMode = "ricc";
				_paymentState.CardEntryMode = CardEntryMode.ricc;
			}

			// Kept for later use before authorization is requested with the same object.
			_emvGoOnlineData = results;

			// Continue processing the authorization
			RequestAuthorization(results);

			return true;
		}


		/// <summary>
		/// Only a two-byte code equal to "en" or "fr" sets the language. Another length logs a
		/// warning, and any other two-byte code is ignored without a log. _langSelected may already
		/// be true from earlier in the payment, and then no prompt is shown.
		/// </summary>
		private void HandleEmvSelectLanguage(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			// If they pass us a language, just set it and reply without prompting PIN-pad
			if (msg.DataCount > 0) {
                if (msg.DataCount != 2)
					log.LogMessage(MsrLogLevel.Warning, string.Format("EMV_SELECT_LANGUAGE with unexpected length {0}, will prompt for language", msg.DataCount));
				else {
					string isoLang = Encoding.ASCII.GetString(msg.Data, msg.DataOffset, msg.DataCount);

					if (isoLang == "en") {
						SetPaymentLanguage(ZalroNo.TxnObject.Language.English);
						_langSelected = true;
					} else if (isoLang == "fr") {
						SetPaymentLanguage(ZalroNo.TxnObject.Language.French);
						_langSelected = true;
					}
				}
			}


			CpxEngineScript script;
			if (!_langSelected) {
				// prompt customer to select a language
				string[] languages = new string[] { ZalroNo.TxnObject.LanguageToString(ZalroNo.TxnObject.Language.English), ZalroNo.TxnObject.LanguageToString(ZalroNo.TxnObject.Language.French), };
				string cmd = BuildCpx6CScrollSelect(GetCpxText(ZalroNo.Message.PINPadMessageID.SELECT_LANGUAGE), languages, _configuration.B2ConfigObject.Terminal.StandardEntryTimeout);

				// The prompt script gets its own message handler, which receives the scroll-select
				// reply or the timer expiry.
				script = new CpxEngineScript("HandleEmvSelectLanguage_Prompt", EmvSelectLanguageMessageHandler, new CpxScriptCommand[] {
					new CpxScriptCommand(cmd, -1),
				});
			} else {
				// Customer language already known
				script = new CpxEngineScript("HandleEmvSelectLanguage_Reply", null, new CpxScriptCommand[] {
					new CpxScriptCommand("EMVCMD.EMV_SELECT_LANGUAGE\u001C"),
				});
			}

			result = CpxMessageResult.CallSubroutine(script);
		}

		/// <summary>
		/// Messages other than a timer expiry or a 6C reply leave result unchanged.
		/// </summary>
		private void EmvSelectLanguageMessageHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
		{
			if (message.MessageType == CpxMessageType.TimerExpired) {
				CancelCurrentCommand();
				TerminatePayment(CreateCancelResult(PaymentCancelReason.Timeout, "Timeout during language prompt"));
				return;
			}

			if (message.MessageType == CpxMessageType.StandardMessage && Is6CResponse(message.Data)) {
				CpxInputType response = ParseCpx6CScrollSelectResponse(message.Data);
				// Replies outside the LanguageEnglish..LanguageFrench range are not languages.
				// Cancel and empty-correction end the payment as a user cancel, and anything else
				// ends it as an internal error.
				if (response < CpxInputType.LanguageEnglish || response > CpxInputType.LanguageFrench) {
					switch (response) {
                        case CpxInputType.UserCancel:
                        case CpxInputType.CorrEmpty:
                            TerminatePayment(CreateCancelResult(PaymentCancelReason.UserCancel, "SELECT_LANGUAGE result " + response.ToString()));
							break;
						default:
							TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, "SELECT_LANGUAGE result " + response.ToString()));
							break;
					}
				} else {
					// Relies on the language input values following the same order as
					// TxnObject.Language. For example, LanguageEnglish minus itself gives 0, which
					// is cast to the language at ordinal 0.
					TxnObject.Language lang = (TxnObject.Language)(response - CpxInputType.LanguageEnglish);

					SetPaymentLanguage(lang);
					_langSelected = true;

					// Reads _language, which SetPaymentLanguage is expected to have updated. For a
					// language other than English or French the code stays empty.
					string isoLang = "";
					switch (_language) {
						case TxnObject.Language.English: isoLang = "en"; break;
						case TxnObject.Language.French: isoLang = "fr"; break;
					}

					CpxEngineScript script = new CpxEngineScript("HandleEmvSelectLanguage_Reply", null, new CpxScriptCommand[] {
						new CpxScriptCommand("EMVCMD.EMV_SELECT_LANGUAGE\u001C" + isoLang),
					});
					// TailCall replaces the prompt script with the reply script instead of nesting
					// it under the prompt.
					result = CpxMessageResult.TailCall(script);
				}

				return;
			}
		}

		private bool SendEmvSelectLanguageReply(string[] argv)
		{
			return SendEmvSelectLanguageResponse(argv[1]);
		}

		private bool SendEmvSelectLanguageResponse(string isoCode)
		{
			return SendEmvAsyncReply(VegaEmvService.EMV_SELECT_LANGUAGE, VegaEmvReason.EMV_OK, isoCode, true);
		}

		/// <summary>
		/// Zero applications start fallback and leave result unset. More than one is delegated to
		/// EmvAppSelectionManager for a choice. Exactly one is answered directly.
		/// </summary>
		private void HandleEmvSelectApplication(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			// Since we really only support one brand in this engine, this code is pretty degenerate.
			List<ApplicationListEntry> apps = new List<ApplicationListEntry>(ParseSelectApplication(msg.Data, msg.DataOffset, msg.DataCount));

			if (apps.Count == 0)	// should never happen
			{
				DoMsrFallback(MsrFallbackReasonCode.EmvCodeMalfunction, FallbackMode.BrandNotPresent, "EMV_SELECT_APPLICATION received with no applications!");
				return;
			}

			CpxEngineScript rsp;
			if (apps.Count > 1) {
				// Select a card configured more than one AID, have the user pick which one
				string[] brands = new string[apps.Count];
				for (int i = 0; i < apps.Count; ++i) {
						brands[i] = apps[i].Name;
				}

				string cmd = BuildCpx6CScrollSelect(GetCpxText(ZalroNo.Message.PINPadMessageID.SELECT_APP), brands, _configuration.B2ConfigObject.Terminal.StandardEntryTimeout);

				EmvAppSelectionManager app_sel = new EmvAppSelectionManager(this, apps);
				rsp = app_sel.CreateEngineScript();
			} else {
				// Simple case where there is only one AID
				rsp = EmvAppSelectionManager.CreateReplyScript(apps[0]);
			}

			result = CpxMessageResult.CallSubroutine(rsp);
		}

		private bool SendEmvSelectApplicationReply(string[] argv)
		{
			return SendEmvSelectApplicationReply(argv[1]);
		}

		/// <summary>
		/// The descriptor string is sent as ASCII exactly as it came from the script field.
		/// </summary>
		private bool SendEmvSelectApplicationReply(string appdescriptor)
		{
			return SendEmvAsyncReply(VegaEmvService.EMV_SELECT_APPLICATION, VegaEmvReason.EMV_OK, appdescriptor, true);
		}

		private void HandleEmvGetPreviousAmount(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			// Always reports a previous amount of "0".
			CpxEngineScript script = new CpxEngineScript("HandleEmvGetPreviousAmount_Reply", null, new CpxScriptCommand[] {
					new CpxScriptCommand("EMVCMD.EMV_GET_PREVIOUS_AMOUNT\u001C0"),
				});
			result = CpxMessageResult.CallSubroutine(script);
		}

		private bool SendEmvGetPreviousAmountReply(string[] argv)
		{
			return SendEmvGetPreviousAmountReply(argv[1]);
		}

		private bool SendEmvGetPreviousAmountReply(string amount)
		{
			return SendEmvAsyncReply(VegaEmvService.EMV_GET_PREVIOUS_AMOUNT, VegaEmvReason.EMV_OK, amount, true);
		}

		/// <summary>
		/// The amount prompts are run by CashbackTipConfirmAmountHelper. The reply to the device is
		/// built only when the helper raises OperationComplete.
		/// </summary>
		private void HandleEmvGetAmount(IMessageHandlerApi engine, CpxEmvAsyncMessage msg, ref CpxMessageResult result)
		{
			ChipData chipData = new ChipData(CpxTlvParser.ParseTlvData(msg.Data, msg.DataOffset, msg.DataCount));

			CashbackTipConfirmAmountHelper amountHelper = new CashbackTipConfirmAmountHelper(this);
			amountHelper.OperationComplete += get_amount_helper_OperationComplete;
			result = CpxMessageResult.CallSubroutine(amountHelper.GetFirstScript());
		}

		/// <summary>
		/// Only EnterKey confirms the amounts. Cancel and empty-correction become a user cancel,
		/// and any other input becomes an internal error.
		/// </summary>
		void get_amount_helper_OperationComplete(IMessageHandlerApi engine, ref CpxMessageResult result, CashbackTipConfirmAmountHelper helper)
		{
			if (helper.InputType == CpxInputType.EnterKey) {
				// Good... tell VEGA the results :-)
				CpxEngineScript script = new CpxEngineScript("HandleEmvGetAmount_Reply", null, new CpxScriptCommand[] {
					new CpxScriptCommand(string.Format(CultureInfo.InvariantCulture,
						"EMVCMD.EMV_GET_AMOUNT\u001C{0}\u001C{1}\u001C{2}",
						_finalPaymentAmount,
						_cashbackAmount ?? 0,
						_tipAmount ?? 0)),
				});
				result = CpxMessageResult.TailCall(script);

			} else {
				MsrInputEventFields results;

				switch (helper.InputType) {
					case CpxInputType.UserCancel:
                    case CpxInputType.CorrEmpty:
						results = CreateCancelResult(PaymentCancelReason.UserCancel);
						break;

					default:
						results = CreateFailureResult(OldMsrEventType.InternalError, helper.InputType.ToString());
						break;
				}

				TerminatePayment(results);
			}
		}

		private bool SendEmvGetAmountReply(string[] argv)
		{
			// Expects the final amount, cashback and tip at argv[1], argv[2] and argv[3]. A
			// missing or non-numeric field throws here.
			decimal finalPaymentAmount = decimal.Parse(argv[1], CultureInfo.InvariantCulture);
			decimal cashbackAmount = decimal.Parse(argv[2], CultureInfo.InvariantCulture);
			decimal tipAmount = decimal.Parse(argv[3], CultureInfo.InvariantCulture);

			return SendEmvGetAmountReply(VegaEmvReason.EMV_OK, finalPaymentAmount, cashbackAmount, tipAmount);
		}

		/// <summary>
		/// For EMV_OK the payload holds two fields. Each field is a two-byte little-endian length
		/// followed by ASCII digits in minor units. For other reasons no payload is sent.
		/// </summary>
		private bool SendEmvGetAmountReply(VegaEmvReason reason, decimal totalAmount, decimal cashBackAmount, decimal tipAmount)
		{
			byte[] s = null;
			VegaEmvService service = VegaEmvService.EMV_GET_AMOUNT;
			if (reason == VegaEmvReason.EMV_OK) {
				StringBuilder sb = new StringBuilder();

				int amt, cb;

				// 2315 page 33: All amounts are to be in lowest denominations of currency.
				if (_interacMode) {
					// In interac mode the whole total is sent as the amount and cashback is sent
					// as 0.
					amt = (int)((decimal)100 * totalAmount);
					cb = 0;
				}
				else {
					// Outside interac mode cashback is taken out of the amount. For example, total
					// 12.34 with cashback 5.00 gives amt 734 and cb 500. The int cast truncates,
					// so 12.345 becomes 1234.
					amt = (int)((decimal)100 * (totalAmount - cashBackAmount));
					cb = (int)((decimal)100 * cashBackAmount);
				}

				// Force 3 characters long system:
                string amt_string = amt.ToString("D3", CultureInfo.InvariantCulture);
                // "D3" pads to at least three digits, so 5 becomes "005" and 0 becomes "000", and
                // the length prefix is therefore at least 3.
                string cb_string = cb.ToString("D3", CultureInfo.InvariantCulture);

				MemoryStream ms = new MemoryStream();
				ms.WriteByte(((byte)(amt_string.Length & 0x00ff)));
				ms.WriteByte(((byte)(amt_string.Length >> 8)));
				byte[] amt_bytes = Encoding.ASCII.GetBytes(amt_string);
				ms.Write(amt_bytes, 0, amt_bytes.Length);

				ms.WriteByte(((byte)(cb_string.Length & 0x00ff)));
				ms.WriteByte(((byte)(cb_string.Length >> 8)));
				byte[] cb_bytes = Encoding.ASCII.GetBytes(cb_string);
				ms.Write(cb_bytes, 0, cb_bytes.Length);

				s = ms.ToArray();

			} else if (reason == (VegaEmvReason)VegaEmvStep.EMV_CANCELLED) {
				service = VegaEmvService.EMV_STOP_TRANSACTION;
			}

			return SendEmvAsyncReply(service, reason, s, true);
		}

		private Parse6IResult Parse_ChipTag_VegaE2EEData(byte[] data)
		{
			// Decodes the tag bytes with the class-level Encoding and scans from position 0 with
			// the same parser used for swipe output.
			StringScanner scanner = new StringScanner(CpxMsrDevice.Encoding.GetString(data), 0);
			return ParseSredSwipeOutput(scanner);
		}

		#endregion

		/// <summary>
		/// Builds an optional beep command, then a timeout command, then a yes/no prompt command,
		/// all handled by EmvConfirmMessageHandler. A null beepOption leaves out the beep, which is
		/// why the list capacity is 2 or 3.
		/// </summary>
		private CpxEngineScript GetEmvConfirmYesNoScript(string beepOption, ZalroNo.Message.PINPadMessageID messageId, string prompt2)
		{
			List<CpxScriptCommand> cmds;
			if (beepOption == null)
				cmds = new List<CpxScriptCommand>(2);
			else {
				cmds = new List<CpxScriptCommand>(3);
				cmds.Add(new CpxScriptCommand("5B." + beepOption));
			}
			int timeo = _configuration.B2ConfigObject.Terminal.StandardEntryTimeout;
			// With a standard entry timeout of 30 this gives "TIMEOUT.30".
			string timeoCmd = "TIMEOUT." + timeo.ToString("D", CultureInfo.InvariantCulture);
			cmds.Add(new CpxScriptCommand(timeoCmd));

			string cmd = BuildCpx58Mode01(GetCpxText(messageId), prompt2, null, GetYesNoLine(false), true);
			cmds.Add(new CpxScriptCommand(cmd, -1));
			return new CpxEngineScript("EmvConfirm", EmvConfirmMessageHandler, cmds.ToArray());
		}
	}
}
