/*
 * Turns terminal replies into payment events and sends back the card-type reply the terminal waits
 * for. The object-typed handlers cast the message to string and call the same-named string
 * overloads, so any exception, including a failed cast, is logged and ends in AbortRead. Handle19x
 * and Handle86x slice a message header into SpinTheBinData, and SpinTheBin picks a card type from
 * the BIN map and the forced type. It then either raises a CardRead event, whose completion
 * callback sends the reply, or replies at once through SpinTheBin_SendResponse.
 * _handlingStbMessage is set in SpinTheBin and cleared in SpinTheBin_SendResponse; a second
 * message arriving in that window only updates the counter override. HandleAuthorize reads fixed
 * offsets from the reply, fetches track data according to the encryption status and raises an
 * Authorize event.
 */
using System;
using System.Text;
using System.Globalization;

using RbaLib.Upp.Enums;

using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;


namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice
    {
        private void Handle23xResponse(string message)
        {
            // Without a current operation there is nowhere to deliver the result, so the reply is
            // dropped and the reader state is left unchanged.
            if (CurrentOperation == null)
            {
                return;
            }

            var cre = CreateCardReadResult(message);

            // In fake transaction mode a payment read is handed off whole and returns before
            // GotoIdleState, so that path controls what the reader does next.
            if (_fakeTransMode && CurrentOperation.OperationType == MsrOperationType.Payment)
            {
                HandleFakeTransCardRead(cre, message);
                return;
            }
            else
            {
                OnOperationEvent(cre);
            }

            // MSR returns to idle state (no cards swiped) after a CardRead.
            GotoIdleState();
        }

        private void Handle11Response(object message)
        {
            // The string overload is chosen because of the cast, so a message that is not a string
            // throws InvalidCastException and lands in the catch below.
            try { Handle11x((string)message); }
            catch (Exception ex)
            {
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Critical,
                    "Internal error in Handle11x(): {0}", ex);
                AbortRead("Library internal error [STB]");
            }
        }

        private void Handle11x(string msg)
        {
            // The prefix test applies only while no card is flagged as inserted; any other
            // message, or this one with a card present, passes through without action.
            if (!_cardInserted && msg.StartsWith("11.20SMC\x1c"))
            {
                AbortRead("Remove card and try again");
                return;
            }
        }

        private void Handle19x(object message)
        {
            // Calls the Handle19x(string) overload; an exception there, such as a header too short
            // for the fixed substrings, becomes a logged abort rather than an unhandled error.
            try { Handle19x((string)message); }
            catch (Exception ex)
            {
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Critical,
                    "Internal error in Handle19x(): {0}", ex);
                AbortRead("Library internal error [STB]");
            }
        }

        private void Handle86x(object message)
        {
            // Same wrapper pattern as Handle19x(object): a bad cast or a parse failure in the
            // string overload aborts the read.
            try { Handle86x((string)message); }
            catch (Exception ex)
            {
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Critical,
                    "Internal error in Handle86x(): {0}", ex);
                AbortRead("Library internal error [STB]");
            }
        }

        private void Handle19x(string message)
        {
            // Only the first field-separator piece is treated as the header; the later pieces
            // carry the service code and tracks depending on how many there are.
            string[] itr = message.Split(FS_array);
            SpinTheBinData data = new SpinTheBinData();
            // message is reassigned to the header, so all character offsets below index into the
            // header and not into the whole reply.
            data.message = message = itr[0];
            data.entryModeCode = message[3];
            data.track1Code = message[4];
            data.track2Code = message[5];
            data.reserved = message[6];
            // counter_acctnum is everything after index 6, so the header must be at least 17 chars
            // for the BIN substring; for example, from a 17-char header counter_acctnum is chars
            // 7–16 and card_bin is its chars 4–9.
            data.counter_acctnum = message.Substring(7);
            data.card_bin = data.counter_acctnum.Substring(4, 6);
            // Two pieces mean the second is the service code; four pieces mean the last one is.
            // With any other count src stays null and SpinTheBin fetches it from the device.
            if ((itr.Length == 2) && (!String.IsNullOrEmpty(itr[1])))
            {
                data.src = itr[1];
            }
            else if ((itr.Length == 4) && (!String.IsNullOrEmpty(itr[3])))
            {
                data.src = itr[3];
            }
            // With three or more pieces, pieces 1 and 2 are taken as the tracks, so in the
            // four-piece case piece 1 is track data and not the service code.
            if (itr.Length >= 3)
            {
                data.track1 = itr[1];
                data.track2 = itr[2];
            }
            SpinTheBin(data);
        }

        private void Handle86x(string message)
        {
            string[] itr = message.Split(FS_array);
            SpinTheBinData data = new SpinTheBinData();
            data.message = message = itr[0];
            data.entryModeCode = message[3];
            data.track1Code = message[4];
            data.track2Code = message[5];
            data.reserved = message[6];
            // Unlike Handle19x, the counter is exactly 4 chars, and the BIN is read at the same
            // absolute header index 11; the header must be at least 17 chars long.
            data.counter_acctnum = message.Substring(7, 4);
            data.card_bin = message.Substring(11, 6);
            // The service code is always the third piece, so fewer than three pieces throws and
            // the wrapper aborts. Tracks are left null and are fetched later by GetVariable.
            data.src = itr[2];
            SpinTheBin(data);
        }

        private bool SpinTheBin(SpinTheBinData data)
        {
            // Reentry guard: the flag stays set until SpinTheBin_SendResponse runs, so a message
            // arriving while a reply is still pending only records its counter for that reply.
            if (_handlingStbMessage)
            {
                // A likely cause for this is that the CardRead event was interrupted
                // by an RF connection event and `AbortRead()` was called, which resulted
                // in RbaMsrDevice trying to process ContactlessWaiting mode. 
                //
                // Though the read was interrupted, the device already stated its processing
                // and thus the message would still later arrive.
                LogMessage(MsrLogLevel.Verbose,
                    "Received extra STB message during interrupted CardRead. Updating counter.");
                _stbCounterAcctnumOverride = data.counter_acctnum;
                return false;
            }
            _handlingStbMessage = true;
            bool isCorrectCard = false;
            // A service code missing from the message is read from the device; failing that, the
            // read is aborted before any card type is chosen.
            if (data.src == null)
            {
                data.src = GetVariable(RbaVar_ServiceCode, RbaMsrDevice.DefaultTimeout);
                if (data.src == null)
                {
                    return AbortRead("Error fetching service code");
                }
            }
            // When rbacfg_gc_enabled is false, entry codes that DecodeAuthorizeEntryMode maps to
            // rfid or keyed set the forced type to 'B'. This is a field, so it also affects
            // stb_cardRead_EventComplete and later reads.
            if (!rbacfg_gc_enabled)
            {
                if ((data.entryModeCode == 'h') || (data.entryModeCode == 'd') || (data.entryModeCode == 'b') || (data.entryModeCode == 'T') || (data.entryModeCode == 'X'))
                {
                    LogMessage(MsrLogLevel.Verbose, "Forcing manual-entry or MSD contactless transaction to be 'credit'");
                    _forceCardType = 'B';
                }
            }

            if (data.card_bin != null)
            {
                char entryModeCode = data.entryModeCode;
                string cardBin = data.card_bin;
                string serviceCode = data.src;
                // Entry mode counts as correct whenever any fallback mode is active, or for the
                // lowercase codes b, d and h; GetCardType uses it together with the BIN and
                // service code to set isCorrectCard.
                bool correctEntryMode =
                    (_msrFallback != FallbackMode.NoFallback) ||
                    (entryModeCode == 'b') || // rfid, 1st tap
                    (entryModeCode == 'd') || // EMV contact chip
                    (entryModeCode == 'h');   // rfid, 2nd tap
                char cardTypeFromBin = _binMap.GetCardType(cardBin, serviceCode, _forceCardType, correctEntryMode, out isCorrectCard);
                // Choice of reply type: with no forced type the BIN result wins. With a forced
                // type, the BIN's chip type still wins for the uppercase (swiped) codes B, D or H.
                // Otherwise the forced type is used.
                if (_forceCardType == NO_FORCED_CARD_TYPE)
                { // any card type
                    data.use_card_type = cardTypeFromBin;
                }
                else if ((cardTypeFromBin == CHIP_CARD_TYPE) && ((entryModeCode == 'B') || (entryModeCode == 'D') || (entryModeCode == 'H')))
                {
                    data.use_card_type = cardTypeFromBin;
                }
                else
                {
                    data.use_card_type = _forceCardType;
                }
            }
            else
            {
                data.use_card_type = _forceCardType;
            }

            // A chip result skips validation and the card-read event and is replied to directly,
            // so the terminal can continue with the chip.
            if (data.use_card_type != CHIP_CARD_TYPE)
            {
                // If the card was swiped under fallback but the BIN map says it is not the
                // expected card, fallback is cleared so later processing does not treat this as a
                // chip fallback read.
                if ((!isCorrectCard) && (_msrFallback != FallbackMode.NoFallback))
                {
                    LogMessage(MsrLogLevel.Warning, "Fallback swipe indicates non-chip card; clearing fallback indicator");
                    SetFallbackMode(FallbackMode.NoFallback);
                }

                // A true result means the CardRead event is now pending and
                // stb_cardRead_EventComplete will send the reply; otherwise the reply goes out
                // below, using whatever card type validation left in data.
                if (ValidateRequestAndRaiseCardReadEvent(ref data))
                {
                    // handling operation event in callback; may or may not complete immediately
                    return false;
                }
            }

            SpinTheBin_SendResponse(ref data);
            return false;
        }

        private void GetCurrentLanguage()
        {
            // Queries the device only while no language is known, so a language already set, for
            // example from chip data in FillPaymentStateFromChipData, is never replaced.
            if (_paymentState.Language == null)
            {
                string language = GetVariable(RbaVar_CurrentLanguage, RbaMsrDevice.DefaultTimeout);
                if (language != null)
                {
                    string language_cooked;
                    switch(language)
                    {
                        case "1":
                            language_cooked = "en";
                            break;
                        case "2":
                            language_cooked = "es";
                            break;
                        case "3":
                            language_cooked = "fr";
                            break;
                        // An unknown ID, like a null from GetVariable, leaves Language null, so
                        // the next call queries the device again.
                        default:
                            LogMessage(MsrLogLevel.Critical,
                                "Unknown RBA language ID {0}", language);
                            return;
                    }
                    LogMessage(MsrLogLevel.Verbose, "Current language is {0}",
                        language_cooked);
                    _paymentState.Language = language_cooked;
                }
            }
        }

        /// <summary>
        /// Returns true only when a CardRead event was raised and the reply is deferred. Validation
        /// failures return false with use_card_type set to INVALID_CARD_TYPE, and the caller sends
        /// that type back in its reply.
        /// </summary>
        private bool ValidateRequestAndRaiseCardReadEvent(ref SpinTheBinData data)
        {
            char entryModeCode = data.entryModeCode;

            GetCurrentLanguage();

            // Complete the MsrEventFields
            MsrOperationEventFields csef = new MsrOperationEventFields();

            // CardType is left unset when no card type was chosen, rather than mapping the
            // no-forced marker to a name.
            if (data.use_card_type != NO_FORCED_CARD_TYPE)
            {
                csef.CardType = GetPaymentTypeName(data.use_card_type);
            }

            bool manual;
            csef.EntryMode = DecodeAuthorizeEntryMode(entryModeCode, out manual);

            // The branches below match the raw string exactly, while DecodeEncryptionMode is used
            // only for the log text; for example "02" logs as mode 2 but falls into the
            // unknown-mode branch.
            string encStatus = GetVariable(RbaVar_EncryptionStatus, RbaMsrDevice.DefaultTimeout);
            log.LogMessage(MsrLogLevel.Verbose, "Encryption mode is {0} ({1})", encStatus, DecodeEncryptionMode(encStatus) ?? "Unknown");
            // Status "2": tracks in the message are preferred over a device query. An empty track
            // 2, or the entry codes H, h or X, is rejected because the SRED parse needs track 2.
            if (encStatus == "2")
            {
                string track2 = data.track2 ?? GetVariable(RbaVar_Track2, RbaMsrDevice.DefaultTimeout);
                if (track2 == null)
                {
                    return AbortRead("Track 2 retrieval timed out");
                }
                else if ((track2.Length == 0) || (entryModeCode == 'H') || (entryModeCode == 'h') || (entryModeCode == 'X'))
                {
                    LogMessage(MsrLogLevel.Warning, "OnGuard requires track 2 but only track1 was read");
                    data.use_card_type = INVALID_CARD_TYPE;
                    return false;
                }

                TeliumSredData td;
                try
                {
                    // The parse fills csef directly; manual comes from DecodeAuthorizeEntryMode
                    // and is true only for keyed entry. Any exception is turned into an
                    // unsuccessful result so it is handled like a parse failure.
                    td = TeliumUtil.ParseTeliumSredData(new StringScanner(track2), csef, manual);
                    SetSredMacData(_paymentState, td);
                }
                catch (Exception ex)
                {
                    LogMessage(MsrLogLevel.Error, "Unhandled exception in ParseTeliumSredData: {0}", ex);
                    td = new TeliumSredData();
                    td.errorMessage = ex.Message;
                }

                if (!td.Success)
                {
                    data.use_card_type = INVALID_CARD_TYPE;
                    return false;
                }
            }
            else if (encStatus == "9")
            {
                // Status "9": masked tracks plus track 3 as the combined encrypted block, with
                // keyId as the KSN and RSA as the mode. Each missing value aborts the read.
                csef.Track1Masked = data.track1 ?? GetVariable(RbaVar_Track1, RbaMsrDevice.DefaultTimeout);
                if (csef.Track1Masked == null)
                {
                    return AbortRead("Track 1 retrieval timed out");
                }
                csef.Track2Masked = data.track2 ?? GetVariable(RbaVar_Track2, RbaMsrDevice.DefaultTimeout);
                if (csef.Track2Masked == null)
                {
                    return AbortRead("Track 2 retrieval timed out");
                }
                csef.TrackBothEncrypted = GetVariable(RbaVar_Track3, RbaMsrDevice.DefaultTimeout);
                if (csef.TrackBothEncrypted == null)
                {
                    return AbortRead("Track 3 (encrypted track data) retrieval timed out");
                }
                csef.MsrType = "ingenicorba";
                csef.TrackKsn = keyId;
                csef.Encrypted = true;
                csef.EncryptionMode = EncryptionMode.RSA;
            }
            else if (encStatus == "11")
            {
                csef.Track1Masked = data.track1 ?? GetVariable(RbaVar_Track1, RbaMsrDevice.DefaultTimeout);
                if (csef.Track1Masked == null)
                {
                    return AbortRead("Track 1 retrieval timed out");
                }
                csef.Track2Masked = data.track2 ?? GetVariable(RbaVar_Track2, RbaMsrDevice.DefaultTimeout);
                if (csef.Track2Masked == null)
                {
                    return AbortRead("Track 2 retrieval timed out");
                }
                string encryptedTracks = GetVariable(RbaVar_Track3, RbaMsrDevice.DefaultTimeout);
                if (encryptedTracks == null)
                {
                    return AbortRead("Track 3 (encrypted track data) retrieval timed out");
                }
                // Status "11": track 3 must split into at least four colon-separated parts; part 0
                // is the KSN and part 3 the encrypted block. Fewer parts throw, and the object
                // wrappers turn that into an abort.
                var trackBlobArray = encryptedTracks.Split(new char[] { ':' });
                csef.MsrType = "ingenicorba";
                csef.TrackKsn = trackBlobArray[0];
                csef.TrackBothEncrypted = trackBlobArray[3];
                csef.Encrypted = true;
                csef.EncryptionMode = EncryptionMode.TripleDES;
            }
            else if (encStatus == "0")
            {
                string track1 = data.track1 ?? GetVariable(RbaVar_Track1, RbaMsrDevice.DefaultTimeout);
                if (track1 == null)
                {
                    return AbortRead("Track 1 retrieval timed out");
                }
                // Status "0": clear tracks are handed over only as SecretString bytes in ASCII.
                csef.Track1 = (SecretString) Encoding.ASCII.GetBytes(track1);

                string track2 = data.track2 ?? GetVariable(RbaVar_Track2, RbaMsrDevice.DefaultTimeout);
                if (track2 == null)
                {
                    return AbortRead("Track 2 retrieval timed out");
                }
                csef.Track2 = (SecretString) Encoding.ASCII.GetBytes(track2);
                // Clearing the tracks before data is passed on as callback user data keeps clear
                // track text out of the pending event state.
                data.track1 = data.track2 = "";
            }
            else
            {
                LogMessage(MsrLogLevel.Warning, "*** Unknown encryption mode ****");
                data.use_card_type = INVALID_CARD_TYPE;
                return false;
            }

            // Without EnableCardReadEvent no event is raised and the caller replies at once; with
            // it, the tender amount is used and the reply waits for stb_cardRead_EventComplete.
            if (_paymentOptions.EnableCardReadEvent)
            {
                csef.TransactionAmount = _paymentOptions.TenderAmount;
                RaisePaymentCardReadEvent(csef, stb_cardRead_EventComplete, data);
                return true; // indicate that card read event was processed
            }
            return false;
        }

        /// <summary>
        /// Completes csef as an informational CardRead, attaches callbacks that carry callbackData
        /// and call completeCallback on completion, and raises it inside a nested operation unless
        /// a skip was already recorded.
        /// </summary>
        private void RaisePaymentCardReadEvent(MsrOperationEventFields csef, Action<MsrEventInternalCallbacks> completeCallback, object callbackData)
        {
            csef.NotificationType = MsrEventNotificationType.Informational;
            csef.EventType = MsrEventType.CardRead;

            // A TransactionAmount already set by the caller, such as the tender amount, is kept;
            // only a missing one falls back to the payment amount.
            if (!csef.TransactionAmount.HasValue)
            {
                csef.TransactionAmount = _paymentOptions.Amount;
            }

            csef.FallbackReason = _msrFallback;

            var cb = new CardReadEventCallbacks(CurrentOperation, logShim);
            cb.UserData = callbackData;
            cb.EventComplete += completeCallback;
            csef.EventCallbacks = cb;

            bool skipCalled;
            // The skip flag is read and _crecb is published under one lock, so this never
            // interleaves with stb_cardRead_EventComplete setting the flag and clearing _crecb.
            lock (_cre_skip_lock)
            {
                skipCalled = _cre_skip_called;
                _crecb = cb;
            }
            // Once _cre_skip_called is set, which stb_cardRead_EventComplete does, a later read is
            // not raised to the application; the stored skip options are applied to the new
            // callbacks instead.
            if (skipCalled)
            {
                cb.UpdatePaymentOptions(_cre_skip_options);
                return;
            }

            // Nesting is enabled first so the application can run the event inside the current
            // operation.
            CurrentOperation.SetNestingEnabled(true);
            OnOperationEvent(csef);
        }

        /// <summary>
        /// Completion callback for the CardRead event; it sends the reply that SpinTheBin held
        /// back.
        /// </summary>
        private void stb_cardRead_EventComplete(MsrEventInternalCallbacks obj)
        {
            // Marks the skip flag and drops _crecb under the same lock used in
            // RaisePaymentCardReadEvent, so a later card read is not raised again.
            lock (_cre_skip_lock)
            {
                _cre_skip_called = true;
                _crecb = null;
            }

            // Display or UI state changed for user input is restored whether or not the event
            // completed.
            var pmoc = CurrentOperation as RbaMsrDevicePaymentOperation;
            if (pmoc != null)
            {
                pmoc.RestoreStateAfterUserInputEnd();
            }

            var cb = (CardReadEventCallbacks)obj;
            // Any state other than Complete sends no reply here, and neither does a false result
            // from do_CardRead_EventComplete.
            if (cb.EventState != MsrEventState.Complete)
            {
                return;
            }
            if (!do_CardRead_EventComplete(cb, false))
            {
                return;
            }

            var userData = (SpinTheBinData)cb.UserData;
            // The type chosen before the event is replaced with the current forced type, which the
            // application may have changed while handling the event.
            userData.use_card_type = _forceCardType;
            SpinTheBin_SendResponse(ref userData);
        }

        private void SpinTheBin_SendResponse(ref SpinTheBinData data)
        {
            // The guard is cleared before sending, so a message that arrives during or after the
            // send is processed normally instead of being treated as an extra one.
            _handlingStbMessage = false;
            try
            {
                string modeStatus = data.message.Substring(0, 3);
                // Reply = first 3 header chars + card type + counter; for example, header "19.B…",
                // type 'C' and counter "0042" send "19.C0042". A counter from an extra message in
                // _stbCounterAcctnumOverride takes precedence.
                SendMessage(modeStatus + data.use_card_type.ToString() + (_stbCounterAcctnumOverride ?? data.counter_acctnum));
                // Only when the tender amount is zero cents is a further "13.0" sent; a failed
                // send goes to ThrowLastError, and any exception in this block aborts the read.
                if ((GetTenderAmountCents() == 0) && !SendMessage("13.0"))
                {
                    ThrowLastError("SendTenderAmount");
                }
            }
            catch(Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "Exception: {0}", ex);
                AbortRead("Internal error");
            }
        }

        private void SetTransComplete()
        {
        }

        private void HandleHardReset(object message)
        {
            // The card-inserted check is made under simobj; while a card is in, only "10.1" has an
            // effect, cancelling as a user rejection, and every other reset message is ignored.
            lock (simobj)
            {
                if (_cardInserted)
                {
                    if ((string)message == "10.1")
                    {
                        LogMessage(MsrLogLevel.Information, "User pressed NO to not accept amount, aborting transaction");
                        AbortRead(CreateUserCancelResult("User rejected amount"));
                        return;
                    }
                    LogMessage(MsrLogLevel.Verbose, "Ignoring 10.x message received while a card is inserted");
                    return;
                }
            }

            try
            {

                // The action text is built only when verbose logging is on.
                if (log.WillLog(MsrLogLevel.Verbose))
                {
                    string hard_reset_action;
                    if (_ignoreOneReset)
                    {
                        hard_reset_action = "ignore once";
                    }
                    else
                    {
                        hard_reset_action = _hardResetAction.ToString();
                    }
                    log.LogMessage(MsrLogLevel.Verbose, "Got HARD RESET (10.x), action is " + hard_reset_action);
                }

                // A pending one-time ignore takes priority over the configured action; it is
                // consumed here and answered with "11.".
                if (_ignoreOneReset)
                {
                    SendMessage("11.");
                    _ignoreOneReset = false;
                }
                else switch (_hardResetAction)
                    {
                        case HardResetAction.StartFallback:
                            log.LogMessage(MsrLogLevel.Verbose, "10.x: Starting fallback");
                            StartFallbackProcessing();
                            break;
                        case HardResetAction.Ignore:
                            log.LogMessage(MsrLogLevel.Verbose, "10.x: No action taken");
                            SetOperationComplete();
                            break;
                        case HardResetAction.TransactionEnd_UserCancel:
                        case HardResetAction.TransactionEnd_BadRead:
                            // When user cancel is disabled the reset is answered with "11." and
                            // the transaction continues.
                            if (_paymentOptions.DisableUserCancel == true)
                            {
                                log.LogMessage(MsrLogLevel.Verbose, "Ignoring user cancel event");
                                SendMessage("11.");
                                break;
                            }
                            log.LogMessage(MsrLogLevel.Verbose, "10.x: User cancel");
                            // In the alternate on-demand mode during a transaction, contactless
                            // mode is restored and the cancelled prompt is shown before the read
                            // is aborted.
                            if (rbacfg_AlternateOnDemandMode && InTransaction)
                            {
                                RestoreClessMode();
                                DisplayForm("MSG.K3Z", new FormParameter[]
                                {
                                    new FormTextOverride("PROMPTLINE1", RbaPrompt_TransactionCancelled)
                                });
                            }
                            SetTransComplete();
                            AbortRead(CreateUserCancelResult());
                            break;
                        case HardResetAction.TransactionEnd_Complete:
                            SetTransComplete();
                            log.LogMessage(MsrLogLevel.Verbose, "10.x: Transaction complete, going to advertising");
                            ExitTransactionState();
                            break;
                        case HardResetAction.GoToAdvertising:
                            log.LogMessage(MsrLogLevel.Verbose, "10.x: Exiting transaction state");
                            ExitTransactionState();
                            break;
                        default:
                            log.LogMessage(MsrLogLevel.Warning, "10.x: ERROR: Unhandled case " + _hardResetAction.ToString());
                            AbortRead("Unexpected message from device");
                            break;
                    }
            }
            catch (Exception ex)
            {
                // Unlike the other wrappers, an exception here is only logged and does not abort
                // the read.
                log.LogMessage(MsrLogLevel.Critical,
                    "Internal error in HandleHardReset() request: {0}", ex);
            }
        }

        private void HandleAuthorize(object message)
        {
            // Calls the HandleAuthorize(string) overload; short replies, parse errors and bad
            // casts all end in a logged abort.
            try { HandleAuthorize((string)message); }
            catch (Exception ex)
            {
                log.LogMessage(MsrLogLevel.Critical,
                    "Internal error in HandleAuthorize() request: {0}", ex);
                AbortRead("Library internal error [50.x]");
            }
        }

        /// <summary>
        /// Maps the numeric status to a label used only for logging; null, non-integer text or an
        /// unlisted number returns null, which callers log as "Unknown".
        /// </summary>
        private static string DecodeEncryptionMode(string s)
        {
            if (s == null)
            {
                return null;
            }
            int n;
            if (!Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                return null;
            }
            switch (n)
            {
                case 0:
                    return "Disabled";
                case 1:
                    return "Magtek";
                case 2:
                    return "OnGuard";
                case 3:
                    return "EPS";
                case 4:
                    return "Voltage TEP1";
                case 5:
                    return "Voltage TEP2";
                case 6:
                    return "Voltage TEP3";
                case 7:
                    return "Monetra";
                case 8:
                    return "MPS";
                case 9:
                    return "RSA-OAEP";
                case 10:
                    return "TransArmor";
                case 11:
                    return "Generic TDES";
                default:
                    return null;
            }
        }

        private static string DecodeAuthorizeEntryMode(char entryModeCode, out bool manual)
        {
            // manual is assigned first so the out parameter is set on every path; only T and X set
            // it to true.
            manual = false;
            switch (entryModeCode)
            {
                case 'B':
                case 'D':
                case 'H':
                    return "swiped";
                case 'b':
                case 'd':
                case 'h':
                    return "rfid";
                case 'T':
                case 'X':
                    manual = true;
                    return "keyed";
                // An unknown code returns null; HandleAuthorize aborts on that, while the
                // card-read path passes null on as EntryMode.
                default:
                    return null;
            }
        }

        private bool HandleAuthorize(string reply1)
        {
            // A message arriving after the operation was aborted is reported as handled so it is
            // not processed further.
            if (CurrentOperation.IsAborted)
            {
                return true; // "handled"; already aborted, we ignore this message
            }

            GetCurrentLanguage();

            var csef = new MsrOperationEventFields();

            log.LogMessage(MsrLogLevel.Verbose, "Got Authorization Request (50.x)");

            // Fixed layout: 8 chars from index 46 and 4 from index 55 are kept for later use, the
            // entry code is at 60 and the separator-split fields start at 61, so the reply must be
            // longer than 61 chars.
            last_auth_sernum = reply1.Substring(46, 8);
            last_auth_transnum = reply1.Substring(55, 4);
            log.LogMessage(MsrLogLevel.Debug1,
                "50.x PIN Pad Serial Number = [{0}] Transaction Number = [{1}]",
                last_auth_sernum, last_auth_transnum);

            char entryModeCode = reply1[60];

            log.LogMessage(MsrLogLevel.Verbose, "Entry mode code = {0}", entryModeCode);

            bool manual;
            csef.EntryMode = DecodeAuthorizeEntryMode(entryModeCode, out manual);
            if (csef.EntryMode == null)
            {
                return AbortRead("Unknown entry mode code '" + entryModeCode + "'");
            }

            csef.FallbackReason = _msrFallback;

            // Cashback is fetched once and cached in cents × 0.01; for example "250" gives 2.50. A
            // null or non-numeric value makes int.Parse throw, and the wrapper aborts.
            if (!cashback_amt.HasValue)
            {
                int cb = int.Parse(GetVariable(RbaVar_CashBackAmount, DefaultTimeout), NumberStyles.Integer, CultureInfo.InvariantCulture);
                cashback_amt = cb * 0.01m;
            }
            csef.CashBackAmount = cashback_amt;

            string[] itr = reply1.Substring(61).Split(FS_array);

            // Field 2 is the amount in cents, so "1234" gives 12.34; it is also kept in
            // requested_auth_amount.
            csef.TransactionAmount = (requested_auth_amount = decimal.Parse(itr[2]) * 0.01m);
            csef.TipAmount = tip_amt;

            string itrBlock = itr[1];
            // A field 1 longer than 3 chars carries a PIN block of KEY_LENGTH_SINGLE chars from
            // index 7. The KSN is 20 chars from index 23, taken only when the field reaches 43
            // chars (23 + 20).
            if (itrBlock.Length > 3)
            {
                csef.PinBlock = itrBlock.Substring(7, KEY_LENGTH_SINGLE);
                if (itrBlock.Length >= 43)
                {
                    csef.PinKsn = itrBlock.Substring(23, 20);
                }
            }

            // Handle payment type
            string payment_type_num = GetVariable(RbaVar_PaymentType, DefaultTimeout);
            if (string.IsNullOrEmpty(payment_type_num))
            {
                return AbortRead("Payment Type retrieval error");
            }
            // Only the first character of the payment type is used, both as the selected card type
            // and cast to UppPaymentType.
            _selectedCardType = payment_type_num[0];
            _paymentType = (UppPaymentType)_selectedCardType;
            if (rbacfg_use_alternate_amex_pin && (_selectedCardType == 'H'))
            {
                _useAmexPin = true;
            }
            // The card type depends on whether a PIN block was found; this path never treats the
            // card as EMV.
            csef.CardType = GetCardTypeValue(_paymentType,
                isValidPinData: csef.PinBlock != null,
                isEmv: false,
                tagData: null);
            log.LogMessage(MsrLogLevel.Verbose, "Mapped payment type ID '{0}' to Freeway card type '{1}'", payment_type_num, csef.CardType);
            
            // Under this compat flag, an rfid read with _clessMode "9" adds the device type as a
            // single chip data element with tag 0x9f6e, parsed from hex, and marks the event as
            // chip mode.
            if ((_compatFlags  & CompatFlags.ContactlessTrack2MayHave9F6E) != 0)
            {
                if ((csef.EntryMode == "rfid") && (_clessMode == "9"))
                {
                    string cless_mag_device_type = GetVariable(RbaVar_ContactlessMagstripeDeviceType, DefaultTimeout);
                    if (!String.IsNullOrEmpty(cless_mag_device_type))
                    {
                        csef.ChipMode = true;
                        csef.ChipData = new ChipData(new[] {
                            new ChipDataElement(0x9f6e, HexUtil.HexToBytes(cless_mag_device_type))
                        });
                    }
                }
            }

            // Signature-capture settings are loaded for the selected card type before the event is
            // raised.
            if (_sigcapEnabled)
            {
                GetCardsDatConfig(_selectedCardType);
            }

            string encStatus = GetVariable(RbaVar_EncryptionStatus, DefaultTimeout);
            log.LogMessage(MsrLogLevel.Verbose, "Encryption mode is {0} ({1})", encStatus, DecodeEncryptionMode(encStatus) ?? "Unknown");
            if (encStatus == "2")
            {
                // An empty track field is rejected only for the entry codes H, h and X, with
                // ReadError as the result, since those cannot supply track 2.
                if (itr[0].Length == 0)
                {
                    switch (entryModeCode)
                    {
                        case 'H':
                        case 'h':
                        case 'X':
                            return AbortRead(
                                "OnGuard requires track 2 but only track1 was read",
                                MsrOperationResult.ReadError);
                    }
                }

                TeliumSredData td;
                try
                {
                    // Parsing starts at index 61 of the full reply. Unlike the card-read path, a
                    // failure here aborts with the parser's message instead of marking the card
                    // invalid.
                    td = TeliumUtil.ParseTeliumSredData(new StringScanner(reply1, 61), csef, manual);
                    SetSredMacData(_paymentState, td);
                }
                catch (Exception ex)
                {
                    LogMessage(MsrLogLevel.Error, "Unhandled exception in ParseTeliumSredData: {0}", ex);
                    td = new TeliumSredData();
                    td.errorMessage = ex.Message;
                }

                if (!td.Success)
                {
                    return AbortRead("SRED parse failed: " + td.errorMessage);
                }
            }
            else if (encStatus == "9")
            {
                // Tracks are always queried from the device on this path; the statuses "9", "11"
                // and "0" otherwise fill csef the same way as in
                // ValidateRequestAndRaiseCardReadEvent.
                csef.Track1Masked = GetVariable(RbaVar_Track1, DefaultTimeout);
                if (csef.Track1Masked == null)
                {
                    return AbortRead("Track 1 retrieval timed out");
                }
                csef.Track2Masked = GetVariable(RbaVar_Track2, DefaultTimeout);
                if (csef.Track2Masked == null)
                {
                    return AbortRead("Track 2 retrieval timed out");
                }
                csef.TrackBothEncrypted = GetVariable(RbaVar_Track3, DefaultTimeout);
                if (csef.TrackBothEncrypted == null)
                {
                    return AbortRead("Track 3 (encrypted track data) retrieval timed out");
                }
                csef.MsrType = "ingenicorba";
                csef.TrackKsn = keyId;
                csef.Encrypted = true;
                csef.EncryptionMode = EncryptionMode.RSA;
            }
            else if (encStatus == "11")
            {
                csef.Track1Masked = GetVariable(RbaVar_Track1, DefaultTimeout);
                if (csef.Track1Masked == null)
                {
                    return AbortRead("Track 1 retrieval timed out");
                }
                csef.Track2Masked = GetVariable(RbaVar_Track2, DefaultTimeout);
                if (csef.Track2Masked == null)
                {
                    return AbortRead("Track 2 retrieval timed out");
                }
                string encryptedTracks = GetVariable(RbaVar_Track3, DefaultTimeout);
                if (encryptedTracks == null)
                {
                    return AbortRead("Track 3 (encrypted track data) retrieval timed out");
                }
                var trackBlobArray = encryptedTracks.Split(new char[] { ':' });
                csef.MsrType = "ingenicorba";
                csef.TrackKsn = trackBlobArray[0];
                csef.TrackBothEncrypted = trackBlobArray[3];
                csef.Encrypted = true;
                csef.EncryptionMode = EncryptionMode.TripleDES;
            }
            else if (encStatus == "0")
            {
                string track1 = GetVariable(RbaVar_Track1, DefaultTimeout);
                if (track1 == null)
                {
                    return AbortRead("Track 1 retrieval timed out");
                }
                csef.Track1 = (SecretString) Encoding.ASCII.GetBytes(track1);

                string track2 = GetVariable(RbaVar_Track2, DefaultTimeout);
                if (track2 == null)
                {
                    return AbortRead("Track 2 retrieval timed out");
                }
                csef.Track2 = (SecretString) Encoding.ASCII.GetBytes(track2);
            }
            else
            {
                return AbortRead("Unknown encryption mode");
            }

            // For an IsInteracAuthorize request, "1" selects checking and "2" savings, stored in
            // both the event and the payment state; any other value leaves the account type as it
            // was.
            if (IsInteracAuthorize(csef))
            {
                string debit_account_selection = GetVariable(RbaMsrDevice.RbaVar_DebitAccountSelection, DefaultTimeout);
                AccountType accountType = AccountType.Unspecified;
                if (debit_account_selection == "1")
                {
                    accountType = AccountType.Checking;
                }
                else if (debit_account_selection == "2")
                {
                    accountType = AccountType.Savings;
                }
                if (accountType != AccountType.Unspecified)
                {
                    _paymentState.AccountType = csef.AccountType = accountType;
                }
            }

            csef.EventType = MsrEventType.Authorize;
            csef.NotificationType = MsrEventNotificationType.ResponseRequired;
            // ProcessBeforeAuthorize may consume the request; in that case no Authorize event is
            // raised, but the message still counts as handled.
            if (!ProcessBeforeAuthorize(csef))
            {
                return true;  // event handled
            }
            OnOperationEvent(csef);

            return true;
        }

        private void HandleChipMessage(object message)
        {
            try
            {
                string m2 = (string)message;
                // The subtype is the two chars at indices 3–4; subtypes 00 and 09 are accepted
                // without action, and 12 is only logged.
                string subType = m2.Substring(3, 2);
                if (subType == "00")
                {
                    // CT Request.. should never be seen by app
                }
                else if (subType == "01")
                {
                    Handle3301Message(m2);
                }
                else if (subType == "02")
                {
                    Handle3302Message(m2);
                }
                else if (subType == "03")
                {
                    Handle3303Message(m2);
                }
                else if (subType == "05")
                {
                    Handle3305Message(m2);
                }
                else if (subType == "09")
                {
                    // DP1 response message.. received after (short after
                    // MC track 1 data for DP1 transactions)
                }
                else if (subType == "10")
                {
                    Handle3310Message(m2);
                }
                else if (subType == "11")
                {
                    Handle3311Message(m2);
                }
                else if (subType == "12")
                {
                    // External AID collection
                    if (m2 == "33.12.0000\x001C")
                    {
                        log.LogMessage(MsrLogLevel.Information, "External Aid Response Success message received");
                    }
                    else
                    {
                        log.LogMessage(MsrLogLevel.Information, "Unexpected External Aid Response message received");
                    }
                }
                else
                {
                    // Throwing sends an unknown subtype through the same abort path as exceptions
                    // from the subtype handlers.
                    throw new NotSupportedException("Unknown chip message type: " + subType);
                }
            }
            catch (Exception ex)
            {
                log.LogMessage(MsrLogLevel.Critical,
                    "Internal error in HandleChipMessage() request: {0}", ex);
                AbortRead("Library internal error [EMV]");
            }
        }


        private static bool Is04xReply(string s)
        {
            return s.StartsWith("04.");
        }

        #region EMV Chip


        private string GetEmvEncryptionStatus(RbaChipDataParser cd_parse)
        {
            // If the status query fails, status "2" is assumed. An empty status is replaced by the
            // configured mode only for contactless EMV with ClessEmvMissingEncryptionIndicator
            // active; otherwise an empty string is returned as is.
            string rbaEncryptionStatus = GetVariable(RbaVar_EncryptionStatus, DefaultTimeout);
            if (rbaEncryptionStatus == null)
            {
                LogMessage(MsrLogLevel.Error, "GetEmvEncryptionStatus: Error fetching encryption status, assuming OnGuard");
                return "2";
            }
            else if ((rbaEncryptionStatus.Length == 0) && cd_parse.IsContactlessEmv && IsCompatFlagActive(CompatFlags.ClessEmvMissingEncryptionIndicator))
            {
                rbaEncryptionStatus = GetConfigSetting(RbaConfig_EncryptionMode, DefaultTimeout);
            }
            return rbaEncryptionStatus;
        }

        #endregion EMV Chip

        private void FillPaymentStateFromChipData(ChipData cd, RbaChipDataParser cd_parse)
        {
            // With no payment state the method returns before checking cd, so a null cd throws
            // only when there is a state to fill.
            if (_paymentState == null)
            {
                LogMessage(MsrLogLevel.Warning, "FillPaymentStateFromChipData: _paymentState is null!");
                return;
            }
            if (cd == null)
            {
                throw new ArgumentNullException("cd", "Chip data was null");
            }

            // Each of the tags DF03, DF04 and DF05 is copied only when present, so missing tags
            // leave earlier TAC values in place.
            var card_tac_default = cd[0xDF03];
            if (card_tac_default != null)
            {
                _paymentState.TACDefault = MsrLib.ChipTags.Formats.b.GetStringValue(card_tac_default);
            }
            var card_tac_denial = cd[0xDF04];
            if (card_tac_denial != null)
            {
                _paymentState.TACDenial = MsrLib.ChipTags.Formats.b.GetStringValue(card_tac_denial);
            }
            var card_tac_online = cd[0xDF05];
            if (card_tac_online != null)
            {
                _paymentState.TACOnline = MsrLib.ChipTags.Formats.b.GetStringValue(card_tac_online);
            }
            // A language from the card replaces the current one in lower case, and
            // GetCurrentLanguage will then not query the device.
            var card_language = cd[0x100E];
            if (card_language != null)
            {
                _paymentState.Language = card_language.StringValue.ToLowerInvariant();
            }
            LogMessage(MsrLogLevel.Information, "Language is now {0}", _paymentState.Language ?? "null");
        }
    }
}
