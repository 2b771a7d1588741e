/*
 * Turns PIN pad replies into payment outcomes: swipe data (6I, or MSR-type F0), keyed entry (6K),
 * smart card notifications (smart-card-type F0), PIN entry (69), MAC calculation (64) and key or
 * input events (58). Each reply either retries the read through RunReadScript, ends the payment
 * through TerminatePayment, switches to chip or fallback scripts, or builds MsrInputEventFields
 * for RequestAuthorization. The handlers share mutable state: _inReadState decides whether swipe
 * and insert replies are acted on, _readAttempts counts swipe tries, _cardSwipeData and
 * _paymentState carry card data between stages, and _removeCardReason tells the removal handler
 * what to do next. For Interac or tip/cashback cards the order is swipe, amount prompts, then for
 * Interac a PIN (69) and a MAC (64) before authorization. Key loading holds the device, loads the
 * MAC key first and checks it before the PIN and field keys are loaded and, on a key exchange,
 * persisted.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using ZalroNo;
using PINPadMessageID = ZalroNo.Message.PINPadMessageID;

using MsrLib;
using MsrLib.Logging;

namespace RbaLib
{
	internal partial class CpxMsrDevice : MsrDeviceDriverBase, IArgvBuilderVariableProvider
	{
		#region Swiped Banking Card Events


		/// <summary>
		/// Builds fields that carry only an event type and an error message; every caller passes
		/// the result to TerminatePayment.
		/// </summary>
		private MsrLib.MsrInputEventFields CreateFailureResult(MsrLib.OldMsrEventType res, string errorMessage)
		{
			return new MsrInputEventFields()
			{
				EventType = res,
				ErrorMessage = errorMessage
			};
		}
		/// <summary>
		/// Same as the two-argument overload, with no error message.
		/// </summary>
		private MsrLib.MsrInputEventFields CreateCancelResult(MsrLib.PaymentCancelReason reason)
		{
			return CreateCancelResult(reason, null);
		}
		/// <summary>
		/// Cancel results always use the PaymentCancel event type; only the reason and the optional
		/// message vary.
		/// </summary>
		private MsrLib.MsrInputEventFields CreateCancelResult(MsrLib.PaymentCancelReason reason, string errorMessage)
		{
			return new MsrInputEventFields()
			{
				EventType = OldMsrEventType.PaymentCancel,
				PaymentCancelReason = reason,
				ErrorMessage = errorMessage,
			};
		}
		/// <summary>
		/// Untyped entry point: casts to byte[] and forwards, so any other message type throws
		/// InvalidCastException.
		/// </summary>
		private void Handle58Reply(object message)
		{
			Handle58Reply((byte[])message);
		}
		private void Handle58Reply(byte[] message)
		{
			// A 58 reply outside a read is dropped, so a late key event cannot restart a read once
			// authorization or chip processing has begun.
			if (!_inReadState)
			{
				return;
			}

			var input = ParseCpx58Mode1Response(message);

			switch (input)
			{
				case CpxInputType.F1Key:
					log.LogMessage(MsrLogLevel.Information, "CPX 58 reports F1 key pressed, failing all MSR read attempts");
					// Pins the attempt counter at int.MaxValue before rerunning the read script,
					// as the log line says, so all swipe attempts count as used.
					_readAttempts = int.MaxValue;
					RunReadScript();
					break;

				case CpxInputType.CancelKey:
					log.LogMessage(MsrLogLevel.Information, "CPX 58 reports red X pressed, aborting transaction");
					// The red X ends the payment as a user cancel rather than as an error.
					TerminatePayment(CreateCancelResult(MsrLib.PaymentCancelReason.UserCancel));
					break;
				case CpxInputType.None:
					break;
				default:
					// This relies on enum order: values at or above EnterKey are taken as key
					// presses and the read is retried; values below it are taken as device faults
					// and end the payment with InternalError.
					if ((int)input >= (int)CpxInputType.EnterKey)
					{
						log.LogMessage(MsrLogLevel.Verbose, "CPX 58 reports input event {0}, retrying read", input);
						RunReadScript();
					}
					else
					{
						log.LogMessage(MsrLogLevel.Verbose, "CPX 58 malfunction {0}, aborting", input);
						TerminatePayment(CreateFailureResult(MsrLib.OldMsrEventType.InternalError, "58 error: " + input.ToString()));
					}
					break;
			}
		}

		/// <summary>
		/// Response Data for 64.x Commands
		/// </summary>
		private void Handle64Reply(byte[] message)
		{
			// Byte 3 is read as an ASCII status character; anything other than '0' ends the
			// payment before the MAC is read.
			char status = (char)message[3];
			if (status != '0')
			{

				log.LogMessage(MsrLogLevel.Error, "64.x command failed with status code " + status);
				TerminatePayment(CreateFailureResult(MsrLib.OldMsrEventType.InternalError, "64 error: " + status));
				return;
			}
			// The MAC is the 8 ASCII characters starting at byte 4; it goes both into the payment
			// state and into the swipe fields sent for authorization.
			string mac = Encoding.ASCII.GetString(message, 4, 8);
			_paymentState.MacValue = mac;
			_cardSwipeData.Mac = mac;
			// The sequence number and amounts are copied here, although RequestAuthorization sets
			// the three amounts again from the same fields.
			_cardSwipeData.PosSeqNum = _paymentState.InteracSequenceNumber;
			_cardSwipeData.TransactionAmount = _finalPaymentAmount;
			_cardSwipeData.CashBackAmount = _cashbackAmount;
			_cardSwipeData.TipAmount = _tipAmount;
			RequestAuthorization(_cardSwipeData);
		}

		/// <summary>
		/// Response to a 69.4 (PIN Entry) command
		/// </summary>
		private void Handle69Reply(byte[] message)
		{
			// Status '3' or '4' becomes a user cancel, '5' a timeout, and any other non-zero
			// status an InternalError failure.
			char status = (char)message[3];
			if (status != '0')
			{

				log.LogMessage(MsrLogLevel.Verbose, "CPX 69 reports status {0}", status);
				MsrInputEventFields fields;
				switch (status)
				{
					case '3':
					case '4':
						fields = CreateCancelResult(MsrLib.PaymentCancelReason.UserCancel);
						break;
					case '5':
						fields = CreateCancelResult(MsrLib.PaymentCancelReason.Timeout);
						break;
					default:
						fields = CreateFailureResult(MsrLib.OldMsrEventType.InternalError, "69.x status " + status);
						break;
				}
				TerminatePayment(fields);
				return;
			}
			// On success the PIN block is the 16 ASCII characters from byte 6, stored in the swipe
			// fields kept by HandleSwipeData.
			_cardSwipeData.PinBlock = Encoding.ASCII.GetString(message, 6, 16);
			_paymentState.Track2 = _cardSwipeData.Track2;
			// Track 2 is copied to the payment state, then a background script named GetInteracMac
			// runs a single delegate command that calls SendInteracMacCalculateCommand.
			RunBackgroundScript("GetInteracMac", new CpxScriptCommand[] { new CpxDelegateScriptCommand("CalculateInteracMac()", SendInteracMacCalculateCommand, -1) });
		}

		/// <summary>
		/// Reply to an F0 message
		/// </summary>
		private void HandleF0Reply(object message)
		{
			HandleF0Reply((byte[])message);
		}

		/// <summary>
		/// Called when there was a failure reading the swipe data from a card
		/// </summary>
		private void MagReadFailed()
		{
			// Shared by the F0 and 6I track errors and by the Luhn check failure: records that a
			// swipe was tried, counts it and reruns the read script.
			_stripReadAttempted = true;
			_readAttempts++;
			RunReadScript();
		}

		/// <summary>
		/// ORs each byte with 0x30, turning nibble values into ASCII digits; for example 0x05
		/// becomes '5' and 0x0D becomes '='. The output has exactly count bytes.
		/// </summary>
		private static byte[] DecodeF0Track2(byte[] buffer, int offset, int count)
		{
			var ret = new byte[count];
			int outIdx = 0;
			while (count > 0)
			{
				byte c = buffer[offset];
				// convert to digit ascii
				ret[outIdx++] = (byte)(c | 0x30);
				--count;
				++offset;
			}
			return ret;
		}

		/// <summary>
		/// Adds 0x20 to each byte, shifting into printable ASCII; for example 0x21 becomes 'A' and
		/// 0x00 becomes a space.
		/// </summary>
		private static byte[] DecodeF0Track1(byte[] buffer, int offset, int count)
		{
			var ret = new byte[count];
			int outIdx = 0;
			while (count > 0)
			{
				byte c = buffer[offset];
				// convert to ascii letter
				ret[outIdx++] = (byte)(c + 0x20);
				--count;
				++offset;
			}
			return ret;
		}
		private void HandleF0Reply(byte[] message)
		{
			// Byte 5 says whether this F0 reply carries MSR track data or a smart card
			// notification; other types are ignored.
			var type = (CpxCommManager.F0MessageType)message[5];

			if (type == CpxCommManager.F0MessageType.Msr)
			{
				if (!_inReadState)
				{
					// suspicious! ignore
					return;
				}
				// Layout from byte 6: track 2 status, track 2 length, track 2 data, then track 1
				// status, length and data.
				int i = 6; // status, subtype
				var status = message[i++];
				// just check status. the device doesn't give us any other error info.

				if (status != 0x0)
				{
					// A bad track 2 status counts as a failed swipe and is retried; track 2 is
					// required.
					log.LogMessage(MsrLogLevel.Warning, "F0: track 2 status = 0x{0:x2}", status);
					MagReadFailed();
					return;
				}

				int outlen = message[i++];
				MsrLib.MsrInputEventFields fields = new MsrInputEventFields();
				// A zero length leaves Track2 null but does not fail the read.
				if (outlen > 0)
				{
					fields.Track2 = (SecretString)DecodeF0Track2(message, i, outlen);
					i += outlen;
				}

				// The track 1 status sits right after the track 2 data, so i must have been
				// advanced past it first.
				status = message[i++];

				// just check status. the device doesn't give us any other error info.
				if (status != 0x0)
				{
					log.LogMessage(MsrLogLevel.Warning, "F0: track 1 status = 0x{0:x2}", status);
					// intentionally do not abort read even if this failed
					// a common cause of track 1 decoding to fail is when 
					// the other channel is track 3. in that case track 1 
					// will appear empty, but we can still submit.
				}
				else
				{
					outlen = message[i++];
					if (outlen > 0)
					{
						fields.Track1 = (SecretString)DecodeF0Track1(message, i, outlen);
						i += outlen;
					}
				}

				// The cleartext tracks are wrapped in the same result type the 6I path produces,
				// so HandleSwipeData serves both readers.
				var result = new Parse6IResult(TeliumSredData.FromCleartext(fields.Track1, fields.Track2), fields);

				HandleSwipeData(result);
			}
			else if (type == CpxCommManager.F0MessageType.SmartCard)
			{
				// Sets _scMessageReceived for any smart card reply, before the command-specific
				// handling.
				_scMessageReceived.Set();

				// The reply does not name its command, so it is read according to the last smart
				// card command the device recorded.
				var cmd = (SmartCardCmdType)dev.LastSmartCardCommand;
				// Logs the status at byte 6 and every remaining byte as hex.
				log.LogMessage(MsrLogLevel.Verbose, "SC message: {0}, status = 0x{1:x2}, data = {2}", cmd, message[6], HexUtil.HexFromBytes(message, 7, message.Length - 7));

				switch (cmd)
				{
					case SmartCardCmdType.WaitInsertPowerUpATR:
						if (_inReadState)
						{
							// A powered-up insert ends the swipe read, so later swipe replies are
							// ignored, and hands control to the configured EMV start script.
							_cardInserted = true;
							_inReadState = false;
							var script = new CpxEngineScript("EmvStartScript", EmvStateMessageHandler, _configuration.Read.EmvStartScript);
							RunEngineScript(script);
						}
						else
						{
							log.LogMessage(MsrLogLevel.Information, "Got SC insert notification, but inReadState == false!");
						}
						break;
					case SmartCardCmdType.WaitInsert:
						if (_inReadState)
						{
							// A plain insert notification without power-up goes straight to swipe
							// fallback with EmvNotSupported and NoFallback mode.
							DoMsrFallback(MsrFallbackReasonCode.EmvNotSupported, FallbackMode.NoFallback, null);
						}
						else
						{
							log.LogMessage(MsrLogLevel.Information, "Got SC insert notification, but inReadState == false!");
						}
						break;
					case SmartCardCmdType.WaitRemove:
					case SmartCardCmdType.WaitRemoveEjectIdle:
						// What follows a removal depends on _removeCardReason set by
						// PromptForCardRemoval: idle after a finished transaction, or back to
						// swipe reading after a fallback prompt.
						_cardInserted = false;
						switch (_removeCardReason)
						{
							case RemoveCardReason.TransactionEnd:
								RunIdleScript();
								break;
							case RemoveCardReason.MsrFallback:
								// Read state is restored here because DoMsrFallback cleared it
								// before asking for removal.
								_inReadState = true;
								RunBackgroundScript("FallbackScript", _configuration.Read.FallbackScript);
								break;
							default:
								log.LogMessage(MsrLogLevel.Warning, "Got SC removal notification, but _removeCardReason == {0}!", _removeCardReason);
								break;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Switch to MSR "online" mode if we can't do EMV for any reason
		/// </summary>
		private bool DoMsrFallback(MsrFallbackReasonCode reason, MsrLib.FallbackMode mode, string reasonDesc)
		{
			// Checks the cancel event without waiting; when a cancel is pending it returns true
			// without prompting.
			if (_cancelPayment.WaitOne(0, false))
			{
				return true;
			}
			// Once authorization has started or a host reply exists, falling back is refused and
			// false is returned.
			if (_authorizing || _authResponseData != null)
			{
				// the card went online. ignore any unknown errors
				LogMessage(MsrLogLevel.Verbose, "Not performing fallback, we already tried going online");
				return false;
			}
			// An AID chosen during app selection can veto fallback; with no AID properties
			// fallback is allowed.
			if (_aidProperties != null && !_aidProperties.EnableFallback)
			{
				// the AID that was selected has EnableFallback == false
				LogMessage(MsrLogLevel.Verbose, "Not performing fallback, app selection succeeded and AID {0} has EnableFallback = false", _aidProperties.AID);
				return false;
			}

			PINPadMessageID messageId;
			MsrLogLevel level;
			// The reason picks the log level and the second display line; unlisted reasons log a
			// warning and show the NONE text.
			switch (reason)
			{
				case MsrFallbackReasonCode.EmvNotSupported:
					level = MsrLogLevel.Verbose;
					messageId = PINPadMessageID.NOT_SUPPORTED;
					break;

				case MsrFallbackReasonCode.ReaderError:
				case MsrFallbackReasonCode.CardError:
					level = MsrLogLevel.Error;
					messageId = PINPadMessageID.CARD_ERROR;
					break;

				default:
					level = MsrLogLevel.Warning;
					messageId = PINPadMessageID.NONE;
					break;
			}

			log.LogMessage(level, "Falling back to swipe read because: " + reason + " (" + reasonDesc + ")");

			SetFallbackMode(mode);

			// Clears read and chip modes so no reply restarts a read until the card is removed.
			_inReadState = false;
			_chipMode = false;

			// Shows a blank first line, the reason text, a remove card prompt and a use mag stripe
			// prompt, with MsrFallback as the reason the removal handler will act on.
			PromptForCardRemoval(RemoveCardReason.MsrFallback,
				CpxBlankLine,
				GetCpxText(messageId),
				GetCpxText(PINPadMessageID.REMOVE_CARD),
				GetCpxText(PINPadMessageID.USE_MAG_STRIPE));

			return true;
		}

		private void SetFallbackMode(MsrLib.FallbackMode mode)
		{
			if (log.WillLog(MsrLogLevel.Debug3))
			{
				log.LogMessage(MsrLogLevel.Debug3, "Setting fallback mode to {0}", mode);
			}
			// One assignment keeps the field and the payment state's FallbackReason equal.
			_paymentState.FallbackReason = _msrFallbackMode = mode;
		}

		#region Card Read Parser

		/// <summary>
		/// Response to a 6I.0.xxxxxx.y command
		/// </summary>
		private void Handle6IReply(object message)
		{
			Handle6IReply((byte[])message);
		}

		/// <summary>
		/// Unlisted codes give null, so the failure result may carry no message.
		/// </summary>
		private static string Decode6IStatus(char status)
		{
			switch (status)
			{
				case '1': return "Invalid Command";
				case '2': return "Encryption Key Not Loaded";
				case '5': return "Timeout";
				default: return null;
			}
		}

		/// <summary>
		/// Set the track2 mac attribute in the payment state. Needed for interac txns
		/// </summary>
		private void SetTrack2SredMac(TeliumSredData sredData)
		{
			// Only in Interac mode with encrypted track 2 present; otherwise Track2SredMac is left
			// as it was.
			if (_interacMode && sredData.lscarddata != null)
			{
				string data = sredData.lscarddata;
				// Builds ESC, 'v', a two-digit length and the data; for 24 characters of data that
				// is ESC + "v24" + data, 28 bytes in all, which matches the capacity of 4 +
				// length.
				string mac = new StringBuilder(4 + data.Length)
					.Append((char)0x1B) // ESC
					.Append('v') // 'v'
					.Append(data.Length.ToString("00")) // 2 bytes length
					.Append(data) // the encrypted track2
					.ToString();
				_paymentState.Track2SredMac = Encoding.ASCII.GetBytes(mac);
			}
		}

		/// <summary>
		/// Reply to a 6I.0.xxxxxx.9.y Command
		/// </summary>
		private void Handle6IReply(byte[] message)
		{
			// The scanner starts at offset 3, so the first character read is the status.
			var ss = new StringScanner(Encoding.GetString(message), 3);
			char status = ss.ReadChar();

			// '6', '7' and '8' are track read errors that are retried; '0' is success; every other
			// status ends the payment without retry.
			switch (status)
			{
				case '6':
				case '7':
				case '8':
					log.LogMessage(MsrLogLevel.Information, "CPX 6I reports track read error ({0})", status);
					MagReadFailed();
					break;
				default:
					log.LogMessage(MsrLogLevel.Information, "CPX 6I reports other error ({0})", status);
					// this is non-retryable
					TerminatePayment(CreateFailureResult(MsrLib.OldMsrEventType.InternalError, Decode6IStatus(status)));
					break;
				case '0':
					// A '0' status with nothing after it is ignored.
					if (ss.CharsLeft == 0) return;
					// if we got a real result but the sc command was still in progress, cancel it
					CancelSmartCardCommand();
					Parse6IResult result;

					// A three-digit size of 1 means the reply holds a single key code instead of
					// card data: 'A' exhausts the read attempts, 'D' cancels, and any other key
					// retries.
					int keysize = int.Parse(ss.ReadString(3));
					if (keysize == 1)
					{
						// we got an abort response instead of a success
						char key = ss.ReadChar();
						switch (key)
						{
							case 'A':
								log.LogMessage(MsrLogLevel.Information, "CPX 6I reports F1 key pressed, failing all MSR read attempts");
								_readAttempts = int.MaxValue;
								RunReadScript();
								break;
							case 'D':
								log.LogMessage(MsrLogLevel.Information, "CPX 6I reports red X pressed, aborting transaction");
								TerminatePayment(CreateCancelResult(MsrLib.PaymentCancelReason.UserCancel));
								break;
							default:
								log.LogMessage(MsrLogLevel.Verbose, "CPX 6I reports key {0} pressed, retrying read", key);
								RunReadScript();
								break;
						}
						return;
					}

					// Otherwise the rest is parsed as SRED data; null event fields mean parsing
					// failed, and the SRED error message, if any, becomes the failure text.
					result = ParseSredSwipeOutput(ss);

					if (result.evtFields != null)
					{
						HandleSwipeData(result);
					}
					else
					{
						log.LogMessage(MsrLogLevel.Error, "Parse6IReply did not know how to handle the message we got!");
						TerminatePayment(CreateFailureResult(MsrLib.OldMsrEventType.InternalError, result.sredData.errorMessage ?? "6I Reply Parse Error"));
					}
					break;
			}
		}

		/// <summary>
		/// Records the AID properties and card type flags; Interac mode is only ever switched on
		/// here, never cleared.
		/// </summary>
		private void SetCardType(CardTypeDefinition type, AIDPropertiesEx aidProperties)
		{
			_aidProperties = aidProperties;
			_paymentState.CardTypeFlags = type.Flags;

			if (type.InteracCard)
			{
				_paymentState.InteracMode = _interacMode = true;
			}
		}

		/// <summary>
		/// Called when we have MSR data from the card reader
		/// </summary>
		private void HandleSwipeData(Parse6IResult result)
		{
			// Keeps the SRED data in _sredData and looks up the BIN table by the first six digits
			// and the service code.
			var sredData = _sredData = result.sredData;

			var cardInfo = _configuration.LookupBin(sredData.first6, sredData.serviceCode);

			_paymentState.PANMasked = sredData.maskedpan;
			result.evtFields.CardType = GetCardType(cardInfo);

			if (cardInfo != null)
			{
				LogMessage(MsrLogLevel.Debug1, "Card configuration: [{3}] RequireChip = {0} CardTypeCode = {1} Flags = {2}", cardInfo.RequireChip, cardInfo.CardType.CardTypeCode, cardInfo.CardType.Flags, cardInfo.CardType.TypeName);

				//check if this card type requires a success mod10 check for making a credit transaction
				if (cardInfo.CardType.Flags.HasFlag(CardTypeFlags.LuhnCheck) && !sredData.mod10ok)
				{
					LogMessage(MsrLogLevel.Information, "Card config mandates Luhn check pass and this card didn't, treating as failed read");
					MagReadFailed();
					return;
				}

				if (cardInfo.RequireChip)
				{
					// A chip-required card swiped before any fallback has been set is not
					// authorized: its fields are kept in _swipeFallbackFields and the insert
					// script runs instead, skipping SetCardType.
					if (_msrFallbackMode == FallbackMode.NoFallback)
					{
						// no fallback was set from a previous go-around
						_swipeFallbackFields = result.evtFields;
						RunBackgroundScript("RequireInsertScript", _configuration.Read.RequireInsertScript);
						return;
					}

				}
				else if (cardInfo.ChipMode == 0)
				{
					// override do fallback setting in cpxconfig.xml
					SetFallbackMode(MsrLib.FallbackMode.NoFallback);
				}

				SetCardType(cardInfo.CardType, null);
			}
			else
			{
				// With no BIN entry the card type flags and Interac mode keep their earlier
				// values.
				LogMessage(MsrLogLevel.Warning, "No BIN map entry found for card, attempting to use sane defaults");
			}

			// no chip, commun to standard and online rba
			_paymentState.CardEntryMode = MsrLib.CardEntryMode.swiped;
			_chipMode = false;

			if (sredData.cryptflag)
			{
				SetTrack2SredMac(sredData);
			}

			// online pin is available for credit and debit
			// enter cashback amount is for debit cards only
			if (_interacMode || (_paymentState.CardTypeFlags & (CardTypeFlags.PromptForTip | CardTypeFlags.PromptForCashback)) != 0)
			{
				if (_interacMode)
				{
					// speculative language code assignment from contents of SRED data
					if (sredData.languageCode == "01") SetPaymentLanguage(TxnObject.Language.English);
					if (sredData.languageCode == "02") SetPaymentLanguage(TxnObject.Language.French);
				}

				// use the MSR fields to hold cashback and tip later
				_cardSwipeData = result.evtFields;
				var helper = new CashbackTipConfirmAmountHelper(this);
				helper.OperationComplete += swipe_amount_OperationComplete;
				RunEngineScript(helper.GetFirstScript());
				return;
				// we get additional data if it asked for a pin
			}
			else
			{
				// otherwise just submit the tran
				result.evtFields.TransactionAmount = _finalPaymentAmount;
				RequestAuthorization(result.evtFields);
			}
		}

		/// <summary>
		/// Runs when the amount helper finishes; any input other than Enter ends the payment, with
		/// UserCancel, CorrEmpty, F1 and F2 counted as user cancels and anything else as
		/// InternalError.
		/// </summary>
		private void swipe_amount_OperationComplete(CpxMsrDevice.IMessageHandlerApi engine, ref CpxMessageResult result, CashbackTipConfirmAmountHelper helper)
		{
			if (helper.InputType != CpxInputType.EnterKey)
			{
				MsrInputEventFields fields;
				switch (helper.InputType)
				{
					case CpxInputType.UserCancel:
					case CpxInputType.CorrEmpty:
					case CpxInputType.F1Key:
					case CpxInputType.F2Key:
						fields = CreateCancelResult(MsrLib.PaymentCancelReason.UserCancel);
						break;
					default:
						fields = CreateFailureResult(MsrLib.OldMsrEventType.InternalError, helper.InputType.ToString());
						break;
				}

				TerminatePayment(fields);
				return;
			}
			if (_interacMode)
			{
				var readState = new CpxEngineScript("InteracOnlinePin", ReadCardStateMessageHandler,
					// prompt for pin
					new CpxDelegateScriptCommand("PromptForPin()", PromptForPin));
				// For Interac, result is replaced by a tail call to a PIN prompt script, so the
				// engine goes on to PIN entry instead of finishing.
				result = CpxMessageResult.TailCall(readState);
			}
			else
			{
				// debit amount entry successful
				_cardSwipeData.TransactionAmount = _finalPaymentAmount;
				_cardSwipeData.CashBackAmount = _cashbackAmount;
				_cardSwipeData.TipAmount = _tipAmount;
				RequestAuthorization(_cardSwipeData);
			}
		}

		/// <summary>
		/// Parse the SRED swipe blob, for readers that support it
		/// </summary>
		private Parse6IResult ParseSredSwipeOutput(StringScanner ss)
		{
			// Any exception during parsing yields null event fields and a fixed error message, so
			// Handle6IReply ends the payment with that text.
			try
			{
				var inputEventFields = new MsrInputEventFields();
				var sred = TeliumUtil.ParseTeliumSredData(ss, inputEventFields, false);
				if (!sred.Success)
				{
					inputEventFields = null;
				}
				return new Parse6IResult(sred, inputEventFields);
			}
			catch (Exception e)
			{
				var res = new TeliumSredData();
				LogMessage(MsrLogLevel.Error, "Unhandled exception parsing SRED swipe output: {0}", e);
				res.errorMessage = "Error parsing SRED swipe output";
				return new Parse6IResult(res, null);
			}
		}
		#endregion

		#region Manual Card Read Parser

		/// <summary>
		/// Response to a 6K.x Command
		/// </summary>
		private void Handle6KReply(object message)
		{
			Handle6KReply((byte[])message);
		}

		private static string Decode6KStatus(char status)
		{
			switch (status)
			{
				case '1': return "6K Failure";
				case '2': return "Encryption key not loaded";
				case '3': return "Range error";
				case '7': return "MAC mismatch";
				default: return null;
			}
		}

		/// <summary>
		/// Reply to a 6K.x Command
		/// </summary>
		private void Handle6KReply(byte[] message)
		{
			// After the status come first six, last four, a two-digit length, a separator, expiry
			// (4), service code (3), a separator and the encryption indicator.
			StringScanner ss = new StringScanner(Encoding.GetString(message), 3);
			// skip name "6K." and command code "x"
			ss.Offset = 3;
			char status = ss.ReadChar();
			switch (status)
			{
				case '4':
					log.LogMessage(MsrLogLevel.Information, "CPX 6K reports red X pressed, aborting transaction");
					TerminatePayment(CreateCancelResult(MsrLib.PaymentCancelReason.UserCancel));
					break;
				case '0':
					// success
					string first6 = ss.ReadString(6);
					string last4 = ss.ReadString(4);
					string pad_count1 = ss.ReadString(2);
					// Subtracting 10 gives the count of hidden middle digits; a length of "16"
					// gives 6.
					int pad_count = int.Parse(pad_count1) - 10;
					ss.ReadChar();
					string expDate = ss.ReadString(4);
					string sc = ss.ReadString(3);
					ss.ReadChar();
					char encrypt_ind = ss.ReadChar();

					var fields = new MsrInputEventFields();
					fields.EventType = OldMsrEventType.Authorize;
					fields.EntryMode = "keyed";
					fields.CardType = GetCardType(first6, sc);
					_paymentState.CardEntryMode = MsrLib.CardEntryMode.keyed;

					// '0' means cleartext: a two-digit length then track 2, left null when the
					// length is zero.
					if (encrypt_ind == '0')
					{
						// clear text track data
						string tracklen = ss.ReadString(2);
						SecretString tracknum = null;
						int t_len = int.Parse(tracklen);
						if (t_len > 0)
						{
							tracknum = ss.ReadSecretString(t_len);
							fields.Track2 = tracknum;
						}
						ss.ReadChar();

						RequestAuthorization(fields);
					}
					else if (encrypt_ind == '1')
					{
						// encrypted track data
						string filler = new string('0', pad_count);
						char track_ind = ss.ReadChar();
						if (track_ind == 'B')
						{
							// track2 only
							string ksn_1 = ss.ReadString(20);
							string ksn_2 = ss.ReadString(4);

							string data_len = ss.ReadString(2);
							string track2data = ss.ReadString(int.Parse(data_len));

							string track1len = ss.ReadString(2);
							string track1 = ss.ReadString(int.Parse(track1len));

							string track3len = ss.ReadString(2);
							string track3 = ss.ReadString(int.Parse(track3len));

							char dukpt_ind = ss.ReadChar();
							//assemble masked track2

							fields.Ksn = ksn_1 + ksn_2;
							// For example first six 123456, pad 6 and last four 7890 give
							// "1234560000007890=" followed by expiry and service code.
							fields.Track2Masked = first6 + filler + last4 + "=" + expDate + sc;
							fields.Track2Encrypted = track2data;
							fields.MsrType = "ingenico";
							fields.EncryptionMode = "onguard";
							fields.Encrypted = true;

							RequestAuthorization(fields);
						}
					}
					break;
				case '6':
					log.LogMessage(MsrLogLevel.Information, "CPX 6K reports oblivion backspace, restarting transaction");
					// Status '6' resets the attempt counter to zero before rerunning the read.
					_readAttempts = 0;
					RunReadScript();
					break;
				default:
					log.LogMessage(MsrLogLevel.Information, "CPX 6I reports other error ({0})", status);
					// this is non-retryable
					TerminatePayment(CreateFailureResult(MsrLib.OldMsrEventType.InternalError, Decode6KStatus(status)));
					break;
			}
		}

		/// <summary>
		/// Looks up the BIN entry, then maps it to a payment type name.
		/// </summary>
		private string GetCardType(string first6, string src)
		{
			var entry = _configuration.LookupBin(first6, src);
			return GetCardType(entry);
		}

		private string GetCardType(BinMapEntry entry)
		{
			if (entry == null)
				return null;
			if (entry.CardType == null)
				return null;

			// Only a single-character code other than '*' is mapped; a missing entry or type, '*'
			// or a longer code gives null.
			if (entry.CardType.CardTypeCode.Length == 1)
			{
				var ch = entry.CardType.CardTypeCode[0];

				if (ch == '*')
				{
					return null;
				}

				return RbaMsrDevice.GetPaymentTypeName(ch);
			}
			return null;
		}
		#endregion



		#region Authorization Requests
		/// <summary>
		/// Leaves read state and sets _authorizing, which makes DoMsrFallback refuse any later
		/// fallback.
		/// </summary>
		private void RequestAuthorization(MsrInputEventFields f)
		{
			_inReadState = false;
			_authorizing = true;
			f.EventType = MsrLib.OldMsrEventType.Authorize;
			// The amounts always come from the current payment fields, overwriting whatever the
			// caller set.
			f.TransactionAmount = _finalPaymentAmount;
			f.CashBackAmount = _cashbackAmount;
			f.TipAmount = _tipAmount;
			if (f.ChipData != null)
				MsrLibUtil.ParseChipData(f, f.ChipData);
			//send the current card state to the host
			f.State = _paymentState;
			f.FallbackReason = _msrFallbackMode;
			// The host hook runs after the payment state is attached and before account type, card
			// type and fallback reason are copied back into that state.
			if (_hostSupport != null)
			{
				BeforeAuthorize(f);
			}
			//update to whatever the host wants
			_paymentState.AccountType = f.AccountType = _accountType;
			_paymentState.FreewayCardType = f.CardType;
			_paymentState.FallbackReason = f.FallbackReason;

			// change light to green light for host processing
			var successState = new CpxEngineScript("SuccessScript", EmvStateMessageHandler, _configuration.Read.SuccessScript);

			// The success script is started before the payment input event is raised.
			RunEngineScript(successState);
			RaisePaymentInput(f);
		}
		#endregion
		#region Misc Utility Stuff

		private string GetCpxText(ZalroNo.Message.PINPadMessageID messageId)
		{
			return ZalroNo.Message.GetPINPadText(messageId, _language);
		}
		private string GetCpxText(string messageId)
		{
			return ZalroNo.Message.GetPINPadText(messageId, _language);
		}

		#endregion

		#region Card Removal Script
		/// <summary>
		/// Creates the eject card script for a specific reason
		/// </summary>
		private CpxScriptCommand[] CreatePromptForCardRemovalScript(string line1, string line2, string line3, string line4)
		{
			// The four display lines are joined with ASCII FS (0x1C) separators after the DISP.C
			// command.
			string displayCommand = string.Format("DISP.C\u001C{0}\u001C{1}\u001C{2}\u001C{3}", line1, line2, line3, line4);
			return new CpxScriptCommand[]{
                    new CpxScriptCommand(10, "SC.0C"),
                    new CpxScriptCommand(3000, displayCommand),
                    new CpxScriptCommand(3000, "5B.00"),
                    new CpxScriptCommand(3000, "5B.00"),
                    new CpxScriptCommand(3000, "5B.00"),
                    new CpxScriptCommand(1000, "5B.01"),
					new CpxScriptCommand(1000, "5B.01"),
					new CpxScriptCommand(1000, "5B.01"),
                    new CpxScriptCommand(500, "5B.02")
            ,new CpxScriptCommand(0, "GOTO.-1")
                };
		}
		/// <summary>
		/// Enter RunEngineScript(RemovalCardState) with the appropriate message
		/// </summary>
		private void PromptForCardRemoval(RemoveCardReason reason,
			string line1, string line2, string line3, string line4)
		{
			// The reason must be stored before the script starts so the removal notification is
			// handled according to it.
			_removeCardReason = reason;
			var cmds = CreatePromptForCardRemovalScript(line1, line2, line3, line4);
			RunBackgroundScript("PromptForCardRemoval", cmds);
		}
		#endregion

		/// <summary>
		/// Cancel the current transaction, if any
		/// </summary>
		private void CancelCurrentTransaction(MsrLib.PaymentCancelReason reason)
		{
			// Zero-timeout check makes repeated calls harmless: the cancel event is set only once.
			if (_cancelPayment.WaitOne(0, false))
			{
				// we already cancelled
				return;
			}

			_cancelPayment.Set();
		}
		#endregion

		#region Device Driver Overrides
		#region Key Loading

		/// <summary>
		/// (If there's any way to know) is the device in a state where
		/// no payments can be taken until we update the keys?
		/// </summary>
		public override bool KeysNeeded
		{
			get
			{
				return _keysNeeded;
			}
		}
		protected override bool LoadKeys(MsrLib.HostResponseData keyData)
		{
			return LoadKeysInternal(keyData, true);
		}
		private bool LoadPersistedSessionKeys()
		{
			// The stored setting is four comma-separated values in the order MAC, MAC key, PIN
			// key, field key, as written by PersistSessionKeys.
			string persisted = lsh.GetLaneConfigSetting("sessionKeys");
			if (persisted == null)
			{
				log.LogMessage(MsrLogLevel.Information,  "No persisted session keys");
				return false;
			}
			string[] parts = persisted.Split(','); // mac key pin field
			if (parts.Length != 4)
			{
				log.LogMessage(MsrLogLevel.Information,  "Persisted session key data is invalid");
				return false;
			}
			var keyData = new KeyData();
			keyData.Mac = parts[0];
			keyData.MacKey = parts[1];
			keyData.PinKey = parts[2];
			keyData.FieldKey = parts[3];
			// Loads with isKeyExchange false, so the host callback is skipped and the keys are not
			// persisted again; the MAC check alone decides the result.
			bool result = LoadKeysInternal(keyData, false);

			if (result)
			{
				log.LogMessage(MsrLogLevel.Information, "Persisted session keys loaded and verified.");
			}
			else
			{
				log.LogMessage(MsrLogLevel.Information, "Persisted session keys have invalid MAC");
			}
			return result;
		}
		private void PersistSessionKeys(MsrLib.HostResponseData keyData)
		{
			// Writes the same order LoadPersistedSessionKeys reads back.
			string db = string.Format("{0},{1},{2},{3}", keyData.Mac, keyData.MacKey, keyData.PinKey, keyData.FieldKey);
			lsh.StoreLaneConfigSetting("sessionKeys", db);
		}

		/// <summary>
		/// Used to debug key desync during nightly builds etc
		/// </summary>
		private static string CorruptKey(string s)
		{
			// Returns a string of 'F' of the same length, so "0123" becomes "FFFF".
			return new string('F', s.Length);
		}
		/// <summary>
		/// Holds the device for the whole load and releases it in finally, whether the load
		/// succeeds, fails or throws.
		/// </summary>
		private bool LoadKeysInternal(MsrLib.HostResponseData keyData, bool isKeyExchange)
		{
			GrabDevice(DeviceOwner.MainObject);
			try
			{
				if (!CancelCurrentCommand())
				{
					throw new MsrLib.MsrFailureException("Cancel command failed!");
				}

				// The payment state used for the MAC block gets the keys before any forced
				// corruption, so corruption changes only what is loaded.
				var ps = new MsrLib.PaymentState();
				ps.TerminalId = TerminalId;
				ps.MacKey = keyData.MacKey;
				ps.PinKey = keyData.PinKey;
				ps.FieldKey = keyData.FieldKey;

				bool fs_corrupt_mac = ForceMacKeyDesync();
				bool fs_corrupt_pin = ForcePinKeyDesync();

				if (fs_corrupt_mac)
				{
					LogMessage(MsrLogLevel.Warning, "LoadKeysInternal(): Corrupting MAC key");
					keyData.MacKey = CorruptKey(keyData.MacKey);
				}
				if (fs_corrupt_pin)
				{
					LogMessage(MsrLogLevel.Warning, "LoadKeysInternal(): Corrupting PIN key");
					keyData.PinKey = CorruptKey(keyData.PinKey);
				}

				// The MAC key is loaded and checked against keyData.Mac before the PIN and field
				// keys, so a failed check loads neither of them.
				LoadWorkingKey(SessionKeyType.MacKey, keyData.MacKey);

				// A result of '0' means the MAC matched.
				var res = VerifyMac(_macCalculator.GetKeyLoadResponseMacBlock(ps), keyData.Mac);

				if (res != '0')
				{
					// mac not verified. abort lane.
					if (!fs_corrupt_mac)
					{
						string s = res.ToString();
						log.LogMessage(MsrLogLevel.Error,  "LoadKeys(): MAC Verification failed! " + s);

						// signal for lane reboot
						var op = CurrentOperation;
						if (op != null)
						{
							var opfields = new MsrOperationEventFields();
							opfields.EventType = MsrEventType.KeyExchangeFailed;
							opfields.ErrorMessage = "MAC result " + s;
							opfields.NotificationType = MsrEventNotificationType.Informational;
							op.PostAsyncEvent(opfields);
						}
						return false;
					}
					// else keyload refused because of desync fail safe, continue as if
					// mac succeeded. only pci lanes will not be able to take txns until
					// host begins sending correct keys.
				}

				LoadWorkingKey(SessionKeyType.PinKey, keyData.PinKey);
				LoadWorkingKey(SessionKeyType.FieldKey, keyData.FieldKey);

				// Only a completed load clears _keysNeeded and records the key data.
				_keysNeeded = false;
				_curKeyData = keyData;

				if (isKeyExchange)
				{
					if (_hostSupport != null)
					{
						_hostSupport.AfterKeyLoad(ps, keyData, true);
					}

					// save a backup so we have keys if we want to reboot without an exchange
					PersistSessionKeys(keyData);
				}

				return true;
			}
			finally
			{
				ReleaseDevice();
				// When no payment operation is current the idle script runs, even after a failure
				// or exception.
				if (!(CurrentOperation is IMsrPaymentOperation))
				{
					// We can get into a lock state where the device sits there after a 6D response until it times out of its own volition
					RunIdleScript();
				}
			}
		}

		#endregion



		/// <summary>
		/// Cancels the current command, then sends "ER."; either failing throws
		/// MsrFailureException, and the device is released either way.
		/// </summary>
		public override void Reboot()
		{
			GrabDevice(DeviceOwner.MainObject);
			try
			{
				if (!CancelCurrentCommand())
				{
					throw new MsrLib.MsrFailureException("Cancel command failed!");
				}
				// This throws when SendMessage returns false.
				if (!SendMessage("ER."))
				{
					throw new MsrLib.MsrFailureException("ER command failed!");
				}
			}
			finally
			{
				ReleaseDevice();
			}
		}
		#region Auxiliary Commands
		private object DoCorruptKey(SessionKeyType keyType, object arg)
		{
			// A null or non-string argument loads sixteen '0' characters; the call always returns
			// true.
			string key = arg as string;
			if (key == null)
			{
				key = new string('0', 16);
			}
			LoadWorkingKey(keyType, key);
			return true;
		}
		public override object Ioctl(int code, object arg)
		{
			// Two codes mark keys as needed and raise the key request; four other codes load a
			// given MAC working key; the rest go to the base class.
			switch (code)
			{
				// MSRDEVICE_IOCTL_SET_KEYS_NEEDED_STATE is the name in winmsrng
				// applications actually use MSRDEVICE_IOCTL_UPDATE_KEYS() which
				// does exactly the same thing.
				case 0x1000A:
                case 0x18008:
                    // In the code shown, only a completed LoadKeysInternal clears this flag again.
                    _keysNeeded = true;
                    RaiseKeysRequired();
                    return true;

                // for debug key desync
                case 0x1000E:
				case 0x1800C:
					return DoCorruptKey(SessionKeyType.MacKey, arg);

				case 0x10012:
				case 0x18010:
					return DoCorruptKey(SessionKeyType.MacKey, arg);
				default:
					return base.Ioctl(code, arg);
			}
		}
		protected override bool IsForcedEntryModeSupported(string entryMode)
		{
			// Only a null or empty entry mode counts as supported.
			return string.IsNullOrEmpty(entryMode);
		}
		#endregion

		#endregion
	}
}
