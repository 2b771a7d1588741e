/*
 * Handles the EMV stages that follow a card read in the UPP device driver. It turns a host
 * authorization reply into the tag response sent back to a contact chip, or finishes or fails the
 * payment directly. It reacts to the device's authorization confirmation and status messages for
 * contactless and Quick Chip reads, and decides whether cashback may be offered. The methods take
 * a shared UppTransactionContext and read and update its card data, EMV tag set, operation result
 * and suspend state. Each path ends by moving the state machine on, by raising an operation event
 * and completing the EMV transaction, or by aborting through AbortOperationInDispatch. The
 * cashback checks share one rule set: the AID and both country code tags must be present, and the
 * AID must match the configured domestic or international list for the purchase or no-purchase
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MsrLib;
using MsrLib.EmvUtilities;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using RbaLib.Upp.EmvUtilities;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;
using Utils = RbaLib.Upp.Utilities.Utils;

#pragma warning disable 162

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// Routes the host reply by payment mode. Purchase, full-refund return and card verify go
        /// on to build and send an authorization response to the chip. A partial-refund return is
        /// finished here from IsApproved alone. Any other combination, including a Return whose
        /// RefundMode is neither Full nor Partial, falls to the final else and is aborted as a
        /// device error.
        /// </summary>
        private void ProcessEmvContactHostAuthorizationResponse(UppTransactionContext transactionContext, HostResponseData hostResponse)
        {
            if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase ||
                (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Return && transactionContext.CardData.RefundMode == UppRefundMode.Full) ||
                transactionContext.PaymentOptions.PaymentMode == PaymentMode.CardVerify)
            {
                //
                // We send a 35.01 to the device during the processing of these payment modes
                //
                ProcessEmvContactHostAuthSendResponse(transactionContext, hostResponse);
                return;
            }

            if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Return && transactionContext.CardData.RefundMode == UppRefundMode.Partial)
            {
                //
                // We do NOT send a 35.01 to the device during this payment mode.  The host has just
                // notified us that the refund is complete.
                //

                if (hostResponse.IsApproved)
                {
                    // An approved partial refund is handed to the refund-completed handler. This
                    // method raises no failure event and starts no card-removal step in that case.
                    OnEmvChipRefundCompleted(transactionContext);
                }
                else
                {
                    // A declined partial refund reports OperationFailed with whatever
                    // OperationResult the context already holds, because this branch never sets it
                    // from the host reply.
                    var eventFields = OperationEventUtils.BuildEmvEventFields(MsrOperationType.Payment,
                        MsrEventType.OperationFailed,
                        MsrEventNotificationType.OneWay,
                        transactionContext.OperationResult,
                        transactionContext.CardData.CardSource,
                        GetCardTypeValue(transactionContext.PaymentType, Utils.IsValidPinData(transactionContext.CardData.PinData), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                        transactionContext.PaymentOptions,
                        transactionContext.CashbackAmount,
                        transactionContext.FallbackMode,
                        transactionContext.CardData,
                        transactionContext.FormFactor,
                        ConfigurationManager);

                    OnOperationEvent(eventFields);

                    // Passes both the card-removal and result-display states, along with the card
                    // source and the insertion flag. CompleteEmvTransaction decides which of the
                    // two follows.
                    CompleteEmvTransaction(transactionContext.CardData.CardSource,
                                           transactionContext.IsEmvCardInserted,
                                           UppStateId.WaitForEmvCardRemoval,
                                           UppStateId.DisplayPaymentResult);
                }
            }
            else
            {
                // Also reached for modes such as Return with an unlisted RefundMode, because the
                // partial-refund test is the only alternative to the send path.
                LogMessage(MsrLogLevel.Error, "ERROR: Invalid payment mode: {0}", transactionContext.PaymentOptions.PaymentMode);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, transactionContext.CardData, "Invalid payment mode"));
            }

        }

        /// <summary>
        /// Builds the tag set sent back to the contact chip after a host decision, in a fixed
        /// order. The authorization result picks a fallback halt code and an OperationResult.
        /// Chosen host chip tags are copied next. The response code tag is synthesized if the host
        /// supplied none. The invalid-PIN rule may then add a re-entry request or cancel outright.
        /// Finally the tags are serialized and the driver waits for the device's answer.
        /// </summary>
        private void ProcessEmvContactHostAuthSendResponse(UppTransactionContext transactionContext, HostResponseData hostResponse)
        {
            // Starts empty. Only the tags added below reach the device, so any other tag in the
            // host chip data is dropped.
            var hostEmvTags = new EmvTagData();
            string haltCode;

            // The halt code only becomes the response code tag when the host chip data has no
            // non-empty response code. It also applies to online referrals, where the host's own
            // value is skipped.
            switch (hostResponse.AuthorizationResult)
            {
                case AuthorizationStatus.OnlineApproval:
                    haltCode = "00";  // Normal completion
                    transactionContext.OperationResult = MsrOperationResult.Success;
                    break;

                // Offline and local approvals add one extra non-EMV element alongside the halt
                // code; online approval does not.
                case AuthorizationStatus.OfflineApproval:
                case AuthorizationStatus.LocalApproval:
                    haltCode = "00";  // Normal completion
                    hostEmvTags.AddElement(MsrLib.ChipDataElement.CreateText(0x1011, "00"));
                    transactionContext.OperationResult = MsrOperationResult.Success;
                    break;

                case AuthorizationStatus.OfflineChipApproval:
                    haltCode = "Z3";  // Chip approved while host was offline
                    transactionContext.OperationResult = MsrOperationResult.HostOffline;
                    break;

                // A plain Online result and an invalid-PIN decline both map to the denied code.
                // The PIN case is examined again after the tags are assembled.
                case AuthorizationStatus.Online:
                case AuthorizationStatus.OnlineDeclineInvalidPIN: // we've hit the max # of PIN retries
                    haltCode = "05";  // Transaction denied
                    transactionContext.OperationResult = MsrOperationResult.HostDecline;
                    break;

                case AuthorizationStatus.Offline:
                case AuthorizationStatus.Local:
                    haltCode = "Z3";  // Chip approved while host was offline
                    transactionContext.OperationResult = MsrOperationResult.HostOffline;
                    break;

                // A referral leaves OperationResult as Unspecified. Because the host's response
                // code is skipped below, this halt code is what the chip receives.
                case AuthorizationStatus.OnlineReferral:
                    haltCode = "01";
                    transactionContext.OperationResult = MsrOperationResult.Unspecified;
                    break;

                // Any unlisted status falls back to the denied code with UnknownError.
                default:
                    LogMessage(MsrLogLevel.Error, "Unexpected authorization result received: {0}", hostResponse.AuthorizationResult);
                    haltCode = "05";  // Transaction denied
                    transactionContext.OperationResult = MsrOperationResult.UnknownError;
                    break;
            }

            // With no host chip data, the response holds only what the switch added plus the
            // synthesized response code.
            if (hostResponse.ChipData != null)
            {
                // Parses the host bytes into a tag set so that single elements can be looked up by
                // tag.
                var hostChipData = new EmvTagData(hostResponse.ChipData);

                MsrLib.ChipDataElement convertedElement;
                // An empty host response code is logged but not copied. The check further down
                // then replaces it with the halt code.
                if (hostChipData.TryGetElement(ChipTags.AuthorisationResponseCode, out convertedElement))
                {
                    if (hostResponse.AuthorizationResult == AuthorizationStatus.OnlineReferral)
                    {
                        // Host authorization response code should not be used for online referrals
                        LogMessage(MsrLogLevel.Debug4, "Ignoring authorization response code (8A) received from host for online referral: [{0}]", convertedElement.StringValue);
                    }
                    else if (String.IsNullOrEmpty(convertedElement.StringValue))
                    {
                        LogMessage(MsrLogLevel.Error, "Empty authorization response code tag (8A) received from the processor");
                    }
                    else
                    {
                        LogMessage(MsrLogLevel.Debug4, "Using authorization response code (8A) from the processor: [{0}]", convertedElement.StringValue);
                        hostEmvTags.AddElement(convertedElement);
                    }
                }

                // The authorization code, issuer authentication data and both issuer script
                // templates are copied unchanged when present. Absent ones are simply not sent.
                if (hostChipData.TryGetElement(ChipTags.AuthorisationCode, out convertedElement))
                {
                    hostEmvTags.AddElement(convertedElement);
                }

                if (hostChipData.TryGetElement(ChipTags.IssuerAuthenticationData, out convertedElement))
                {
                    hostEmvTags.AddElement(convertedElement);
                }

                if (hostChipData.TryGetElement(ChipTags.IssuerScriptTemplate1, out convertedElement))
                {
                    hostEmvTags.AddElement(convertedElement);
                }

                if (hostChipData.TryGetElement(ChipTags.IssuerScriptTemplate2, out convertedElement))
                {
                    hostEmvTags.AddElement(convertedElement);
                }
            }

            MsrLib.ChipDataElement haltTag;
            // Example: an online approval whose host data lacks the response code gets "00" here.
            // An online referral always lands here, because its host code was skipped, and gets
            // "01".
            if (!hostEmvTags.TryGetElement(ChipTags.AuthorisationResponseCode, out haltTag) || String.IsNullOrEmpty(haltTag.StringValue))
            {
                if (String.IsNullOrEmpty(haltCode))
                {
                    haltCode = "05";   // Transaction Denied (safe default)
                }

                LogMessage(MsrLogLevel.Debug4, "Setting authorization response code (8A) to [{0}] based upon the authorization result", haltCode);
                // Built with Utils.UppEncoding, the same encoding used for the special-case tag
                // added below.
                haltTag = new MsrLib.ChipDataElement(ChipTags.AuthorisationResponseCode, Utils.UppEncoding.GetBytes(haltCode));
                hostEmvTags.AddElement(haltTag);
            }

            //
            // If the host declines the transaction due to an invalid PIN, notify UPP to request
            // PIN entry again.
            //
            var tagStrValue = haltTag.StringValue;
            // haltTag now holds the response code actually being sent, whether it came from the
            // host or was synthesized, so both sources go through this check.
            if (tagStrValue == "05" || tagStrValue == "55")  // invalid PIN
            {
                // Retry handling applies only when the host reported an invalid-PIN decline. A
                // "05" decline for any other reason is sent unchanged.
                if (hostResponse.AuthorizationResult == AuthorizationStatus.OnlineDeclineInvalidPIN)
                {
                    // The counter is incremented before the comparison. If MaxPinRetries were 3,
                    // the first and second such declines (counter 1 and 2) ask for re-entry, and
                    // the third (counter 3) drops to the exhausted branch.
                    if (++transactionContext.InvalidPinRetries < MaxPinRetries)
                    {
                        LogMessage(MsrLogLevel.Warning, "Invalid PIN entered, notifying UPP for retry {0}", transactionContext.InvalidPinRetries);
                        // Clears the old PIN block so re-entry can supply a fresh one. The
                        // special-case tag carrying "55" is sent with the response.
                        transactionContext.CardData.PinData = null;
                        hostEmvTags.AddElement(new MsrLib.ChipDataElement(UppNonEmvTag.SpecialCaseAuthorization, Utils.UppEncoding.GetBytes("55")));
                    }
                    else
                    {
                        // Once retries are exhausted, a "55" code sends a cancel soft reset and
                        // aborts as HostDecline without sending any authorization response. A "05"
                        // code only logs and still sends the decline to the chip.
                        if (haltTag.StringValue == "55")
                        {
                            CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));

                            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.HostDecline, transactionContext.CardData));
                            return;
                        }

                        LogMessage(MsrLogLevel.Error, "Maximum invalid PIN retries exceeded");
                    }
                }
            }

            // Cleared just before the response goes out. QuickChipOnTrack2Equivalent sets the same
            // flag to true.
            transactionContext.SendTransactionCancelOnAbort = false;

            CommManager.SendMessage(EmvAuthorizationResponse.Serialize(ConfigurationManager.DeviceEncoding, hostEmvTags.GetAllEmvTagData()));
            // The state changes only after the message has been sent. The device's answer is
            // handled in WaitForEmvContactAuthorizationResponse.
            StateMachine.SetStateInDispatch(UppStateId.WaitForEmvContactAuthorizationResponse);
        }

        /// <summary>
        /// Finishes an EMV payment once the host has decided, without sending anything to the chip.
        /// It maps the host result to OperationResult, raises either a payment-complete or a
        /// failure event, and completes the EMV transaction in both cases. It throws if the card's
        /// EMV tags or the host response are null, and the tags check runs first.
        /// </summary>
        private void CompleteEmvTransactionOnHostAuthorization(UppTransactionContext transactionContext, HostResponseData hostResponse)
        {
            if (transactionContext.CardData.EmvTags == null)
            {
                throw new ArgumentNullException("transactionContext.CardData.EmvTags may not be null");
            }

            if (hostResponse == null)
            {
                throw new ArgumentNullException("hostResponse");
            }

            // Set for both outcomes, so the failure event below carries the mapped value.
            transactionContext.OperationResult = Utils.GetOperationResult(hostResponse.AuthorizationResult);

            if (hostResponse.IsApproved)
            {
                var isSignatureRequired = IsSignatureRequired(transactionContext);
                // When the signature is captured on the device, this method raises no event for
                // the approval; it only completes the EMV transaction below.
                transactionContext.CaptureSignatureOnDevice = ShouldCaptureSignatureOnDevice(hostResponse, isSignatureRequired);

                if (!transactionContext.CaptureSignatureOnDevice)
                {
                    // signatureRequired still reports whether a signature is needed. sigCapData is
                    // null because no on-device capture happens on this path.
                    var eventFields = OperationEventUtils.BuildEmvPaymentCompleteEvent(transactionContext.CardData.CardSource,
                                                                                       GetCardTypeValue(transactionContext.PaymentType, Utils.IsValidPinData(transactionContext.CardData.PinData), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                                                                                       transactionContext.PaymentOptions,
                                                                                       transactionContext.CashbackAmount,
                                                                                       transactionContext.FallbackMode,
                                                                                       transactionContext.CardData,
                                                                                       signatureRequired: isSignatureRequired,
                                                                                       sigCapData: null,
                                                                                       formFactor: transactionContext.FormFactor,
                                                                                       config: ConfigurationManager);
                    OnOperationEvent(eventFields);
                }
            }
            else
            {
                var eventFields = OperationEventUtils.BuildEmvEventFields(MsrOperationType.Payment,
                                                                          MsrEventType.OperationFailed,
                                                                          MsrEventNotificationType.OneWay,
                                                                          transactionContext.OperationResult,
                                                                          transactionContext.CardData.CardSource,
                                                                          GetCardTypeValue(transactionContext.PaymentType, Utils.IsValidPinData(transactionContext.CardData.PinData), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                                                                          transactionContext.PaymentOptions,
                                                                          transactionContext.CashbackAmount,
                                                                          transactionContext.FallbackMode,
                                                                          transactionContext.CardData,
                                                                          transactionContext.FormFactor,
                                                                          ConfigurationManager);

                OnOperationEvent(eventFields);
            }

            // Runs for approvals and declines alike, after any event has been raised.
            CompleteEmvTransaction(transactionContext.CardData.CardSource,
                                   transactionContext.IsEmvCardInserted,
                                   UppStateId.WaitForEmvCardRemoval,
                                   UppStateId.DisplayPaymentResult);
        }

        /// <summary>
        /// Handles the device's authorization confirmation for a contactless read. A non-success
        /// status aborts first. Otherwise the confirmation tags are merged into the card's tags and
        /// encryption data is filled in if needed. The confirmation response code then chooses
        /// between continuing, chip decline, chip error or abort. A continuing flow moves to
        /// WaitForEmvContactlessCompletionStep.
        /// </summary>
        private void OnContactlessAuthorizationConfirmation(UppTransactionContext transactionContext, EmvAuthorizationConfirmationResponse authConfMessage, bool receivedEarly)
        {
            if (authConfMessage.Status != EmvHeader.EmvStatus.Success)
            {
                LogMessage(MsrLogLevel.Error, "Error received in EMV Authorization Confirmation message: {0}", authConfMessage.Status);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error in EMV Authorization Confirmation message: {0}", authConfMessage.Status));
                return;
            }

            //
            // Merge 33.05 tags with the chip data we received from the 32.11
            //
            transactionContext.CardData.EmvTags.Merge(authConfMessage.EmvTags);

            // Encryption data is requested only when none exists yet; an existing value is kept.
            // If the update fails, the method returns without setting a new state.
            if (ConfigurationManager.IsEncryptionEnabled && transactionContext.CardData.OnGuardEncryptionData == null)
            {
                if (!UpdateEmvEncryptionData(transactionContext))
                {
                    return;
                }
            }

            MsrLib.ChipDataElement confirmationCode;
            // The code is read from this message's own tags, not from the merged set, so a value
            // left over from earlier card data cannot stand in for a missing one.
            if (!authConfMessage.EmvTags.TryGetElement(UppNonEmvTag.ConfirmationResponseCode, out confirmationCode))
            {
                LogMessage(MsrLogLevel.Critical, "FATAL: 1003 tag missing from 33.05 - probable firmware error. Aborting operation.");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, transactionContext.CardData, "Firmware error - required tag missing"));
                return;
            }

            // Only "A" lets the flow go on. "D" and "E" hand off to the chip decline and error
            // handlers, and any other value aborts as a driver error.
            switch (confirmationCode.StringValue)
            {
                case "A": // "yes" response
                    break;
                case "D": // "no" response
                    OnEmvChipDeclined(transactionContext);
                    return;
                case "E": // error
                    OnEmvChipError(transactionContext);
                    return;
                default:
                    LogMessage(MsrLogLevel.Error, "ERROR: Unexpected confirmation response code: {0}", confirmationCode.StringValue);
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Unknown response from device"));
                    return;
            }

            // With receivedEarly set, this method also shows the authorizing prompt and derives
            // the card brand from the AID tag and the form factor from the merged tags. Otherwise
            // those values are left unchanged.
            if (receivedEarly)
            {
                DisplayMessage(UppFormPrompts.AUTHORIZING, Array.Empty<FormParameter>());

                MsrLib.ChipDataElement aidTag;
                if (transactionContext.CardData.EmvTags.TryGetElement(ChipTags.DedicatedFileDFName, out aidTag))
                {
                    // If the AID tag is absent, CardBrand keeps its previous value and that value
                    // is still passed to the form factor lookup.
                    transactionContext.CardBrand = _emvAidBrandMap.GetBrandForAid(aidTag.StringValue);
                }

                // Passes false as the last GetFormFactor argument; the Quick Chip handler passes
                // true.
                transactionContext.FormFactor = ChipDataHelper.GetFormFactor(new MsrLib.ChipData(transactionContext.CardData.EmvTags), transactionContext.CardBrand, false).FormFactor;
            }

            StateMachine.SetStateInDispatch(UppStateId.WaitForEmvContactlessCompletionStep);
        }

        /// <summary>
        /// Copies the device's EMV status into the context and reports at most one prompt step. The
        /// suspend flag and step are refreshed on every call, and the step is reset to Unknown when
        /// not suspended, so SuspendedStep is meaningful only while IsSuspended is true. The prompt
        /// checks form an else-if chain. For example, a language selection step with no language
        /// chosen reports LanguagePrompt and nothing else.
        /// </summary>
        private void HandleEmvStatusMessage(UppTransactionContext transactionContext, EmvStatusResponse statusMessage)
        {
            transactionContext.IsSuspended = statusMessage.FlowSuspended == EmvStatusResponse.EmvFlowSuspended.Suspended;
            if (transactionContext.IsSuspended)
            {
                transactionContext.SuspendedStep = statusMessage.CurrentEmvStep;
            }
            else
            {
                transactionContext.SuspendedStep = UppEmvTransactionStep.Unknown;
            }

            if (statusMessage.CurrentEmvStep == UppEmvTransactionStep.LanguageSelection && statusMessage.LanguageSelected == EmvStatusResponse.EmvLanguageSelected.NotSelected)
            {
                OnProgressReport(MsrProgressReportStep.LanguagePrompt);
            }
            else if (statusMessage.CurrentEmvStep == UppEmvTransactionStep.ApplicationSelection && statusMessage.ApplicationSelected == EmvStatusResponse.EmvApplicationSelected.NotSelected)
            {
                OnProgressReport(MsrProgressReportStep.SelectCardTypePrompt);
            }
            else if (statusMessage.CurrentEmvStep == UppEmvTransactionStep.OnlinePinEntry && statusMessage.OnlinePinRequested == EmvStatusResponse.EmvOnlinePinRequested.Request)
            {
                // Online and offline PIN entry share the same audio cue and progress step. The
                // online case fires when a PIN is requested, the offline case while none has been
                // entered yet.
                PlayAudioCue("PinNumber.Enter", "ENS021.OGG");
                OnProgressReport(MsrProgressReportStep.PinEntryPrompt);
            }
            else if (statusMessage.CurrentEmvStep == UppEmvTransactionStep.OfflinePinEntry && statusMessage.OfflinePinEntered == EmvStatusResponse.EmvOfflinePinEntered.NotEntered)
            {
                PlayAudioCue("PinNumber.Enter", "ENS021.OGG");
                OnProgressReport(MsrProgressReportStep.PinEntryPrompt);
            }
        }

        /// <summary>
        /// See if cashback is allowed with this transaction including cashback AID
        /// restrictions.
        /// </summary>
        private bool IsEligibleForEmvCashback(UppTransactionContext transactionContext)
        {
            // Contactless cards are ruled out first when contactless cashback is disabled, before
            // any other check runs.
            if (transactionContext.CardData.CardSource == UppCardSource.EmvContactless &&
                ConfigurationManager.EnableContactlessCashback == false)
            {
                return false;
            }

            // The global switch, a non-purchase mode, a per-payment disable and DCC payments each
            // rule cashback out. A null PaymentOptions also returns false here, before it is
            // dereferenced further down.
            if (!ConfigurationManager.CashBackOptions.Enabled ||
                transactionContext.PaymentOptions == null ||
                transactionContext.PaymentOptions.PaymentMode != PaymentMode.Purchase ||
                transactionContext.PaymentOptions.DisableCashback ||
                DccTools.IsDccPayment(transactionContext.PaymentOptions))
            {
                return false;
            }

            var emvTags = transactionContext.CardData.EmvTags;
            MsrLib.ChipDataElement aidTag;
            // Without the AID tag there is nothing to match against the AID lists, so cashback is
            // refused without a warning.
            if (!emvTags.TryGetElement(ChipTags.DedicatedFileDFName, out aidTag))
            {
                return false;
            }

            MsrLib.ChipDataElement issuerCountryCodeTag, terminalCountryCodeTag;
            // The two country codes decide domestic versus international, both for the configured
            // lists and for the card's usage control.
            if (!emvTags.TryGetElement(ChipTags.IssuerCountryCode, out issuerCountryCodeTag) ||
                !emvTags.TryGetElement(ChipTags.TerminalCountryCode, out terminalCountryCodeTag))
            {
                LogMessage(MsrLogLevel.Warning, "Necessary cashback tags were not found");
                return false;
            }

            // The configured AID lists are checked before ForceCashback, so a forced AID must
            // still appear in the matching allow list.
            if (!IsCashbackAllowedByConfiguration(transactionContext, aidTag, issuerCountryCodeTag, terminalCountryCodeTag))
            {
                return false;
            }

            EmvAidConfiguration aidConfiguration;
            // ForceCashback skips only the Application Usage Control check below. It cannot
            // override any of the earlier refusals.
            if (EmvAidConfigurationUtilities.MatchFullOrPartialAid(ConfigurationManager, aidTag, out aidConfiguration) &&
                aidConfiguration.ForceCashback)
            {
                LogMessage(MsrLogLevel.Debug4, "Force cashback is enabled for AID {0}", aidTag.StringValue);
                return true;
            }

            MsrLib.ChipDataElement applicationUsageControlTag;
            if (!emvTags.TryGetElement(ChipTags.ApplicationUsageControl, out applicationUsageControlTag))
            {
                LogMessage(MsrLogLevel.Warning, "Necessary cashback tags were not found");
                return false;
            }

            //
            // Check the Application Usage Control tag here to make sure that cashback is allowed by the card
            //
            var auc = ApplicationUsageControl.Parse(applicationUsageControlTag);

            // Example: equal issuer and terminal codes make the payment domestic, so only the
            // usage control's domestic cashback flag matters. Differing codes check only the
            // international flag.
            if (issuerCountryCodeTag.GetBinValue() == terminalCountryCodeTag.GetBinValue() && !auc.DomesticCashbackAllowed)
            {
                LogMessage(MsrLogLevel.Debug4, "Domestic cashback is not allowed by the chip");
                return false;
            }

            if (issuerCountryCodeTag.GetBinValue() != terminalCountryCodeTag.GetBinValue() && !auc.InternationalCashbackAllowed)
            {
                LogMessage(MsrLogLevel.Debug4, "International cashback is not allowed by the chip");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the AID against one of four configured regex lists. The list is chosen by two
        /// questions: do the issuer and terminal country codes compare equal, and does the payment
        /// include a purchase part. Any mode other than Purchase returns false.
        /// </summary>
        private bool IsCashbackAllowedByConfiguration(UppTransactionContext transactionContext, MsrLib.ChipDataElement aidTag, MsrLib.ChipDataElement issuerCountryCode, MsrLib.ChipDataElement terminalCountryCode)
        {
            if (transactionContext.PaymentOptions.PaymentMode != PaymentMode.Purchase)
            {
                return false;
            }

            // The purchase part is Amount minus CashbackAmount, with null counted as 0. Example:
            // Amount 25 and CashbackAmount 5 give 20, so the with-purchase lists are used. Amount
            // 20 and CashbackAmount 20 give 0, so the without-purchase lists are used. Both null
            // also give 0.
            var isCashbackWithPurchase = (transactionContext.PaymentOptions.Amount ?? 0) - (transactionContext.PaymentOptions.CashbackAmount ?? 0) != 0;

            if (issuerCountryCode.GetBinValue() == terminalCountryCode.GetBinValue())
            {
                if (!EmvAidConfigurationUtilities.MatchAidWithRegexes(aidTag.StringValue, isCashbackWithPurchase ? ConfigurationManager.CashbackWithPurchaseDomesticAids : ConfigurationManager.CashbackWithoutPurchaseDomesticAids))
                {
                    return false;
                }
            }
            else
            {
                if (!EmvAidConfigurationUtilities.MatchAidWithRegexes(aidTag.StringValue, isCashbackWithPurchase ? ConfigurationManager.CashbackWithPurchaseInternationalAids : ConfigurationManager.CashbackWithoutPurchaseInternationalAids))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gate for a caller-supplied cashback amount. It returns true when there is nothing to
        /// check. When it returns false, the operation has already been aborted.
        /// </summary>
        private bool CheckIfCashbackAllowedByConfigurationAndAbortIfNot(UppTransactionContext transactionContext)
        {
            // A null, zero or negative cashback amount needs no check.
            if ((transactionContext.PaymentOptions.CashbackAmount ?? 0) <= 0)
            {
                return true;
            }

            // Keyed and MSD swiped card sources pass without any AID or country check.
            if (transactionContext.CardData.CardSource == UppCardSource.Keyed ||
                transactionContext.CardData.CardSource == UppCardSource.MsdSwiped)
            {
                return true;
            }

            var emvTags = transactionContext.CardData.EmvTags;
            MsrLib.ChipDataElement aidTag;
            MsrLib.ChipDataElement issuerCountryCodeTag;
            MsrLib.ChipDataElement terminalCountryCodeTag;

            // Unlike IsEligibleForEmvCashback, missing tags here abort the operation with
            // BadRequest instead of just returning false, and the usage control tag is never
            // consulted.
            if (!emvTags.TryGetElement(ChipTags.DedicatedFileDFName, out aidTag) ||
                !emvTags.TryGetElement(ChipTags.IssuerCountryCode, out issuerCountryCodeTag) ||
                !emvTags.TryGetElement(ChipTags.TerminalCountryCode, out terminalCountryCodeTag))
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, "Necessary cashback tags were not found"));
                return false;
            }

            if (!IsCashbackAllowedByConfiguration(transactionContext, aidTag, issuerCountryCodeTag, terminalCountryCodeTag))
            {
                // The failure text lists the AID, both country code elements and the payment
                // amount.
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(
                    MsrOperationResult.BadRequest,
                    "AID {0} does not map to cashback allow list (issuer: {1}, terminal:{2}, payment:{3})",
                    aidTag,
                    issuerCountryCodeTag,
                    terminalCountryCodeTag,
                    transactionContext.PaymentOptions.Amount));

                return false;
            }

            return true;
        }

        // Grab the tags the device has provided us.  This is normally done after we get an
        // authorization confirmation response from the device.  Cashback tags are needed sooner,
        // so we grab them here.
        private void GrabEmvCashbackTags(UppTransactionContext transactionContext)
        {
            int[] missingTags;
            // Tags requested from the device for a contact card. The list includes 0x5F36, which
            // is absent from the list below, so a missing 0x5F36 is never reported.
            var emvTagRequestList = new[]
            {
                ChipTags.DedicatedFileDFName,
                ChipTags.IssuerCountryCode,
                0x5F2A,
                0x5F36,
                ChipTags.ApplicationUsageControl,
                ChipTags.TerminalCountryCode,
            };

            // Only these tags are checked for absence and logged if missing.
            var cashbackTags = new[]
            {
                ChipTags.DedicatedFileDFName,
                ChipTags.IssuerCountryCode,
                0x5F2A,
                ChipTags.ApplicationUsageControl,
                ChipTags.TerminalCountryCode,
            };

            // A contactless read already holds its tags in the card data, so nothing is requested.
            // A contact card is asked for the tags through RequestEmvTags, and the reply is merged
            // in after the missing ones are found.
            if (transactionContext.CardData.CardSource == UppCardSource.EmvContactless)
            {
                missingTags = transactionContext.CardData.EmvTags.GetMissingTags(cashbackTags);
            }
            else
            {
                var emvData = RequestEmvTags(emvTagRequestList);
                missingTags = emvData.GetMissingTags(cashbackTags);
                transactionContext.CardData.EmvTags.Merge(emvData);
            }

            // Missing tags are only logged. IsEligibleForEmvCashback later returns false if the
            // AID, a country code or the usage control tag is among them. Each tag is written in
            // hex, so 0x5F2A appears as "5F2A ".
            if (missingTags.Any())
            {
                var sb = new StringBuilder("Could not retrieve all cashback tag data: ");
                foreach (var tag in missingTags)
                {
                    sb.Append($"{tag:X} ");
                }
                LogMessage(MsrLogLevel.Warning, sb.ToString());
            }
        }

        // Start processing EMV cashback.  This includes device prompts, etc.
        private void DoEmvCashbackState(
            UppTransactionContext transactionContext,
            UppStateId waitForResponseState,
            UppStateId nextStepState)
        {
            // Grab cashback tags so we can use them to determine if the current card is in our
            // standard cashback allow list, which is necessary for cashback during purchase payment
            // mode.
            GrabEmvCashbackTags(transactionContext);

            // Eligible cards either skip the prompt or show it. A preset CashbackAmount of 0
            // counts as known and goes straight to nextStepState without prompting. A null or
            // negative value prompts for an amount and waits in waitForResponseState.
            if (IsEligibleForEmvCashback(transactionContext))
            {
                // If originating transaction had a cashback amount, the amount is known, go straight
                // to payment state. If it was negative, it's an error; ignore it.
                if (transactionContext.PaymentOptions.CashbackAmount.HasValue)
                {
                    if (transactionContext.PaymentOptions.CashbackAmount.Value >= 0)
                    {
                        StateMachine.SetStateInDispatch(nextStepState);
                        return;
                    }
                }

                OnProgressReport(MsrProgressReportStep.CashbackPrompt);
                DisplayCashbackForm(transactionContext);
                StateMachine.SetStateInDispatch(waitForResponseState);
            }
            else
            {
                // An ineligible card with a positive preset cashback sends a cancel soft reset and
                // aborts as BadRequest. With zero, negative or no cashback, the payment continues
                // without cashback.
                if (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() > 0)
                {
                    CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, "Attempted cashback when card is not eligible."));
                }
                else
                {
                    StateMachine.SetStateInDispatch(nextStepState);
                }
            }
        }

        /// <summary>
        /// Handles a track 2 equivalent message arriving during a Quick Chip read by switching the
        /// context to a standard contact transaction. The source becomes EmvContact, the
        /// transaction is marked abbreviated and SendTransactionCancelOnAbort is set. The message
        /// is then processed as on the normal contact path.
        /// </summary>
        private void QuickChipOnTrack2Equivalent(UppTransactionContext transactionContext, EmvTrack2Equivalent message)
        {
            LogMessage(MsrLogLevel.Debug1, "EMV Track 2 Equivalent message received following Quick Chip read; AID does not support Quick Chip. Transitioning to standard EMV contact flow.");

            transactionContext.IsAbbreviatedEmvTransaction = true;
            transactionContext.CardData.CardSource = UppCardSource.EmvContact;
            transactionContext.SendTransactionCancelOnAbort = true;

            ProcessEmvTrack2Equivalent(transactionContext, message);
        }

        /// <summary>
        /// Handles the authorization confirmation for a Quick Chip read. Unlike the contactless
        /// handler, it updates the language from the merged tags, continues on both "A" and "D",
        /// refreshes encryption data on every call when encryption is enabled, and requires the
        /// response code tag to read "Z3". Past those checks it fixes the payment type, PIN block,
        /// brand and form factor, then moves to EmvSendCardReadEvent unless a preset cashback is
        /// not allowed.
        /// </summary>
        private void QuickChipOnAuthorizationConfirmation(UppTransactionContext transactionContext, EmvAuthorizationConfirmationResponse message)
        {
            if (message.Status != EmvHeader.EmvStatus.Success)
            {
                LogMessage(MsrLogLevel.Error, "Error received in EMV Authorization Confirmation message: {0}", message.Status);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error in EMV Authorization Confirmation message: {0}", message.Status));
                return;
            }

            //
            // Merge 33.05 tags with the chip data we received from the 32.11
            //
            transactionContext.CardData.EmvTags.Merge(message.EmvTags);

            // Called after the merge, so any tags from this message are already in the card's tag
            // set.
            UpdatePaymentLanguageFromTagData(transactionContext);

            MsrLib.ChipDataElement confirmationCode;
            if (!message.EmvTags.TryGetElement(UppNonEmvTag.ConfirmationResponseCode, out confirmationCode))
            {
                LogMessage(MsrLogLevel.Critical, "FATAL: 1003 tag missing from 33.05 - probable firmware error. Aborting operation.");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, transactionContext.CardData, "Firmware error - required tag missing"));
                return;
            }

            switch (confirmationCode.StringValue)
            {
                // A device decline still goes on to the response code check instead of straight to
                // the decline handler; that check decides the outcome.
                case "A": // Authorized
                case "D": // Declined
                    if (ConfigurationManager.IsEncryptionEnabled)
                    {
                        if (!UpdateEmvEncryptionData(transactionContext))
                        {
                            return;
                        }
                    }
                    break;
                case "E": // error
                    OnEmvChipError(transactionContext);
                    return;
                default:
                    LogMessage(MsrLogLevel.Error, "ERROR: Unexpected confirmation response code: {0}", confirmationCode.StringValue);
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Unknown response from device"));
                    return;
            }

            MsrLib.ChipDataElement element;
            // The response code is read from the confirmation message itself. A missing code is
            // treated as a chip decline, not as an abort.
            if (!message.EmvTags.TryGetElement(ChipTags.AuthorisationResponseCode, out element))
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Quick Chip: Authorization Response Code [{0:X2}] is missing, the chip declined the payment.", ChipTags.AuthorisationResponseCode);
                OnEmvChipDeclined(transactionContext);
                return;
            }

            // Only "Z3" lets a Quick Chip payment continue. For example, "00" or "05" here both go
            // to OnEmvChipDeclined.
            if (element.StringValue != "Z3")
            {
                // Unexpected response code found.
                LogMessage(MsrLogLevel.Error, "ERROR: Quick Chip: Authorization Response Code [{0:X2}] is {1}, not Z3. Treating as chip decline.", ChipTags.AuthorisationResponseCode, element.StringValue);
                OnEmvChipDeclined(transactionContext);
                return;
            }

            // A forced card type from PaymentOptions wins. Only when it maps to UNKNOWN does the
            // AID decide, and any AID not recognized as debit is treated as credit.
            transactionContext.PaymentType = Utils.GetForcedUppPaymentType(transactionContext.PaymentOptions.ForceCardType);
            if (transactionContext.PaymentType == UppPaymentType.UNKNOWN)
            {
                if (IsDebitAid(transactionContext.CardData.EmvTags))
                {
                    transactionContext.PaymentType = UppPaymentType.DEBIT;
                }
                else
                {
                    transactionContext.PaymentType = UppPaymentType.CREDIT;
                }
            }

            //
            // Quick Chip scenario PIN handling differs from standard EMV contact and contactless:
            // take the encrypted PIN block from the tag data when no valid PIN data is present.
            //
            MsrLib.ChipDataElement encryptedPinBlock;
            // An existing valid PIN block is kept. The tag value is used only when PinData is not
            // valid and the tag is present.
            if (!Utils.IsValidPinData(transactionContext.CardData.PinData) && transactionContext.CardData.EmvTags.TryGetElement(ChipTags.TransactionPersonalIdentificationNumberPINData, out encryptedPinBlock))
            {
                transactionContext.CardData.PinData = encryptedPinBlock.StringValue;
            }

            MsrLib.ChipDataElement aidTag;
            if (transactionContext.CardData.EmvTags.TryGetElement(ChipTags.DedicatedFileDFName, out aidTag))
            {
                transactionContext.CardBrand = _emvAidBrandMap.GetBrandForAid(aidTag.StringValue);
            }

            // Passes true as the last GetFormFactor argument, unlike the contactless handler.
            transactionContext.FormFactor = ChipDataHelper.GetFormFactor(new MsrLib.ChipData(transactionContext.CardData.EmvTags), transactionContext.CardBrand, true).FormFactor;

            // Only a purchase with a positive preset cashback is checked. An ineligible card
            // aborts as BadRequest without the soft reset that DoEmvCashbackState sends.
            if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase &&
                transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() > 0 &&
                !IsEligibleForEmvCashback(transactionContext))
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, "Attempted cashback when card is not eligible."));
            }
            else
            {
                StateMachine.SetStateInDispatch(UppStateId.EmvSendCardReadEvent);
            }
        }

        /// <summary>
        /// Handles EMV status messages that arrive before the track 2 or authorization message in a
        /// Quick Chip read. After the shared status handling, only suspended messages trigger
        /// further action. The cashback step moves to amount selection. The application selection
        /// tag step is left suspended with nothing done. The read application data step is resumed
        /// at once. Any other step aborts.
        /// </summary>
        private void QuickChipOnEmvStatusPreTrack2OrAuthMessages(UppTransactionContext transactionContext, EmvStatusResponse message)
        {
            // Check to see if this message indicates that we hit a suspend step or needs the prompt displayed and update our data accordingly
            HandleEmvStatusMessage(transactionContext, message);

            if (message.FlowSuspended == EmvStatusResponse.EmvFlowSuspended.Suspended)
            {
                if (message.CurrentEmvStep == UppEmvTransactionStep.GetCashbackAmount)
                {
                    QuickChipOnCashbackSuspend(transactionContext);
                }
                else if (message.CurrentEmvStep == UppEmvTransactionStep.SetTagsApplicationSelection)
                {
                    LogMessage(MsrLogLevel.Debug4, "Entered suspend step G");
                    return;
                }
                else if (message.CurrentEmvStep == UppEmvTransactionStep.ReadApplicationData)
                {
                    // Resumes synchronously with SendAndReceive and waits for the matching
                    // set-tag-data reply before going on. IsSuspended is cleared only when that
                    // reply reports success.
                    var response = CommManager.SendAndReceive<EmvSetTagDataResponse>(
                        EmvSetTagDataRequest.Serialize(ConfigurationManager.DeviceEncoding, EmvSetTagDataRequest.CommandType.ResumeAndRunBuiltInScreen),
                        EmvSetTagDataResponse.Filter,
                        EmvSetTagDataResponse.Parse);

                    if (response.Status == EmvHeader.EmvStatus.Success)
                    {
                        transactionContext.IsSuspended = false;
                    }
                    else
                    {
                        LogMessage(MsrLogLevel.Error, "Error resuming EMV operation: {0}", response.Status);
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error resuming EMV operation: {0}", response.Status));
                    }
                }
                else
                {
                    // The step is cast to its character value for the message rather than shown as
                    // an enum name.
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected suspend step: {0}", (char)(int)message.CurrentEmvStep));
                }
            }
        }

        /// <summary>
        /// Only logs and moves the state machine to QuickChipSelectCashbackAmount. The context is
        /// not touched, so IsSuspended stays as HandleEmvStatusMessage set it.
        /// </summary>
        private void QuickChipOnCashbackSuspend(UppTransactionContext transactionContext)
        {
            LogMessage(MsrLogLevel.Debug4, "Device entered suspend step J");
            StateMachine.SetStateInDispatch(UppStateId.QuickChipSelectCashbackAmount);
        }
    }
}
