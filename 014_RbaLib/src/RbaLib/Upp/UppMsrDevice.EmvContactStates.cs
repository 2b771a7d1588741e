/*
 * These handlers drive the payment device driver's state machine through PIN entry and the EMV
 * steps of a payment or refund: EMV start, AID selection, cashback, resume, the card-read event,
 * the authorization request, the host authorization and referrals. OnEnterState methods run when a
 * state is entered. OnMessageReceived methods handle device messages while a state is current, and
 * OnHostResponse methods handle replies from the host. A handler usually ends in
 * StateMachine.SetStateInDispatch, in AbortOperationInDispatch, or in DefaultOnMessageReceived for
 * messages it does not handle. State flows between steps through the shared UppTransactionContext:
 * card data and EMV tags, payment options, the suspension flags, the cashback amount and the
 * referral responses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using LorroTra;
using Utils = RbaLib.Upp.Utilities.Utils;

namespace RbaLib.Upp
{
    using PaymentState = MsrLib.PaymentState;
    using ResponseData = MsrLib.MsrDeviceDriverBase.PaymentAuthorizeResponseData;

    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// Only a FormEntryRequest message id is handled here. The message is cast to
        /// FormEntryResponse and passed to ProcessNonEmvConfirmAmountResponse along with two
        /// candidate next states: AuthorizeNonEmvPayment to go straight to authorization, or
        /// RequestPin to collect a PIN first.
        /// </summary>
        private void OnMessageReceivedWaitingForAmountConfirmation(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.FormEntryRequest) {
                ProcessNonEmvConfirmAmountResponse(
                    transactionContext,
                    (FormEntryResponse)message,
                    UppStateId.AuthorizeNonEmvPayment,
                    UppStateId.RequestPin);
                // Returning here keeps a handled confirmation from also reaching the default
                // handler.
                return;
            }

            DefaultOnMessageReceived(transactionContext, message);
        }

        /// <summary>
        /// When no online PIN key exists for the index, the PIN step is skipped and authorization
        /// runs with no PinData set. Otherwise the customer is prompted and a PIN entry request is
        /// sent without waiting for its reply. The state then moves to WaitForPinEntryResponse, so
        /// the reply is handled by OnMessageReceivedWaitingForPinEntry.
        /// </summary>
        private void OnEnterStateRequestPin(UppTransactionContext transactionContext)
        {
            // The key index is looked up in ConfigurationManager.KeyTable. A missing entry is the
            // only condition that skips PIN entry.
            var pinKeyIndex = GetPinEncryptionKeyIndex(transactionContext);
            if (!ConfigurationManager.KeyTable.ContainsKey(pinKeyIndex)) {
                LogMessage(MsrLogLevel.Debug4, "No online PIN key configured on device, skipping PIN entry");
                StateMachine.SetStateInDispatch(UppStateId.AuthorizeNonEmvPayment);
                return;
            }

            PlayAudioCue("PinNumber.Enter", "ENS021.OGG");
            OnProgressReport(MsrProgressReportStep.PinEntryPrompt);
            var pinRequest = PinEntryRequest.Serialize(
                ConfigurationManager.DeviceEncoding,
                PinEntryRequest.KeyType.Default,
                pinKeyIndex,
                "31",
                string.Empty,
                "PIN.K3Z");
            // SendMessage does not return the device's reply. The state change that follows is
            // what routes that reply to the PIN entry handler.
            CommManager.SendMessage(pinRequest);
            StateMachine.SetStateInDispatch(UppStateId.WaitForPinEntryResponse);
        }

        /// <summary>
        /// Each PIN entry status maps to one outcome. PinEntered and PinKeyPressed store the PIN
        /// data and authorize. RequestDeclined switches the payment type to credit and authorizes
        /// without a PIN. CanceledOrInvalid aborts with UserCancel. Any other status aborts with
        /// DeviceError.
        /// </summary>
        private void OnMessageReceivedWaitingForPinEntry(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.PinEntry) {
                var response = (PinEntryResponse) message;

                switch (response.Status) {
                    case PinEntryResponse.PinStatus.PinEntered:
                    case PinEntryResponse.PinStatus.PinKeyPressed:
                        LogMessage(MsrLogLevel.Debug4, "PIN data received from device");
                        // PinData is kept on CardData, so the authorization step that follows can
                        // read it from the same context.
                        transactionContext.CardData.PinData = response.PinData;
                        StateMachine.SetStateInDispatch(UppStateId.AuthorizeNonEmvPayment);
                        break;
                    case PinEntryResponse.PinStatus.RequestDeclined:
                        LogMessage(MsrLogLevel.Debug4, "PIN entry request declined, rolling back to credit");
                        // PaymentType is overwritten, so the authorization that follows runs as
                        // CREDIT even though a debit PIN step was reached.
                        transactionContext.PaymentType = UppPaymentType.CREDIT;
                        StateMachine.SetStateInDispatch(UppStateId.AuthorizeNonEmvPayment);
                        break;
                    case PinEntryResponse.PinStatus.CanceledOrInvalid:
                        LogMessage(MsrLogLevel.Debug4, "PIN entry canceled by customer");
                        AbortOperationInDispatch(
                            Utilities.OperationEventUtils.CreateFailureResult(
                                MsrOperationResult.UserCancel,
                                transactionContext.CardData));
                        break;
                    default:
                        LogMessage(MsrLogLevel.Warning, "PIN entry request failed: {0}", response.Status);
                        AbortOperationInDispatch(
                            Utilities.OperationEventUtils.CreateFailureResult(
                                MsrOperationResult.DeviceError,
                                transactionContext.CardData,
                                "Failed to display PIN entry form"));
                        break;
                }

                // Returning stops a PIN entry message from also going through
                // DefaultOnMessageReceived, whatever its status.
                return;
            }

            DefaultOnMessageReceived(transactionContext, message);
        }

        /// <summary>
        /// Any status other than Success aborts with DeviceError. For a Return, the transaction
        /// type and the full amount are sent to the device before processing continues, with both
        /// extra amounts set to zero. The next state depends on the configuration: when external
        /// AID selection is supported, the flow waits for the AID selection notification; otherwise
        /// it waits for suspend step G.
        /// </summary>
        private void OnMessageReceivedWaitForEmvContactStartTransactionResponse(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvStartTransaction) {
                var response = (EmvStartTransactionResponse) message;
                if (response.Status != EmvHeader.EmvStatus.Success) {
                    LogMessage(MsrLogLevel.Error, "Error received in response to EMV start transaction request: {0}", response.Status);
                    AbortOperationInDispatch(
                        Utilities.OperationEventUtils.CreateFailureResult(
                            MsrOperationResult.DeviceError,
                            transactionContext.CardData,
                            "Error starting EMV transaction: {0}", response.Status));
                    return;
                }

                if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Return) {
                    SendTransactionType(PaymentMode.Return);
                    // GetValueOrDefault sends an amount of 0 when the payment options carry no
                    // amount.
                    SendTransactionAmount(
                        transactionContext.PaymentOptions.Amount.GetValueOrDefault(),
                        decimal.Zero,
                        decimal.Zero,
                        ConfigurationManager.DefaultCurrencyExponent);
                }

                if (ConfigurationManager.IsEmvAidSelectionSupported) {
                    StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionNotification);
                }
                else {
                    StateMachine.SetStateInDispatch(UppStateId.WaitForEmvContactSuspendStepG);
                }
            }
            else {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// An AID selection notification is handed to ProcessEmvAidSelectionNotification. An
        /// authorization confirmation can also arrive in this state and goes to the same
        /// confirmation handler used by the other EMV wait states.
        /// </summary>
        private void OnMessageReceivedWaitForEmvAidSelectionNotification(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvExternalAidSelectionNotification) {
                ProcessEmvAidSelectionNotification(
                    transactionContext,
                    (EmvExternalAidSelectionNotification) message);
            }
            else if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation) {
                ProcessEmvAuthorizationConfirmationMessage(
                    transactionContext,
                    (EmvAuthorizationConfirmationResponse)message);
            }
            else {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Acts only when the EMV transaction is suspended at the SendOnDemandForms step. In that
        /// case it resumes the transaction with the command that skips the built-in screen. On
        /// success only IsSuspended is cleared and the state stays the same, so the
        /// EmvExternalAidSelection reply is then received by
        /// OnMessageReceivedWaitForEmvAidSelectionResponse. When the transaction is not suspended,
        /// nothing is sent and the state simply waits.
        /// </summary>
        private void OnEnterStateWaitForEmvAidSelectionResponse(UppTransactionContext transactionContext)
        {
            if (transactionContext.IsSuspended &&
                transactionContext.SuspendedStep == UppEmvTransactionStep.SendOnDemandForms)
            {
                // SendAndReceive sends the resume command and takes its reply as an
                // EmvSetTagDataResponse, picked out with the response type's Filter and read with
                // its Parse.
                var response = CommManager.SendAndReceive<EmvSetTagDataResponse>(
                    EmvSetTagDataRequest.Serialize(ConfigurationManager.DeviceEncoding,
                        EmvSetTagDataRequest.CommandType.ResumeAndSkipBuiltInScreen),
                    EmvSetTagDataResponse.Filter,
                    EmvSetTagDataResponse.Parse);

                if (response.Status == EmvHeader.EmvStatus.Success) {
                    transactionContext.IsSuspended = false;
                }
                else {
                    // A failed resume aborts the operation with DeviceError. IsSuspended stays
                    // true in that case.
                    LogMessage(MsrLogLevel.Error, "Error resuming EMV operation: {0}", response.Status);
                    AbortOperationInDispatch(
                        Utilities.OperationEventUtils.CreateFailureResult(
                            MsrOperationResult.DeviceError,
                            "Error resuming EMV operation: {0}",
                            response.Status));
                }
            }
        }

        /// <summary>
        /// On a successful AID selection, the next state is chosen by card source. EmvContact waits
        /// for suspend step G. Every other source, contactless included, waits for the quick chip
        /// authorization, the track 2 equivalent data or a status. A non-success status aborts with
        /// DeviceError.
        /// </summary>
        private void OnMessageReceivedWaitForEmvAidSelectionResponse(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvExternalAidSelection) {
                var response = (EmvExternalAidSelectionResponse) message;
                LogMessage(
                    MsrLogLevel.Debug1,
                    "External AID selection result: {0}",
                    response.Status);

                if (response.Status == EmvHeader.EmvStatus.Success) {
                    LogMessage(
                        MsrLogLevel.Debug1,
                        "External AID selection successful");

                    if (transactionContext.CardData.CardSource ==
                        UppCardSource.EmvContact) {
                        // In a contact transaction, wait to receive Suspend Step G
                        StateMachine.SetStateInDispatch(
                            UppStateId.WaitForEmvContactSuspendStepG);
                    }
                    else {
                        // In a contactless transaction, wait to receive the track equivalent
                        // data
                        StateMachine.SetStateInDispatch(
                            UppStateId.WaitForQuickChipAuthOrTrack2EquivalentOrStatus);
                    }
                }
                else {
                    LogMessage(
                        MsrLogLevel.Error,
                        "Error in EMV AID selection notification: {0}",
                        response.Status);
                    AbortOperationInDispatch(
                        Utilities.OperationEventUtils.CreateFailureResult(
                            MsrOperationResult.DeviceError,
                            "Error in EMV AID selection notification: {0}",
                            response.Status));
                }
            }
            else {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// The track 2 equivalent data goes to ProcessEmvTrack2Equivalent. An authorization
        /// confirmation is split by card source: contactless cards go to
        /// OnContactlessAuthorizationConfirmation with its flag set to true, and all other sources
        /// go to the common confirmation handler.
        /// </summary>
        private void OnMessageReceivedWaitForEmvTrack2Equivalent(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvTrack2Equivalent) {
                ProcessEmvTrack2Equivalent(transactionContext, (EmvTrack2Equivalent)message);
            }
            else if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation) {
                if (transactionContext.CardData.CardSource == UppCardSource.EmvContactless) {
                    // For a Contactless Transaction, if Step G Component 2 was not Track2 or Step G
                    // Component 1 was not 0xFFFF we check if that processing reqiured a confirm
                    // amount before continuing with the transaction
                    OnContactlessAuthorizationConfirmation(
                        transactionContext,
                        (EmvAuthorizationConfirmationResponse)message,
                        true);
                }
                else {
                    ProcessEmvAuthorizationConfirmationMessage(transactionContext,
                        (EmvAuthorizationConfirmationResponse) message);
                }
            }
            else {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Eligible cards enter the cashback prompts through DoEmvCashbackState, which is given the
        /// contact selection wait state and EmvResumeAfterCashback. For an ineligible card, a
        /// requested cashback above zero cancels the transaction on the device and aborts with
        /// BadRequest. A null or zero cashback skips straight to the resume. Example: an ineligible
        /// card with a CashbackAmount of 5.00 aborts, while the same card with a null
        /// CashbackAmount reaches EmvResumeAfterCashback.
        /// </summary>
        private void OnEnterStateEmvSelectCashbackAmount(UppTransactionContext transactionContext)
        {
            if (IsEligibleForEmvCashback(transactionContext)) {
                DoEmvCashbackState(
                    transactionContext,
                    UppStateId.WaitForEmvContactSelectCashbackAmountResponse,
                    UppStateId.EmvResumeAfterCashback);
            }
            else {
                // Not eligible for cashback
                if (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault(0.0M) > 0.0M) {
                    // Customer should not have been prompted to enter a cashback amount, abort!
                    CommManager.SendMessage(SoftResetRequest.Serialize(
                        ConfigurationManager.DeviceEncoding,
                        SoftResetRequest.SoftResetType.CancelTransaction));
                    // The soft reset is sent before the abort, so the transaction on the device is
                    // cancelled as well as the driver operation.
                    AbortOperationInDispatch(
                        Utilities.OperationEventUtils.CreateFailureResult(
                            MsrOperationResult.BadRequest,
                            "Attempted cashback when card is not eligible."));
                }
                else {
                    StateMachine.SetStateInDispatch(UppStateId.EmvResumeAfterCashback);
                }
            }
        }

        /// <summary>
        /// Wraps the shared DoCashbackSelection helper and supplies the contact-specific next
        /// states: the enter-amount wait state and the resume state.
        /// </summary>
        private void OnMessageReceivedWaitForEmvContactSelectCashbackAmountResponse(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            DoCashbackSelection(
                transactionContext,
                message,
                UppStateId.WaitForEmvContactEnterCashBackAmountResponse,
                UppStateId.EmvResumeAfterCashback);
        }

        /// <summary>
        /// Wraps the shared DoEnterCashbackAmountResponse helper, with EmvResumeAfterCashback as
        /// the state that follows.
        /// </summary>
        private void OnMessageReceivedWaitForEmvContactEnterCashBackAmountResponse(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            DoEnterCashbackAmountResponse(
                transactionContext,
                message,
                UppStateId.EmvResumeAfterCashback);
        }

        /// <summary>
        /// A cashback amount above zero is first sent to the device as an adjusted transaction
        /// amount. The suspended EMV transaction is then resumed with the command that runs the
        /// built-in screen. On success the flow waits for the authorization request; on failure it
        /// aborts with DeviceError.
        /// </summary>
        private void OnEnterStateEmvResumeAfterCashback(UppTransactionContext transactionContext)
        {
            // This checks the cashback held on the context, not PaymentOptions.CashbackAmount, so
            // the adjusted amount is sent only when the context carries a cashback above zero.
            if (transactionContext.CashbackAmount > decimal.Zero) {
                SendCashbackAdjustedTransactionAmount(
                    transactionContext.PaymentOptions.Amount.GetValueOrDefault(),
                    transactionContext.CashbackAmount,
                    transactionContext.PaymentOptions.CashbackAmount,
                    EmvUtilities.CurrencyExponent.Get(transactionContext, ConfigurationManager));
            }

            // The adjusted amount is sent before this resume command, so it is already in place
            // when the device continues processing.
            var response = CommManager.SendAndReceive<EmvSetTagDataResponse>(
                EmvSetTagDataRequest.Serialize(ConfigurationManager.DeviceEncoding,
                    EmvSetTagDataRequest.CommandType.ResumeAndRunBuiltInScreen),
                EmvSetTagDataResponse.Filter,
                EmvSetTagDataResponse.Parse);

            if (response.Status == EmvHeader.EmvStatus.Success) {
                transactionContext.IsSuspended = false;
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAuthorizationRequest);
            }
            else {
                LogMessage(MsrLogLevel.Error, "Error resuming EMV operation: {0}", response.Status);
                AbortOperationInDispatch(
                    Utilities.OperationEventUtils.CreateFailureResult(
                        MsrOperationResult.DeviceError,
                        "Error resuming EMV operation: {0}",
                        response.Status));
            }
        }

        /// <summary>
        /// There are three outcomes. First, a credit-required transaction whose DF name tag holds a
        /// debit AID restarts as credit. Second, with card-read events enabled, a CardRead event is
        /// raised and this method sets no next state. Third, without events it moves straight to
        /// EmvCompleteCardReadEvent.
        /// </summary>
        private void OnEnterStateEmvSendCardReadEvent(UppTransactionContext transactionContext)
        {
            // The restart happens only when the AID tag is present and IsDebitAid accepts it. If
            // the tag is missing, the flow falls through to the later branches.
            if (IsCreditRequiredTransaction(transactionContext)
                && transactionContext.CardData.EmvTags.TryGetElement(ChipTags.DedicatedFileDFName, out var aid)
                && IsDebitAid(aid))
            {
                StateMachine.SetStateInDispatch(UppStateId.EmvRestartCreditRequired);
            }
            else if (transactionContext.PaymentOptions.EnableCardReadEvent) {
                // A null or empty ForceCardType is passed to the event as an empty string.
                string forceCardType = String.Empty;
                if (!String.IsNullOrEmpty(transactionContext.PaymentOptions.ForceCardType)) {
                    forceCardType = transactionContext.PaymentOptions.ForceCardType;
                }

                var eventFields = Utilities.OperationEventUtils.BuildEmvEventFields(
                    MsrOperationType.Payment,
                    MsrEventType.CardRead,
                    MsrEventNotificationType.Informational,
                    MsrOperationResult.Unspecified,
                    transactionContext.CardData.CardSource,
                    forceCardType,
                    transactionContext.PaymentOptions,
                    cashbackAmount: transactionContext.CashbackAmount,
                    fallbackMode: transactionContext.FallbackMode,
                    cardData: transactionContext.CardData,
                    formFactor: transactionContext.FormFactor,
                    config: ConfigurationManager);
                eventFields.FormFactor = transactionContext.FormFactor;
                // The transaction context travels as UserData on the callbacks, and
                // OnEmvCardReadEventComplete is subscribed to EventComplete before the event is
                // raised.
                var eventCallbacks = new CardReadEventCallbacks(CurrentOperation, logShim) {
                    UserData = transactionContext
                };
                eventCallbacks.EventComplete += OnEmvCardReadEventComplete;
                eventFields.EventCallbacks = eventCallbacks;
                // Nesting on the current operation is enabled before OnOperationEvent raises the
                // event, the same order used for the authorization event.
                CurrentOperation.SetNestingEnabled(true);
                OnOperationEvent(eventFields);

                // Only a partial refund on a contactless card gets the remove-card prompt here,
                // shown after a 250 ms pause.
                if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Return
                    && transactionContext.CardData.CardSource == UppCardSource.EmvContactless
                    && transactionContext.CardData.RefundMode == UppRefundMode.Partial)
                {
                    Thread.Sleep(250);
                    DisplayMessage(UppFormPrompts.REMOVE_CARD);
                }
            }
            else {
                StateMachine.SetStateInDispatch(UppStateId.EmvCompleteCardReadEvent);
            }
        }

        /// <summary>
        /// While the card-read event is pending, a card removal clears IsEmvCardInserted and
        /// reports progress. A quick chip card only gets the remove-card prompt and the transaction
        /// continues. For any other source, removal aborts with CardRemoved. Other card statuses
        /// are logged and ignored.
        /// </summary>
        private void OnMessageReceivedEmvSendCardReadEvent(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.CardStatus) {
                var response = (CardStatusResponse) message;
                if (response.Status == CardStatusResponse.CardStatus.Removed) {
                    transactionContext.IsEmvCardInserted = false;
                    OnProgressReport(MsrProgressReportStep.CardRemoved);
                    LogMessage(MsrLogLevel.Debug1, "EMV card removed");

                    if (transactionContext.CardData.CardSource == UppCardSource.EmvContactQuickChip) {
                        DisplayMessage(UppFormPrompts.REMOVE_CARD);
                    }
                    else {
                        AbortOperationInDispatch(
                            Utilities.OperationEventUtils.CreateFailureResult(
                                MsrOperationResult.CardRemoved,
                                transactionContext.CardData));
                    }
                }
                else {
                    LogMessage(MsrLogLevel.Debug1, "Unexpected card status: {0}", response.Status);
                }
            }
            else if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation) {
                ProcessEmvAuthorizationConfirmationMessage(transactionContext,
                    (EmvAuthorizationConfirmationResponse) message);
            }
            else {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Only EmvContact sends SetPaymentType and waits for its reply. It proceeds when the
        /// result is Successful or ChangedCustomerSelection and aborts otherwise. Every source then
        /// sends the cashback-adjusted amount. Purchase waits for the cashback suspend step, and
        /// every other payment mode takes the refund path.
        /// </summary>
        private void OnEnterStateEmvTriggerAuthorizationRequest(UppTransactionContext transactionContext)
        {
            if (transactionContext.CardData.CardSource == UppCardSource.EmvContact) {
                var response = CommManager.SendAndReceive<SetPaymentTypeResponse>(
                    SetPaymentTypeRequest.Serialize(ConfigurationManager.DeviceEncoding,
                        transactionContext.IsPaymentTypeForced,
                        transactionContext.PaymentType,
                        transactionContext.PaymentOptions.Amount.GetValueOrDefault()),
                    SetPaymentTypeResponse.Filter,
                    SetPaymentTypeResponse.Parse);

                if (response.ForcePaymentTypeResult != SetPaymentTypeResponse.ForcePaymentTypeStatus.Successful
                    && response.ForcePaymentTypeResult != SetPaymentTypeResponse.ForcePaymentTypeStatus.ChangedCustomerSelection)
                {
                    LogMessage(MsrLogLevel.Error, "Set payment type request failed");
                    AbortOperationInDispatch(
                        Utilities.OperationEventUtils.CreateFailureResult(
                            MsrOperationResult.DeviceError,
                            transactionContext.CardData));
                    return;
                }
            }

            // The amount is sent with the currency exponent from EmvUtilities for this context and
            // configuration.
            SendCashbackAdjustedTransactionAmount(
                transactionContext.PaymentOptions.Amount.GetValueOrDefault(),
                transactionContext.CashbackAmount,
                transactionContext.PaymentOptions.CashbackAmount,
                EmvUtilities.CurrencyExponent.Get(transactionContext, ConfigurationManager));

            if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase) {
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvContactCashbackSuspendStep);
            }
            else {
                // Refund
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvRefundAuthorizationMessage);
            }
        }

        /// <summary>
        /// An authorization request goes to ProcessEmvAuthorizationRequest. A HardReset message
        /// makes the driver send a soft reset that cancels the transaction, and the state is left
        /// as it is. Authorization confirmations are handled the same way as in the other EMV wait
        /// states.
        /// </summary>
        private void OnMessageReceiveWaitForEmvAuthorizationRequest(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvAuthorizationRequest) {
                ProcessEmvAuthorizationRequest(
                    transactionContext,
                    (EmvAuthorizationRequest) message);
            }
            else if (message.MessageId == UppMessageId.HardReset) {
                // Send Soft Reset
                CommManager.SendMessage(SoftResetRequest.Serialize(
                    ConfigurationManager.DeviceEncoding,
                    SoftResetRequest.SoftResetType.CancelTransaction));
                return;
            }
            else if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation) {
                ProcessEmvAuthorizationConfirmationMessage(transactionContext,
                    (EmvAuthorizationConfirmationResponse) message);
            }
            else {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Whether a refund is full or partial is decided by which message arrives first. An
        /// authorization request marks it Full and goes through the normal authorization. An
        /// authorization confirmation marks it Partial and is processed only for EmvContact or
        /// EmvContactless cards.
        /// </summary>
        private void OnMessageReceivedWaitForEmvRefundAuthorizationMessage(
            UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvAuthorizationRequest) {
                transactionContext.CardData.RefundMode = UppRefundMode.Full;
                ProcessEmvAuthorizationRequest(
                    transactionContext,
                    (EmvAuthorizationRequest) message);
            }
            else if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation) {
                var response = (EmvAuthorizationConfirmationResponse) message;
                // RefundMode is set before processing, and later card-removal handling reads it; a
                // contact card with a partial refund gets a prompt instead of an abort.
                transactionContext.CardData.RefundMode = UppRefundMode.Partial;

                if (transactionContext.CardData.CardSource == UppCardSource.EmvContact
                    || transactionContext.CardData.CardSource == UppCardSource.EmvContactless)
                {
                    ProcessEmvAuthorizationConfirmationMessage(transactionContext, response);
                }
                else {
                    // The confirmation's EMV tags are merged into CardData before the abort, so
                    // the failure result carries them.
                    transactionContext.CardData.EmvTags.Merge(response.EmvTags);
                    LogMessage(MsrLogLevel.Error, "ERROR: Unexpected card type: {0}", transactionContext.CardData.CardSource);
                    AbortOperationInDispatch(Utilities.OperationEventUtils.CreateFailureResult(
                        MsrOperationResult.DeviceError,
                        transactionContext.CardData,
                        "Unexpected card type"));
                }
            }
            else if (message.MessageId == UppMessageId.HardReset) {
                // Send Soft Reset
                CommManager.SendMessage(SoftResetRequest.Serialize(
                    ConfigurationManager.DeviceEncoding,
                    SoftResetRequest.SoftResetType.CancelTransaction));
            }
            else {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Builds an Authorize event that needs a response. The card type is derived from the
        /// payment type, whether the PIN data is valid, the card source and the EMV tags. Before
        /// the event is raised, the SCA upgrade flag is copied onto it, the fallback mode is
        /// recorded on PaymentState and QuickChipProcessing is cleared. The flow then waits for the
        /// host authorization response.
        /// </summary>
        private void OnEnterStateEmvSendHostAuthorizationRequest(UppTransactionContext transactionContext)
        {
            var eventFields = Utilities.OperationEventUtils.BuildEmvEventFields(
                MsrOperationType.Payment,
                MsrEventType.Authorize,
                MsrEventNotificationType.ResponseRequired,
                MsrOperationResult.Unspecified,
                transactionContext.CardData.CardSource,
                GetCardTypeValue(
                    transactionContext.PaymentType,
                    Utils.IsValidPinData(transactionContext.CardData.PinData),
                    transactionContext.CardData.CardSource,
                    transactionContext.CardData.EmvTags),
                transactionContext.PaymentOptions,
                transactionContext.CashbackAmount,
                transactionContext.FallbackMode,
                cardData: transactionContext.CardData,
                formFactor: transactionContext.FormFactor,
                config: ConfigurationManager);
            eventFields.IsScaUpgradeResponse = transactionContext.ScaUpgradeRequested;
            transactionContext.PaymentState.FallbackReason = transactionContext.FallbackMode;
            transactionContext.PaymentState.QuickChipProcessing = false;

            // Interac chip data gets an account type and a pre-authorization step. If
            // InteracProcessBeforeAuthorize returns false, the method returns without raising the
            // event or changing state.
            if (IsInteracEmvChipData(transactionContext.CardData.EmvTags))
            {
                eventFields.AccountType = GetInteracAccountType(transactionContext);

                if (!InteracProcessBeforeAuthorize(transactionContext, eventFields))
                {
                    return;
                }
            }

            CurrentOperation.SetNestingEnabled(true);
            OnOperationEvent(eventFields);
            StateMachine.SetStateInDispatch(UppStateId.WaitForEmvHostAuthorizationResponse);
        }

        /// <summary>
        /// In the host wait state, card removal is handled by card source. A quick chip card shows
        /// the referral message when a referral is running and the host response is already stored,
        /// and otherwise shows the remove-card prompt. A contact card with a partial refund shows
        /// the remove-card prompt. Any other case aborts with CardRemoved.
        /// </summary>
        private void OnMessageReceivedWaitForEmvHostAuthorizationResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.CardStatus) {
                var response = (CardStatusResponse) message;
                if (response.Status == CardStatusResponse.CardStatus.Removed) {
                    transactionContext.IsEmvCardInserted = false;
                    OnProgressReport(MsrProgressReportStep.CardRemoved);
                    LogMessage(MsrLogLevel.Debug1, "EMV card removed");

                    if (transactionContext.CardData.CardSource == UppCardSource.EmvContactQuickChip) {
                        if (transactionContext.IsProcessingReferral &&
                            transactionContext.HostResponseData != null) {
                            // Display normal referral message now that the card is removed
                            // (continue to wait for result of referral)
                            DisplayReferralMessage(transactionContext.HostResponseData);
                        }
                        else {
                            // Swiped card removed after response message got lost in driver
                            // Display "please remove card" message
                            DisplayMessage(UppFormPrompts.REMOVE_CARD);
                        }
                    }
                    else if (transactionContext.CardData.CardSource == UppCardSource.EmvContact &&
                             transactionContext.CardData.RefundMode == UppRefundMode.Partial) {
                        DisplayMessage(UppFormPrompts.REMOVE_CARD);
                    }
                    else {
                        AbortOperationInDispatch(
                            Utilities.OperationEventUtils.CreateFailureResult(
                                MsrOperationResult.CardRemoved,
                                transactionContext.CardData));
                    }
                }
                else {
                    LogMessage(MsrLogLevel.Debug1, "Unexpected card status: {0}", response.Status);
                }
            }
            else if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation) {
                ProcessEmvAuthorizationConfirmationMessage(transactionContext,
                    (EmvAuthorizationConfirmationResponse) message);
            }
            else {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// The host reply goes through these steps in order. The Interac MAC is checked first when
        /// a session key manager exists. Then secure cardholder authentication may take over the
        /// reply. Then the host response is stored and a referral is tried. When the MAC check
        /// fails, the method only logs and returns, with no state change and no abort.
        /// </summary>
        private void OnHostResponseWaitForEmvHostAuthorizationResponse(
            UppTransactionContext transactionContext,
            ResponseData responseData)
        {
            if (_interacSessionKeyManager != null &&
                !_interacSessionKeyManager.VerifyTransactionResponseMac(
                    responseData.HostResponseData,
                    transactionContext.PaymentState))
            {
                LogMessage(MsrLogLevel.Warning, "Failed to verify MAC response, exiting");
                return;
            }

            // When TrySecureCardholderAuthentication returns true, it has taken over the reply and
            // nothing below runs.
            if (EmvContactlessLogic.TrySecureCardholderAuthentication(this, transactionContext, responseData))
            {
                return;
            }

            // The response is stored before the referral starts, because the card-removal handler
            // and the referral wait state display the referral message from HostResponseData.
            transactionContext.HostResponseData = responseData.HostResponseData;

            if (StartReferral(transactionContext, responseData)) {
                // For an EMV Contact transaction, process the contact authorization response
                // immediately to resume the chip processing. For an EMV Contactless
                // transaction, wait for referral before resuming to give the customer is a
                // chance to remove the card
                if (transactionContext.CardData.CardSource == UppCardSource.EmvContact) {
                    // A contact card's chip processing resumes at once, while the referral stays
                    // active through IsProcessingReferral.
                    ProcessEmvContactHostAuthorizationResponse(
                        transactionContext,
                        responseData.HostResponseData);
                }
                else {
                    StateMachine.SetStateInDispatch(UppStateId.WaitForEmvHostReferralResult);
                }
            }
            else {
                ProcessEmvHostAuthorizationResponse(transactionContext, responseData.HostResponseData);
            }
        }

        /// <summary>
        /// Returns true only for a UppPaymentOperation whose operation asks for referral
        /// processing. In that case it raises the referral event and sets IsProcessingReferral. The
        /// referral message is shown right away only when no EMV card is inserted; otherwise it is
        /// shown later, after the card is removed.
        /// </summary>
        private bool StartReferral(UppTransactionContext transactionContext, ResponseData responseData)
        {
            if (CurrentOperation is UppPaymentOperation) {
                if (!responseData.Operation.ShouldActivateReferralProcessing(
                    responseData.HostResponseData))
                {
                    return false;
                }

                if (!transactionContext.IsEmvCardInserted) {
                    DisplayReferralMessage(responseData.HostResponseData);
                }
                responseData.Operation.RaiseReferralEvent(responseData.HostResponseData);

                transactionContext.IsProcessingReferral = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Chooses the prompt from the authorization result. OnlineReferral shows the host's
        /// message on the MSGTHICK.K3Z form, replacing PROMPTLINE1, or the call-for-authorization
        /// prompt when the message is empty. Offline shows the authorizing prompt. Any other result
        /// shows declined.
        /// </summary>
        private void DisplayReferralMessage(HostResponseData responseData)
        {
            if (responseData.AuthorizationResult == AuthorizationStatus.OnlineReferral) {
                if (!String.IsNullOrEmpty(responseData.Message)) {
                    DisplayForm("MSGTHICK.K3Z", new FormPromptTextOverride("PROMPTLINE1", responseData.Message));
                }
                else {
                    DisplayMessage(UppFormPrompts.CALL_FOR_AUTHORIZATION);
                }
            }
            else if (responseData.AuthorizationResult == AuthorizationStatus.Offline) {
                DisplayMessage(UppFormPrompts.AUTHORIZING);
            }
            else {
                DisplayMessage(UppFormPrompts.DECLINED);
            }
        }

        /// <summary>
        /// The second host response, the referral result, is kept in ReferralResponseData and
        /// processed as the final authorization response.
        /// </summary>
        private void OnHostResponseWaitingForEmvHostReferralResult(
            UppTransactionContext transactionContext, ResponseData responseData)
        {
            transactionContext.ReferralResponseData = responseData.HostResponseData;
            ProcessEmvHostAuthorizationResponse(transactionContext, responseData.HostResponseData);
        }

        /// <summary>
        /// If the referral result is already stored, it is processed right away. If only the first
        /// host response is present, its referral message is shown and the state waits for the
        /// result. With neither present, the operation aborts with DriverError.
        /// </summary>
        private void OnEnterStateWaitForEmvContactHostReferralResult(
            UppTransactionContext transactionContext)
        {
            if (transactionContext.ReferralResponseData != null) {
                // No physical card was involved in a contactless transaction, we already received
                // the referral result and can move forward without much delay.
                ProcessEmvHostAuthorizationResponse(
                    transactionContext,
                    transactionContext.ReferralResponseData);
            }
            else if (transactionContext.HostResponseData != null) {
                // Customer removed the card and uncovered the referral phone number which is
                // attached to the first host response, display the referral message and wait for a
                // response
                DisplayReferralMessage(transactionContext.HostResponseData);
            }
            else {
                LogMessage(MsrLogLevel.Error,
                    "Error: Entered state {0} with null HostResponseData",
                    StateMachine.CurrentState);
                AbortOperationInDispatch(
                    Utilities.OperationEventUtils.CreateFailureResult(
                        MsrOperationResult.DriverError,
                        "Missing HostResponseData"));
            }
        }
    }
}
