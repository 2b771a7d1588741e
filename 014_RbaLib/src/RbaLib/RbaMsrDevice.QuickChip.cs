/*
 * Runs the chip (EMV) leg of a payment on this terminal driver and reports device identity and
 * health. Fallback restarts the stored payment with contactless turned off and a prompt
 * overridden. Quick-chip and referral flows resume after card removal. The 33.05 tag-data message
 * is merged into cached chip data and mapped by its response code to completion, cancel, failure
 * or fallback events. PaymentComplete builds the 50.x host-response message. Later steps are
 * recorded in shared fields: _cardRemovalAction, _hardResetAction and _paymentCompleteEventData
 * (an event held back until a signature is captured). Health and unit data are split on the field
 * separator and turned into device attributes.
 */
using System;
using System.IO.Ports;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;

using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;            // for things like FormParameter, FormTextOverride
using RbaLib.Upp.Emv;        // for EmvTagData
using RbaLib.Upp.Utilities;  // for Utils.IsValidPinData

namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice
    {

        // From here until 'END OF MsrDeviceDriverBase OVERRIDES' denotes
        // the Ingenico implementation of abstract methods from the
        // MsrDeviceDriverBase class. These are used by the API
        // infrastructure to call the device driver. Most of the work
        // should be done in those routines; however there is a certain
        // amount of utility functions below this whose use is specific
        // to the operation of this particular Ingenico device

        #region FALLBACK

        private void SetFallbackMode(FallbackMode mode)
        {
            // The level check comes first, so the message is only formatted when Debug3 logging is
            // on.
            if (WillLog(MsrLogLevel.Debug3))
            {
                LogMessage(MsrLogLevel.Debug3, "Setting fallback mode to {0}", mode.ToString());
            }
            // The chained assignment writes the same mode to the payment state's FallbackReason
            // and to _msrFallback, so the two always match after this call.
            _paymentState.FallbackReason = _msrFallback = mode;
        }

        /// <summary>
        /// Turns off contactless processing
        /// </summary>
        private void TemporarilyDisableContactless()
        {
            // The flag records that this path turned contactless off. It is set before the device
            // variable that sets contactless mode to "0" is sent.
            _restoreClessMode = true;
            SetVariable(RequiresSetVariableResponse, RbaVar_ContactlessMode, "0");
        }

        /// <summary>
        /// Reissues the payment request, as configured previously.
        /// This allows a continuation of the original request with
        /// possibly modified operational parameters, as dictated by
        /// settings that were done prior (hence no parameters needed)
        /// </summary>
        private void RestartCurrentTransaction()
        {
            // Reuses the _paymentOptions stored from the original request, so the amount and
            // options do not change. Only the driver state set before this call (fallback mode,
            // contactless flag, prompt overrides) changes how the restarted payment behaves.
            DoBeginPayment(_paymentOptions);                                
        }

        /// <summary>
        /// Entry point for kicking off fallback
        /// Assumes that a transaction is already in process of some sort
        /// when called, as it restarts the original transaction in fallback
        /// mode rather than starting a brand-new transaction.
        /// </summary>
        private void StartFallbackProcessing()
        {
            // Contactless is switched off only when a contactless mode is configured (_clessMode
            // non-null).
            if (_clessMode != null)
            {
                TemporarilyDisableContactless();
            }
            // Prompt 311 is recorded in _restorePrompts before its override is sent, so the list
            // includes every prompt this path has changed.
            _restorePrompts.Add("311");
            // Puts prompt 3 into the PROMPT311 slot before the restart, so the restarted payment
            // shows that text.
            UpdateFormElements(new FormTextOverride("PROMPT311", 3));
            RestartCurrentTransaction();
        }

        #endregion FALLBACK

        #region EMV OVERRIDES


        /// <summary>
        /// Adds one or more form elements to a pending screen layout by sending
        /// the update command to the device. Returns false if the message could
        /// not be sent.
        /// </summary>
        private Boolean UpdateFormElements(params MsrLib.Rba.FormParameter[] newParameters)
        {
            // A null or empty list counts as success and sends nothing, so callers can pass an
            // optional set of changes without checking it first.
            if (newParameters == null || newParameters.Length == 0)
            {
                return true;
            }
            // All parameters go into one update command. The result is whatever SendMessage
            // returns.
            return SendMessage(BuildUpdateFormElementsCommand(newParameters));
        }

        /// <summary>
        /// Sends a fixed 33.09 command to end the quick-chip pause. A send failure aborts the read
        /// with DriverError, but the pause flag is still cleared afterwards in both cases.
        /// </summary>
        private void ClearQuickChipPause()
        {
            if (!SendMessage("33.09.0000\u001CG\u001C\u001C"))
            {
                AbortRead("Error sending 33.09 message", MsrOperationResult.DriverError);
            }
            log.LogMessage(MsrLogLevel.Debug3, "Canceling quick-chip");
            _quickchipPauseActive = false;
        }

        /// <summary>
        /// Waits for card removal in one of two ways. In alternate on-demand mode, a 33.09 command
        /// is sent and _cardRemovalAction is set to ContinueQuickChip, so the next step waits for
        /// the card-removal handling. Otherwise the calling thread blocks until the card is out and
        /// then continues at once.
        /// </summary>
        private void WaitForCardRemovalThenContinueQuickChip()
        {
            if (rbacfg_AlternateOnDemandMode)
            {
                if (!SendMessage("33.09.0000\u001CJ\u001C\u001C"))
                {
                    AbortRead("Error sending 33.09 message", MsrOperationResult.DriverError);
                }
                _cardRemovalAction = CardRemovalAction.ContinueQuickChip;
            }
            else
            {
                // The remove-card prompt is shown before the blocking wait, so the screen explains
                // why the terminal is beeping.
                UpdateFormElements(new MsrLib.Rba.FormTextOverride("PROMPTLINE1", RbaPrompt_PleaseRemoveCard));
                WaitForCardRemoval();
                ContinueQuickChipAfterCardRemoval();
            }
        }

        /// <summary>
        /// Polls the slot every 2 seconds and beeps once per round. It returns only when
        /// QueryChipCardInserted reports false and has no time limit, so the calling thread stays
        /// blocked while a card remains inserted.
        /// </summary>
        private void WaitForCardRemoval()
        {
            while (QueryChipCardInserted())
            {
                IoctlRbaBeep("33");
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Resumes a contact EMV referral once the card is out. The referral uses the host response
        /// stored in _emvReferralHrd, which is cleared at the end so it is used only once.
        /// </summary>
        private void ContinueEmvReferralAfterCardRemoval()
        {
            // An OnlineReferral result skips the result display. Any other status shows its result
            // message before the referral event is raised.
            if (_emvReferralHrd.AuthorizationResult != AuthorizationStatus.OnlineReferral)
            {
                DisplayReferralResultMessage(_emvReferralHrd);
            }
            // This is set before the event is raised, so a response that arrives while the event
            // is being handled is already treated as the authorization response.
            _referralResultAction = ReferralResultAction.ProcessAuthResponse;            
            _paymentOperation.RaiseReferralEvent(_emvReferralHrd);
            _emvReferralHrd = null;
        }

        private void ContinueQuickChipAfterCardRemoval()
        {
            // An abort is honoured at this point even after approval. The hard reset keeps the
            // current display, and nothing else in the quick-chip flow runs.
            if (CurrentOperation.IsAborted)
            {
                // Abort is allowed even after approval. 
                HardReset(clearDisplay: false);
                return;
            }

            // Marks the chip result as received, because the 33.05 data was already taken before
            // the card came out.
            _saw3305 = true;

            UpdateFormElements(new FormTextOverride("PROMPTLINE1", 171));

            // A card-read event goes out only when no referral is pending and the caller enabled
            // card-read events. Otherwise the flow goes straight to the authorize event with the
            // amount that FillInputEventFromChipData produced.
            if (_referralResultAction == ReferralResultAction.None && _paymentOptions.EnableCardReadEvent)
            {
                MsrOperationEventFields evt = new MsrOperationEventFields();
                // This path takes chip data from the emvp_02 parser. The authorize path below uses
                // emvp_05.
                evt.ChipData = emvp_02.GetChipData();
                evt.ChipMode = true;
                evt.EntryMode = "icc";
                evt.TransactionAmount = _paymentOptions.TenderAmount;
                evt.CashBackAmount = null;
                // A false result ends the flow here, and no event is raised.
                if (!FillInputEventFromChipData(evt, evt.ChipData, emvp_02))
                {
                    return;
                }
                // PIN presence is judged here by a non-null PinKsn. HandleQuickChip3305Message
                // uses a non-empty PinKsn instead.
                evt.CardType = GetCardTypeValue(_paymentType, (evt.PinKsn != null), isEmv: true, tagData: new EmvTagData(evt.ChipData));
                // Returning leaves the authorize step pending. It resumes in
                // quickChip_cardRead_EventComplete once the card-read event has been handled.
                RaisePaymentCardReadEvent(evt, quickChip_cardRead_EventComplete, null);
                return;
            }

            HandleQuickChip3305Message(false);
        }

        /// <summary>
        /// Handles an incoming 33.05 tag-data message. The emvp_05 parser is created on first use
        /// and reused after that. The method then either defers the result or passes it to
        /// Got3305Data.
        /// </summary>
        private void Handle3305Message(string message)
        {
            if (emvp_05 == null)
            {
                emvp_05 = new RbaChipDataParser(log);
            }
            // A message that fails to parse is dropped, and _saw3305 stays unchanged.
            if (!ParseTagDataMessage(emvp_05, message))
            {
                return;
            }
            
            _saw3305 = true;

            if (_referralResultAction == ReferralResultAction.EmvContactReferral)
            {
                // During a contact referral, the result is only noted here. The referral continues
                // once the card is removed.
                _cardRemovalAction = CardRemovalAction.ContinueEmvReferral;
                return;
            }

            // During quick-chip processing, any result other than CRPRE waits for the 3301 status
            // message. CRPRE falls through and is completed now.
            if (_paymentState.QuickChipProcessing && emvp_05.ErrorResponseCode != "CRPRE") // CRPRE = Card Removed Prematurely
            {
                // wait for 3301 SR message to complete processing
                _waitingFor3301Status = true;
                return;
            }

            if (_quickchipPauseActive)
            {
                // The pause is not cleared here. The flag asks for it to be cleared when the 3301
                // status arrives.
                _clearQuickChipPauseAfter3301Status = true;
            }

            // Merging keeps tags from earlier messages and combines them with this message's tags.
            // Got3305Data then builds the event from the combined set.
            _cachedChipData.Merge(emvp_05.GetEmvTagData());                        
            Got3305Data();
        }

        /// <summary>
        /// Builds the Authorize event that needs a host response, using _quickchipChipData and
        /// fields from emvp_05. When updateAmount is true (the card-read path), the amount is reset
        /// to the requested tender amount.
        /// </summary>
        void HandleQuickChip3305Message(bool updateAmount)
        {
            MsrOperationEventFields evt = new MsrOperationEventFields();
            evt.ChipMode = true;
            evt.ChipData = _quickchipChipData;
            evt.EventType = MsrEventType.Authorize;
            evt.EntryMode = "icc";
            evt.NotificationType = MsrEventNotificationType.ResponseRequired;
            
            if (!FillInputEventFromChipData(evt, evt.ChipData, emvp_05))
            {
                return;
            }

            // PIN presence here is a non-empty PinKsn, and the card type is taken from the
            // quick-chip tag data.
            evt.CardType = GetCardTypeValue(_paymentType, !string.IsNullOrEmpty(evt.PinKsn), isEmv: true, tagData: new EmvTagData(_quickchipChipData));

            if (updateAmount)
            {
                evt.TransactionAmount = _paymentOptions.TenderAmount;
            }

            // Cash back is added to the amount sent for authorization. For example, a 20.00 tender
            // with 5.00 cash back is sent as 25.00.
            evt.TransactionAmount += evt.CashBackAmount;

            // The debit override wins over GetCardTypeValue in two cases: an online PIN block
            // exists and online PIN is configured as debit, or the chip data marks the card as
            // debit.
            if ((evt.PinBlock != null && ShouldTreatOnlinePinAsDebit()) || ShouldTreatEmvCardAsDebit(_quickchipChipData))
            {
                log.LogMessage(MsrLogLevel.Debug1, "Setting card type to 'debit'");
                evt.CardType = "debit";
            }

            // A false result means the operation was removed or aborted, so no event is raised.
            if (!ProcessBeforeAuthorize(evt))
            {
                // operation aborted
                return;
            }

            OnOperationEvent(evt);
        }

        /// <summary>
        /// Turns the final merged chip result into an event and records what must happen on card
        /// removal or hard reset.
        /// </summary>
        private void Got3305Data()
        {
            ChipData chipData = new ChipData(_cachedChipData);

            MsrOperationEventFields evt = new MsrOperationEventFields();
            evt.NotificationType = MsrEventNotificationType.OneWay;
            evt.ChipMode = true;
            evt.ChipData = chipData;
            // Contactless EMV is reported as "ricc" and contact chip as "icc".
            evt.EntryMode = emvp_05.IsContactlessEmv ? "ricc" : "icc";
            evt.CardType = GetCardTypeValue(_paymentType, Utils.IsValidPinData(string.Empty), isEmv: true, tagData: new EmvTagData(evt.ChipData));
            
            if (!FillInputEventFromChipData(evt, evt.ChipData, emvp_05))
            {
                return;
            }

            string responseCode = chipData.GetStringValue(4099);
            string responseMessage = chipData.GetStringValue(4112);
            bool raisePaymentCompleteEvent = false;
            string emvResponseMessage = responseMessage;
            // Once the transaction has gone online, CDIV is treated as CDIVX. For example, a CDIV
            // after going online takes the chip-problem failure branch instead of technical
            // fallback.
            if (_wentOnline && emvResponseMessage == "CDIV")
            {
                // We're assuming this is because we went online
                emvResponseMessage = "CDIVX";
            }

            // Only the first character of the response code picks the branch. A completes, D
            // declines, C is handled by AuthorizeEmvRefunds, E uses the message text, and anything
            // else aborts the read.
            switch (responseCode[0])
            {
                case 'A':
                    MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, evt);
                    // A successful contactless approval reports the approved amount instead of the
                    // requested amount, but only when one was recorded.
                    if (evt.Result == MsrOperationResult.Success && emvp_05.IsContactlessEmv && _approvedAmount != null)
                    {
                        evt.TransactionAmount = _approvedAmount;
                    }
                    raisePaymentCompleteEvent = true;
                    break;
                case 'D':
                    // if this is just declined-offline, treat like 'A' response
                    if (_paymentState.AuthorizationStatus.IsOfflineApproval())
                    {
                        // An offline-approval status takes the completion path of case A instead
                        // of being cancelled as a chip decline.
                        goto case 'A';
                    }

                    MsrEventUtil.FillPaymentCancelEventFields(logShim, _paymentState, evt, PaymentCancelReason.ChipDeclined);
                    break;
                case 'C':
                    // With AuthorizeEmvRefunds on, a C result becomes an Authorize event that
                    // needs a response, and card removal is ignored. Otherwise it completes
                    // locally as LocalApproval, with the card type defaulting to credit when none
                    // is set.
                    if (AuthorizeEmvRefunds == true)
                    {
                        _fake_online_emv = true;
                        evt.EventType = MsrEventType.Authorize;
                        evt.NotificationType = MsrEventNotificationType.ResponseRequired;
                        _cardRemovalAction = CardRemovalAction.Ignore;
                    }
                    else
                    {
                        MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, evt);
                        _paymentState.AuthorizationStatus = AuthorizationStatus.LocalApproval;                        
                        if (_paymentState.FreewayCardType == null)
                        {
                            _paymentState.FreewayCardType = "credit";
                        }
                    }
                    // Both C branches report the requested tender amount. SignatureRequired
                    // defaults to false only when it has no value yet.
                    evt.TransactionAmount = _paymentOptions.TenderAmount;
                    if (!evt.SignatureRequired.HasValue)
                    {
                        evt.SignatureRequired = false;
                    }
                    break;
                case 'E':
                    switch (emvResponseMessage)
                    {
                        // Sets brand-not-present fallback and raises no event. Fallback starts on
                        // card removal when 1401 is suppressed and the terminal waits for reset or
                        // goes to advertising, or in fake transaction mode. Otherwise it starts on
                        // the next hard reset.
                        case "CNSUP":
                            LogMessage(MsrLogLevel.Information, "Got EMV failure with code {0}, going to brand-not-present fallback mode", responseMessage);
                            SetFallbackMode(FallbackMode.BrandNotPresent);
                            if ((_compatFlags & CompatFlags.Suppress1401) != 0
                                && (rbacfg_PostTransactionBehavior == PostTransactionBehavior.WaitForReset
                                || rbacfg_PostTransactionBehavior == PostTransactionBehavior.GotoAdvertising))
                            {
                                _cardRemovalAction = CardRemovalAction.StartFallback;
                            }
                            else if (_fakeTransMode)
                            {
                                _cardRemovalAction = CardRemovalAction.StartFallback;
                            }
                            else
                            {
                                _cardRemovalAction = CardRemovalAction.Ignore;
                                _hardResetAction = HardResetAction.StartFallback;
                            }
                            return;

                        case "CAN":
                            // The device's response message is kept in the failure text, with the
                            // meaning added in brackets. The E branches below follow the same
                            // pattern.
                            evt = CreateEmvOperationFailureResult(evt, MsrOperationResult.UserCancel, string.Format("{0} (User canceled)", (object)responseMessage));
                            break;

                        case "CDIVX":
                            // CDIVX only comes from CDIV after the transaction went online, so a
                            // chip problem after authorization fails the transaction instead of
                            // restarting it.
                            LogMessage(MsrLogLevel.Warning, "Got EMV failure with code {0} post-authorization, failing transaction", responseMessage);
                            evt = CreateEmvOperationFailureResult(evt, MsrOperationResult.ChipProblem, string.Format("{0} (Chip problem)", (object)responseMessage));                            
                            break;

                        case "CDIV":
                            LogMessage(MsrLogLevel.Information, "Got EMV failure with code {0}, going to technical fallback mode", responseMessage);
                            // If authorized do not restart
                            if (_paymentState.HostAuthorizationStatus == HostAuthorizationStatus.NotAttempted)
                            {
                                if (StartTechnicalFallback())
                                {
                                    _cardRemovalAction = CardRemovalAction.StartFallback;
                                }
                                else
                                {
                                    _cardRemovalAction = CardRemovalAction.RestartTransaction;
                                }
                                return;
                            }
                            else
                            {
                                LogMessage(MsrLogLevel.Debug4, "Already Authorized failing the transaction");
                                CreateEmvOperationFailureResult(evt, MsrOperationResult.ChipProblem, string.Format("{0} (Chip problem)", (object)responseMessage));
                            }
                            break;

                        case "CDIVN":
                            LogMessage(MsrLogLevel.Information, "Got EMV failure with code {0}", responseMessage);
                            // If authorized do not restart
                            if (_paymentState.HostAuthorizationStatus == HostAuthorizationStatus.NotAttempted)
                            {
                                if (StartTechnicalFallback())
                                {
                                    if (rbacfg_PostTransactionBehavior == PostTransactionBehavior.WaitForReset
                                        || rbacfg_PostTransactionBehavior == PostTransactionBehavior.GotoAdvertising)
                                    {
                                        _cardRemovalAction = CardRemovalAction.StartFallback; // start fallback after cards removed just to clear the error from the screen
                                    }
                                    else
                                    {
                                        _cardRemovalAction = CardRemovalAction.Ignore;
                                        _hardResetAction = HardResetAction.StartFallback; // Start Fallback exactly as if we had pressed the screen
                                    }
                                }
                                else if (rbacfg_PostTransactionBehavior == PostTransactionBehavior.WaitForReset
                                    || rbacfg_PostTransactionBehavior == PostTransactionBehavior.GotoAdvertising)
                                {
                                    _cardRemovalAction = CardRemovalAction.RestartTransaction;
                                }
                                else 
                                {
                                    _cardRemovalAction = CardRemovalAction.Ignore;
                                    _hardResetAction = HardResetAction.Ignore;
                                }
                                return;
                            }
                            else
                            {
                                LogMessage(MsrLogLevel.Debug4, "Already Authorized failing the transaction");
                                CreateEmvOperationFailureResult(evt, MsrOperationResult.ChipProblem, string.Format("{0} (Chip problem)", (object)responseMessage));
                            }
                            break;

                        case "CABLK":
                            evt = CreateEmvOperationFailureResult(evt, MsrOperationResult.AppBlocked, string.Format("{0} (App blocked)", (object)responseMessage));
                            break;

                        case "UITMO":
                            evt = CreateEmvOperationFailureResult(evt, MsrOperationResult.UserTimeout, string.Format("{0} (User input timeout)", (object)responseMessage));
                            break;

                        case "CRPRE":
                            evt = CreateEmvOperationFailureResult(evt, MsrOperationResult.CardRemoved, string.Format("{0} (Card removed prematurely)", (object)responseMessage));
                            break;
                        default:
                            // Any other E message fails with UnknownError, keeping the device's
                            // message text.
                            evt = CreateEmvOperationFailureResult(evt, MsrOperationResult.UnknownError, string.Format("{0} (Unknown error)", (object)responseMessage));
                            break;
                    }

                    break;
                default:
                    // The full chip data is logged as Base64 TLV, so an unexpected response code
                    // can be examined from the log.
                    LogMessage(MsrLogLevel.Error, "Don't know how to deal with confirmation response code! " + Convert.ToBase64String(chipData.SerializeTLV()));
                    AbortRead("Unknown response from device", MsrOperationResult.DriverError);
                    break;
            }

            // Authorize events, such as the C branch with AuthorizeEmvRefunds on, must pass
            // ProcessBeforeAuthorize before they are raised.
            if (evt.EventType == MsrEventType.Authorize)
            {
                if (!ProcessBeforeAuthorize(evt))
                {
                    // Transaction was removed or aborted
                    return;
                }
            }

            bool enterSignatureRequiredState = false;
            // Recomputed from the chip's CVM result, which replaces any value set in the branches
            // above.
            evt.SignatureRequired = IsSignatureCvm(chipData);
            // A signature wait applies only to completed payments with signature capture on and a
            // signature CVM. The _cancelSignaturePrompt host setting cancels the device prompt
            // through a soft reset instead.
            if (raisePaymentCompleteEvent && _sigcapEnabled
                && evt.SignatureRequired == true)
            {
                if (_cancelSignaturePrompt == true)
                {
                    // Canceling signature prompt as per host configuration
                    LogMessage(MsrLogLevel.Information, "Canceling signature prompt");
                    SoftReset(SoftResetType.CancelSignature);
                }
                else
                {
                    enterSignatureRequiredState = true;
                    LogMessage(MsrLogLevel.Information, "CVM indicates signature required, waiting for signature...");
                    _cardRemovalAction = CardRemovalAction.WaitForSignature;
                }
            }

            // This is the "normal" EMV completion path. There's typically some card-removed
            // stuff that needs to happen later to finish it all up. We either do that when
            // we receive a 'card removed' event from the device, or (in the case of contactless)
            // we do it immediately.
            if (enterSignatureRequiredState)
            {
                LogMessage(MsrLogLevel.Debug3, "Will raise PaymentComplete event after signature");
                // The event is held in _paymentCompleteEventData and raised once the signature is
                // captured.
                _paymentCompleteEventData = evt;
            }
            else
            {
                LogMessage(MsrLogLevel.Debug3, "No signature expected, raising PaymentComplete immediately");
                OnOperationEvent(evt);
            }
            if (emvp_05.IsContactlessEmv)
            {
                // An Ignore action becomes EndTransaction, so the immediate card-removal handling
                // still ends the transaction. Any other recorded action is kept.
                if (_cardRemovalAction == CardRemovalAction.Ignore)
                {
                    _cardRemovalAction = CardRemovalAction.EndTransaction;
                }
                OnCardRemovedAfterTransaction();
            }
        }

        private void quickChip_cardRead_EventComplete(MsrEventInternalCallbacks obj)
        {
            CardReadEventCallbacks callbacks = (CardReadEventCallbacks)obj;
            // A false result from the shared card-read completion stops the flow. Otherwise
            // authorization continues with the amount reset to the tender amount.
            if (!do_CardRead_EventComplete(callbacks, true))
            {
                return;
            }            
            HandleQuickChip3305Message(true);
        }
        #endregion EMV OVERRIDES

        #region MsrDeviceDriverBase OVERRIDES


        public override void Dispose()
        {
            // The base class is disposed first. A failure disposing the simulator is logged as a
            // warning and not passed on, so Dispose does not throw from that step.
            base.Dispose();

            // Dispose of the simulator
            try
            {
                simobj.Dispose();
            }
            catch (Exception e)
            {
                log.LogMessage(MsrLogLevel.Warning, "simobj.Dispose() failed: {0}", e);
            }
        }

        #region AddPaymentData() Utils

        static string GetDefaultMessage(HostResponseData hrd)
        {
            // Default text used when the host sends no message: APPROVED, CALL FOR AUTH for an
            // online referral, and DECLINED otherwise.
            if (hrd.IsApproved) return "APPROVED";
            if (hrd.AuthorizationResult == AuthorizationStatus.OnlineReferral) return "CALL FOR AUTH";
            return "DECLINED";
        }

        string GetMessage(HostResponseData result)
        {
            StringBuilder message = new StringBuilder();
            if (!string.IsNullOrEmpty(result.Message))
            {
                message.Append(result.Message);
            }
            else
            {
                message.Append(GetDefaultMessage(result));
            }
            // The message is cut to at most KEY_LENGTH_DOUBLE characters.
            if (message.Length > KEY_LENGTH_DOUBLE)
            {
                message.Length = KEY_LENGTH_DOUBLE;
            }
            return message.ToString();
        }

        private MsrOperationEventFields CreatePaymentCompleteEvent()
        {
            MsrOperationEventFields evt = new MsrOperationEventFields();
            MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, evt);
            return evt;
        }

        private bool UpdateApprovedAmount(decimal approvedAmount)
        {
            // "N2" formats with the current culture, including group separators. For example,
            // 1234.5 becomes "1,234.50" under an en-US culture.
            if (!SetVariable(RequiresSetVariableResponse, RbaVar_ApprovedAmount, approvedAmount.ToString("N2")))
            {
                return false;
            }            
            return true;
        }

        /// <summary>
        /// In fake transaction mode no 50 message is sent; the event and the screens are driven
        /// directly. The explanation of the extra 20.165 touch is in the comment below.
        /// </summary>
        void FakeTransModePaymentComplete(HostResponseData result)
        {
            MsrOperationEventFields evt = CreatePaymentCompleteEvent();

            // This is address all receipt scenarios when the signature routine will not be called. Special Case
            // The last touch when sigcap is on is the 20.165 So we need to add a "touch" on the screen back to base so the retry loop will release

            if (_sigcapEnabled && !result.SuppressSignaturePrompt && result.IsApproved)
            {
                _paymentCompleteEventData = evt;
                _displayApprovedScreenAfterSignature = true;

                if (!SendMessage("20.165"))
                {
                    AbortRead(LastErrorMessage, MsrOperationResult.DriverError);
                    return;
                }
            }
            else
            {
                OnOperationEvent(evt);

                if (rbacfg_AlternateOnDemandMode)
                {
                    if (result.IsApproved)
                    {
                        // The multi-sensory form is tried first. The approved screen, shown for
                        // 1500 ms, is used only when that form cannot be displayed.
                        if (!TryDisplayMultiSensoryTimeForm(_paymentState.PANMasked))
                        {
                            DisplayApprovedScreenWithDelay(1500);
                        }
                    }
                    else
                    {
                        DisplayDeclinedScreenWithDelay(1500);
                    }
                }

                DeviceTransactionEnded();
            }
        }

        /// <summary>
        /// Sends the host result to the device as a 50.x message, then decides whether to wait for
        /// a signature, show the signature prompt, or raise the completion event now.
        /// </summary>
        void PaymentComplete(HostResponseData result)
        {
            if (_fakeTransMode)
            {
                FakeTransModePaymentComplete(result);
                return;
            }

            // The approved amount is sent to the device only when the host returned a non-zero
            // value.
            if (result.ApprovedAmount != decimal.Zero)
            {
                UpdateApprovedAmount(result.ApprovedAmount);
            }

            bool isDecline;
            StringBuilder response = new StringBuilder();
            // Message layout: "50." + sernum + '0' + transnum + a 2-character status + a
            // 6-character approval code + a yyMMdd date + the message text + FS. For example, an
            // approval with code "A1B2" gives "AP" followed by "A1B2  ", and a decline gives "ER"
            // or "NP" followed by six spaces.
            response.Append("50.");
            response.Append(last_auth_sernum);
            response.Append('0');
            response.Append(last_auth_transnum);
            DateTime transDate = result.TransactionDateTime;
            // A transaction time at or before the fixed cutoff is treated as missing and replaced
            // with the current local time. Later times are converted to local time.
            if (transDate <= new DateTime(2013, 1, 1))
            {
                transDate = DateTime.Now;
            }
            else
            {
                transDate = transDate.ToLocalTime();
            }
            if (!result.IsApproved)
            {
                isDecline = true;
                if (result.AuthorizationResult == AuthorizationStatus.OnlineDeclineInvalidPIN)
                {
                    // The retry counter is incremented before the check. Counts 1 and 2 send NP
                    // (retry), and count 3 sends ER to end the payment.
                    if (++_paymentOperation.InvalidPinRetries < 3)
                    {
                        // Freeway said to retry
                        LogMessage(MsrLogLevel.Information, "Invalid PIN Decline - retrying");
                        response.Append("NP");
                    }
                    else
                    {
                        LogMessage(MsrLogLevel.Information, "Invalid PIN Decline max (3) reached, terminating payment");
                        // Decline max reached
                        response.Append("ER");
                    }
                }
                else
                {
                    // Other decline
                    response.Append("ER");
                }
                response.Append("      ");
            }
            else
            {
                isDecline = false;
                response.Append("AP");
                // A null code becomes six spaces. Shorter codes are padded on the right and longer
                // ones cut, so "12345678" is sent as "123456".
                string code = result.ApprovalCode ?? "      ";
                if (code.Length < 6)
                {
                    code = code.PadRight(6);
                }
                else if (code.Length > 6)
                {
                    code = code.Substring(0, 6);
                }
                response.Append(code);
            }
            response.Append(transDate.ToString("yyMMdd"));
            response.Append(GetMessage(result));
            response.Append('\u001C');
            if (!SendMessage(response.ToString()))
            {
                // ThrowLastError always throws, so none of the steps below run after a failed
                // send.
                ThrowLastError("SendMessage(50.x)");
            }
            // if a retry ("NP") was sent, we expect the ext app to restart at card swipe
            if (result.AuthorizationResult == AuthorizationStatus.OnlineDeclineInvalidPIN
                    && _paymentOperation.InvalidPinRetries < 3) return;

            bool waitForSignature = false;
            bool displayApprovedScreenAfterSignature = false;
            if (_sigcapEnabled)
            {
                if (result.SuppressSignaturePrompt)
                {
                    if (!SoftReset(SoftResetType.CancelSignature))
                        ThrowLastError("SoftReset(CancelSignature)");
                }
                else if (!isDecline)
                {
                    // The signature wait comes from the selected card type's CARDS.DAT entry,
                    // where a '1' at the sigcap index means wait. Card type 'B' shows the approved
                    // screen after the signature instead.
                    waitForSignature = GetCardsDatConfig(_selectedCardType)[CARDS_DAT_SIGCAP_OPTION_IDX] == '1';
                    displayApprovedScreenAfterSignature = _selectedCardType == 'B';
                }
            }
            MsrOperationEventFields evt = CreatePaymentCompleteEvent();
            if (!isDecline)
            {
                TryDisplayMultiSensoryTimeForm(_paymentState.PANMasked);
            }
            // Three outcomes: wait for a signature with the event stored, show the signature
            // prompt and then the approved screen with the event stored, or raise the event now.
            if (waitForSignature)
            {
                _paymentCompleteEventData = evt;
            }
            else if (displayApprovedScreenAfterSignature)
            {
                _paymentCompleteEventData = evt;
                _displayApprovedScreenAfterSignature = true;
                DisplaySignaturePrompt();
            }
            else
            {
                OnOperationEvent(evt);
                // A decline with an auth-complete form timer of 0 leaves the transaction state
                // directly. All other cases go through DeviceTransactionEnded.
                if (isDecline && this.rbacfg_AuthCompleteFormTimer == 0)
                {
                    SetTransComplete();
                    ExitTransactionState();
                }
                else
                {
                    DeviceTransactionEnded();
                }
            }
        }
        #endregion

        #region GetDeviceAttributes() Utils

        static string FormatVersion(string ver_raw)
        {
            // Only a 4-character raw value is reformatted, for example "0412" becomes "v04.12".
            // Any other length is returned unchanged.
            if (ver_raw.Length != 4) return ver_raw;
            StringBuilder version = new StringBuilder(6);
            version.Append('v');
            version.Append(ver_raw, 0, 2);
            version.Append('.');
            version.Append(ver_raw, 2, 2);
            return version.ToString();
        }

        MsrDeviceAttribute GetVersionAttribute(IFormatProvider fp, MsrDeviceAttributeType type, string value)
        {
            // "0000" means no version, and the null return makes the Add helpers skip the
            // attribute.
            if (value == "0000") return null;
            return new MsrDeviceAttribute(type, value, FormatVersion(value));
        }

        MsrDeviceAttribute GetIntegerAttribute(IFormatProvider fp, MsrDeviceAttributeType type, string value)
        {
            int intvalue;
            // A value that does not parse still produces an attribute with the raw string, plus a
            // warning, so one bad field does not drop the attribute.
            if (!int.TryParse(value, NumberStyles.Integer, fp, out intvalue))
            {
                log.LogMessage(MsrLogLevel.Warning,
                    "Error processing setting {0}: Unable to interpret '{1}' as an integer", type.Key, value);
                return new MsrDeviceAttribute(type, value);
            }
            else
            {
                return new MsrDeviceAttribute(fp, type, intvalue);
            }
        }

        void AddIntegerAttribute(List<MsrDeviceAttribute> lst, IFormatProvider fp, MsrDeviceAttributeType type, string value)
        {
            MsrDeviceAttribute attr = GetIntegerAttribute(fp, type, value);
            // Both branches of GetIntegerAttribute return an attribute, so this check never skips
            // one.
            if (attr != null)
                lst.Add(attr);
        }

        void AddStringAttribute(List<MsrDeviceAttribute> lst, IFormatProvider fp, MsrDeviceAttributeType type, string value)
        {
            // Empty fields are skipped, so attributes the device leaves blank do not appear.
            if (value.Length > 0)
            {
                MsrDeviceAttribute attr = new MsrDeviceAttribute(type, value);
                lst.Add(attr);
            }
        }

        void AddVersionAttribute(List<MsrDeviceAttribute> lst, IFormatProvider fp, MsrDeviceAttributeType type, string value)
        {
            MsrDeviceAttribute attr = GetVersionAttribute(fp, type, value);
            if (attr != null)
                lst.Add(attr);
        }

        void AddGenericAttribute(List<MsrDeviceAttribute> lst, IFormatProvider fp, MsrDeviceAttributeType type, string value, string textvalue)
        {
            MsrDeviceAttribute attr = new MsrDeviceAttribute(type, value, textvalue);
            lst.Add(attr);
        }

        #endregion

        /// <summary>
        /// Gets static iso8583-related device parameters.
        ///
        /// These values are used to compose 0322 messages.
        /// </summary>
        /// <param name="id">
        /// An MsrDeviceProperties object to be filled with static iso8583-related device values.
        /// </param>
        public override void GetIdentity(MsrDeviceProperties id)
        {
            // Fills identity fields from fixed unit data split on the field separator. If the data
            // has fewer fields than an index used below, the array access throws.
            id.Driver = "rba";

            string[] data = GetFixedUnitData().Split(FS_array);

            // field [0], iso_data_DE7101_Manufacturer
            id.AppManufacturer = data[0];

            // field [1], iso_data_DE7102_Product_number
            id.AppProduct = data[1];

            // iso_data_DE7105_Production_date
            id.AppSerialNumber = data[UNIT_DATA_MFR_SERIAL_NUMBER];

            // field [2], iso_data_DE7103_Production_station
            id.AppSerialNumber2 = data[2];

            // product number
            string product = data[1];
            // Firmware type code and version are set only from non-empty fields. Otherwise the
            // object keeps its earlier values.
            if (product.Length > 0)
            {
                id.FirmwareTypeCode = "rba-" + product;
            }
            string osversion = data[8];
            if (osversion.Length > 0)
            {
                id.FirmwareVersion = osversion;
            }
        }

        void ThrowLastError(string method)
        {
            // Always throws, with the method name and the last error details.
            throw new MsrFailureException(method, GetLastErrorInfo());
        }

        internal String[] GetHealthData()
        {
            string healthdata = GetHealthStats();
            // A null result from GetHealthStats means the request failed, and it is reported
            // through ThrowLastError.
            if (healthdata == null)
            {
                ThrowLastError("GetHealthStats");
                return null;
            }

            // Snip initial delimiters.
            healthdata = healthdata.Substring(3);
            // The first three characters are removed before splitting, so field 0 is the swipe
            // count that GetDeviceAttributes reads.
            return healthdata.Split(FS_array);
        }

        /// <inheritdoc />
        public override MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider fp, int diagnosticLevel)
        {
            string[] s = GetHealthData();
            // GetHealthData runs outside the try block, so a health-stats failure propagates to
            // the caller instead of becoming an attribute.
            List<MsrDeviceAttribute> list = new List<MsrDeviceAttribute>(s.Length); // there may be more or fewer than List.Length
            try
            {
                AddIntegerAttribute(list, fp, MsrDeviceAttribute.SwipeCount, s[0]);
                AddIntegerAttribute(list, fp, MsrDeviceAttribute.Track1FailCount, s[1]);
                AddIntegerAttribute(list, fp, MsrDeviceAttribute.Track2FailCount, s[2]);
                AddIntegerAttribute(list, fp, MsrDeviceAttribute.Track3FailCount, s[3]);
                AddIntegerAttribute(list, fp, MsrDeviceAttribute.SignatureTotalCount, s[4]);
                AddIntegerAttribute(list, fp, MsrDeviceAttribute.RebootCount, s[5]);
                AddStringAttribute(list, fp, MsrDeviceAttribute.ProductId, s[6]);
                AddStringAttribute(list, fp, MsrDeviceAttribute.SerialNumber, s[7]);
                AddVersionAttribute(list, fp, MsrDeviceAttribute.OsVersion, s[8]);
                // The app version comes from the OriginalVersionNumber variable when that is
                // readable and non-empty. Otherwise the version field from health stats is used.
                bool usingAppVersionVariable = false;
                try
                {
                    string appVersion = GetVariable(RbaVar_OriginalVersionNumber, DefaultTimeout);
                    if (!string.IsNullOrEmpty(appVersion))
                    {
                        AddStringAttribute(list, fp, MsrDeviceAttribute.AppVersion, appVersion);
                        usingAppVersionVariable = true;
                    }
                }
                catch (Exception e)
                {
                    log.LogMessage(MsrLogLevel.Warning, "Unable to read OriginalVersionNumber variable: {0}", e);
                }
                if (!usingAppVersionVariable)
                {
                    AddVersionAttribute(list, fp, MsrDeviceAttribute.AppVersion, s[HealthStats_RbaVersion_Idx]);
                }
                AddVersionAttribute(list, fp, MsrDeviceAttribute.SecurityModuleVersion, s[UNIT_DATA_EFTP_VERSION]);
                AddVersionAttribute(list, fp, MsrDeviceAttribute.TdaVersion, s[UNIT_DATA_BATTERY_LEVEL]);
                AddVersionAttribute(list, fp, MsrDeviceAttribute.EftlVersion, s[UNIT_DATA_CHARGE_STATUS]);
                AddVersionAttribute(list, fp, MsrDeviceAttribute.EftpVersion, s[UNIT_DATA_MFR_SERIAL_NUMBER]);
                // RAM FREE SIZE (in kb)
                int intval;
                // Free RAM (field 14) and ROM (field 15) are added only when they parse, with text
                // such as "12,345 KB" for 12345 in an en-US format.
                if (int.TryParse(s[14], NumberStyles.Integer, fp, out intval))
                {
                    AddGenericAttribute(list, fp, MsrDeviceAttribute.RamSize, s[14], string.Format(fp, "{0:N0} KB", intval));
                }
                // ROM FREE SIZE (in kb)
                if (int.TryParse(s[15], NumberStyles.Integer, fp, out intval))
                {
                    AddGenericAttribute(list, fp, MsrDeviceAttribute.RomSize, s[15], string.Format(fp, "{0:N0} KB", intval));
                }
                // UNIT ASSY DATE
                AddStringAttribute(list, fp,
                    MsrDeviceAttribute.ManufactureDate, s[KEY_LENGTH_SINGLE]);
                // Pen status is left out when the device reports the unsupported marker.
                if (s[HealthStats_PenStatus_Idx] != HealthStatus_PenStatus_Unsupported)
                    AddStringAttribute(list, fp,
                        MsrDeviceAttribute.PenStatus, s[HealthStats_PenStatus_Idx]);
                AddStringAttribute(list, fp,
                    MsrDeviceAttribute.AppName, s[19]);
                AddStringAttribute(list, fp,
                    MsrDeviceAttribute.ManufacturerName, s[20]);
                AddVersionAttribute(list, fp, MsrDeviceAttribute.DigitizerVersion, s[RbaPrompt_Approved]);

                // Battery level and charge status come from a separate unit-data request, split on
                // FS like the health data.
                string[] unit = this.GetUnitData().Split(new char[] { '\u001C' }); // There's no equivalent call in the health stats
                AddStringAttribute(list, fp,
                    MsrDeviceAttribute.BatteryLevel, unit[UNIT_DATA_BATTERY_LEVEL]);
                AddStringAttribute(list, fp,
                    MsrDeviceAttribute.BatteryStatus, unit[UNIT_DATA_CHARGE_STATUS]);

                // Extended data is fetched only when diagnosticLevel is above 0. Its errors are
                // only logged, so the basic attributes are still returned.
                if (diagnosticLevel > 0)
                {
                    // Error reading configurable settings isn't a fatal exception, because app-developers need to know
                    // the physical characteristics of the device even if the device is improperly configured
                    try
                    {
                        GetExtendedDiagnosticData(list, s);
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage(MsrLogLevel.Error, "Unhandled exception retrieving extended diagnostic data: {0}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing field index, is added as a Status attribute
                // named UnhandledException. Attributes gathered before the failure are kept.
                list.Add(new MsrDeviceAttribute(fp, MsrDeviceAttributeClass.Status, "UnhandledException", ex));
            }
            return list.ToArray();
        }
        #endregion MsrDeviceDriverBase OVERRIDES
    }
}
