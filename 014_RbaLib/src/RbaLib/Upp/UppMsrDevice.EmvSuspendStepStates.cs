/*
 * Drives the device driver's state machine through the EMV suspend points of a card transaction.
 * Most steps come in pairs. An enter handler skips ahead when the step is not in
 * transactionContext.EmvSuspendSteps. A message handler accepts only EmvStatus messages, passes
 * each one to HandleEmvStatusMessage, and ignores those that are not suspended. It then advances
 * on the expected step and aborts with DeviceError on any other. Resuming is a blocking
 * SendAndReceive of an EmvSetTagDataRequest; on success it clears transactionContext.IsSuspended,
 * which later enter handlers branch on. Every transition goes through
 * StateMachine.SetStateInDispatch, and every failure goes through AbortOperationInDispatch.
 */
using System;
using System.Collections.Generic;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;

namespace RbaLib.Upp
{
    partial class UppMsrDevice : MsrDeviceDriverBase
    {
        #region State Machine State Methods

        #region Contact EMV (Chip/Swipe)

        #region EMV Suspend Step V
        /// <summary>
        /// Waits for the device to suspend at the SendOnDemandForms step (V), then hands the
        /// debit/credit decision to the EmvSelectDebitOrCredit state.
        /// </summary>
        void OnMessageReceivedWaitForEmvContactSuspendStepV(UppTransactionContext transactionContext, UppMessage message)
        {
            // Any message other than EmvStatus falls through to the shared default handling, so
            // this state reacts only to EMV status.
            if (message.MessageId != UppMessageId.EmvStatus)
            {
                DefaultOnMessageReceived(transactionContext, message);
                return;
            }

            EmvStatusResponse emvStatus = (EmvStatusResponse) message;

            // Every EmvStatus message goes through the common status handling before the suspended
            // check, including statuses that leave the state unchanged.
            HandleEmvStatusMessage(transactionContext, emvStatus);

            // A status that is not a suspension keeps this state, and the handler waits for the
            // next EmvStatus message.
            if (emvStatus.FlowSuspended != EmvStatusResponse.EmvFlowSuspended.Suspended)
            {
                return;
            }

            if (emvStatus.CurrentEmvStep == UppEmvTransactionStep.SendOnDemandForms)
            {
                LogMessage(MsrLogLevel.Debug4, "Device entered suspend step V");

                StateMachine.SetStateInDispatch(UppStateId.EmvSelectDebitOrCredit);
            }
            else
            {
                // The step enum is cast to char so the logged value reads like the expected
                // letter, for example 'V' versus 'G'.
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected suspend step (expected {0}): {1}", 'V', (char)emvStatus.CurrentEmvStep));
            }
        }

        /// <summary>
        /// Chooses between prompting the customer for a card type and letting the device pick the
        /// AID. Only exactly two AIDs can lead to the prompt. With 0, 1 or 3 or more AIDs, it sends
        /// a selection request with no AID and waits for the response.
        /// </summary>
        void OnEnterStateEmvSelectDebitOrCredit(UppTransactionContext transactionContext)
        {
            if (transactionContext.CardAids.Count != 2)
            {
                CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(ConfigurationManager.DeviceEncoding));
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
                return;
            }

            // Both start null, so a pair of two debit AIDs leaves creditAid null, and a pair of
            // two credit AIDs leaves debitAid null.
            ChipDataElement debitAid = null;
            ChipDataElement creditAid = null;

            // grab the debit and credit AIDs from the query
            foreach (ChipDataElement aid in transactionContext.CardAids)
            {
                // Any AID that IsDebitAid rejects counts as credit, and a later AID of the same
                // kind overwrites the earlier one.
                if (IsDebitAid(aid))
                {
                    debitAid = aid;
                }
                else
                {
                    creditAid = aid;
                }
            }

            // Credit-required transactions never show the card type prompt, even when both a debit
            // and a credit AID are present.
            if (IsCreditRequiredTransaction(transactionContext))
            {
                if (creditAid != null)
                {
                    LogMessage(MsrLogLevel.Information, "Using Credit AID received in external AID selection request for CardVerify");
                    CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(ConfigurationManager.DeviceEncoding, creditAid));
                    StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
                }
                else
                {
                    // no credit AID, force card read event to display a failure after the user removes their card.
                    LogMessage(MsrLogLevel.Information, "No Credit AID received in the external AID selection request for CardVerify, failing in card read event");
                    // Sending the request without an AID still moves the flow forward; the failure
                    // is raised later, in the card read event, as the log text says.
                    CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(ConfigurationManager.DeviceEncoding));
                    StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
                }

                // Returning here keeps credit-required transactions out of the prompt logic below.
                return;
            }

            // If one of the two AIDs is missing, the choice is left to the device by sending a
            // selection request with no AID.
            if ((debitAid != null) && (creditAid != null))
            {
                // Both AIDs are stored on the context before the form is shown, so whichever the
                // customer picks is already available.
                transactionContext.DebitAID = debitAid;
                transactionContext.CreditAID = creditAid;

                // The progress report is raised before the form is displayed, so the caller learns
                // of the prompt first.
                OnProgressReport(MsrProgressReportStep.SelectCardTypePrompt);

                DisplaySelectCardTypeForm(transactionContext);
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvCardTypeSelectionResponse);
            }
            else
            {
                // Reached when the two AIDs are the same kind, for example two debit AIDs.
                CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(ConfigurationManager.DeviceEncoding));
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
            }
        }
        #endregion //EMV Suspend Step V

        #region EMV Suspend Step G
        /// <summary>
        /// If SetTagsApplicationSelection (G) is not among the configured suspend steps, no G
        /// suspension is expected, so it moves straight on to the track 2 equivalent wait.
        /// Otherwise it stays here until the EmvStatus message arrives.
        /// </summary>
        void OnEnterStateWaitForEmvContactSuspendStepG(UppTransactionContext transactionContext)
        {
            if (!transactionContext.EmvSuspendSteps.Contains(UppEmvTransactionStep.SetTagsApplicationSelection))
            {
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvTrack2Equivalent);
            }
        }

        /// <summary>
        /// Handles the G suspension; what happens depends on the major version of the device.
        /// </summary>
        void OnMessageReceivedWaitForEmvContactSuspendStepG(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId != UppMessageId.EmvStatus)
            {
                DefaultOnMessageReceived(transactionContext, message);
                return;
            }

            EmvStatusResponse emvStatus = (EmvStatusResponse) message;

            HandleEmvStatusMessage(transactionContext, emvStatus);
            if (emvStatus.FlowSuspended != EmvStatusResponse.EmvFlowSuspended.Suspended)
            {
                return;
            }

            if (emvStatus.CurrentEmvStep == UppEmvTransactionStep.SetTagsApplicationSelection)
            {
                LogMessage(MsrLogLevel.Debug4, "Device entered suspend step G");

                // For major version 6 and up, the flow is resumed at once with no tags. For
                // version 5 or lower, the flow is left suspended at G. IsSuspended stays set, and
                // the step H enter handler accepts a G suspension when
                // Compatibility.DccSuspendStep is G.
                if (Compatibility.DeviceVersion.Major > 5)
                {
                    // We can continue processing without setting the tags, this suspend step is currently only used for validating manual entry data with track2 equiv,
                    // we will validate track 2 equiv prior to accepting manual entry.
                    LogMessage(MsrLogLevel.Debug4, "Suspend step G is currently unsupported for this UPP version, resuming");
                    // This call blocks until a response that passes EmvSetTagDataResponse.Filter
                    // has been parsed, so the state change below happens only after the device
                    // answers.
                    EmvSetTagDataResponse response = CommManager.SendAndReceive<EmvSetTagDataResponse>(EmvSetTagDataRequest.Serialize(ConfigurationManager.DeviceEncoding, EmvSetTagDataRequest.CommandType.ResumeAndRunBuiltInScreen), EmvSetTagDataResponse.Filter, EmvSetTagDataResponse.Parse);
                    if (response.Status == EmvHeader.EmvStatus.Success)
                    {
                        // Clearing IsSuspended is needed because the step H enter handler sends a
                        // still-suspended context down its immediate-decision branch.
                        transactionContext.IsSuspended = false;
                        StateMachine.SetStateInDispatch(UppStateId.WaitForEmvTrack2Equivalent);
                        return;
                    }

                    // A failed resume is both logged and reported as a DeviceError abort, carrying
                    // the status the device returned.
                    LogMessage(MsrLogLevel.Error, "Error resuming EMV operation: {0}", response.Status);
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error resuming EMV operation: {0}", response.Status));
                    return;
                }

                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvTrack2Equivalent);
            }
            else
            {
                // Any other suspended step here aborts the operation instead of resuming the
                // device.
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected suspend step (expected G): {0}", (char)emvStatus.CurrentEmvStep));
            }
        }

        #endregion //EMV Suspend Step G

        #region EMV Suspend Step H
        /// <summary>
        /// Decides step H either at once or after waiting. If the context is already suspended, the
        /// suspension reported earlier decides the next state right away. If not, the handler skips
        /// ahead only when ReadApplicationData (H) is not configured; otherwise it waits for the
        /// EmvStatus message.
        /// </summary>
        void OnEnterStateWaitForEmvContactSuspendStepH(UppTransactionContext transactionContext)
        {
            if (transactionContext.IsSuspended)
            {
                // Two suspended steps are accepted. One is ReadApplicationData. The other is
                // SetTagsApplicationSelection, but only when the compatibility DCC suspend step is
                // also G. For example, a G suspension left by a version 5 device passes, while the
                // same step without that setting aborts below.
                if (transactionContext.SuspendedStep == UppEmvTransactionStep.ReadApplicationData
                    || (transactionContext.SuspendedStep == UppEmvTransactionStep.SetTagsApplicationSelection
                        && Compatibility.DccSuspendStep == UppEmvTransactionStep.SetTagsApplicationSelection)) // UPP 5 Compatibility mode
                {

                    if (transactionContext.SuspendedStep == UppEmvTransactionStep.ReadApplicationData)
                    {
                        LogMessage(MsrLogLevel.Debug4, "Device entered suspend step H");
                    }
                    else
                    {
                        LogMessage(MsrLogLevel.Debug4, "Device is in suspend step G (UPP 5 compatibility mode)");
                    }

                    StateMachine.SetStateInDispatch(UppStateId.EmvSendCardReadEvent);
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "Unexpected suspend step: {0}", (char)transactionContext.SuspendedStep);
                    // The unexpected step is both logged at Error level and returned as a
                    // DeviceError result, rendered as a character.
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected suspend step: {0}", (char)transactionContext.SuspendedStep));
                }


            }
            else
            {
                // If the context is not suspended and H is configured, there is no state change,
                // so the message handler below waits for the suspension.
                if (!transactionContext.EmvSuspendSteps.Contains(UppEmvTransactionStep.ReadApplicationData))
                {
                    StateMachine.SetStateInDispatch(UppStateId.EmvSendCardReadEvent);
                }
            }

        }

        void OnMessageReceivedWaitForEmvContactSuspendStepH(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId != UppMessageId.EmvStatus)
            {
                DefaultOnMessageReceived(transactionContext, message);
                return;
            }

            EmvStatusResponse emvStatus = (EmvStatusResponse)message;

            HandleEmvStatusMessage(transactionContext, emvStatus);
            if (emvStatus.FlowSuspended != EmvStatusResponse.EmvFlowSuspended.Suspended)
            {
                return;
            }

            // Only ReadApplicationData moves on to the card read event; any other suspended step
            // aborts.
            if (emvStatus.CurrentEmvStep == UppEmvTransactionStep.ReadApplicationData)
            {
                LogMessage(MsrLogLevel.Debug4, "Device entered suspend step H");
                StateMachine.SetStateInDispatch(UppStateId.EmvSendCardReadEvent);
            }
            else
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected suspend step (expected {0}): {1}", 'H', (char)emvStatus.CurrentEmvStep));
            }
        }
        #endregion // EMV Suspend Step H

        #region EMV Card Read Complete

        /// <summary>
        /// Routes the transaction after the EMV card read, based on the card source. Contact cards
        /// go to cashback validation, QuickChip contact goes straight to host authorization, and
        /// contactless depends on the payment mode and the refund mode. Any non-EMV source aborts
        /// with the card data attached.
        /// </summary>
        void OnEnterStateEmvCompleteCardReadEvent(UppTransactionContext transactionContext)
        {
            if (transactionContext.CardData.CardSource == UppCardSource.EmvContact)
            {
                StateMachine.SetStateInDispatch(UppStateId.ValidateEmvCashbackPaymentOptions);
            }
            else if (transactionContext.CardData.CardSource == UppCardSource.EmvContactless)
            {
                // Purchase and CardVerify both take the contactless cashback selection path; every
                // other payment mode is handled as a refund below.
                if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase
                    || transactionContext.PaymentOptions.PaymentMode == PaymentMode.CardVerify)
                {
                    StateMachine.SetStateInDispatch(UppStateId.ContactlessSelectCashbackAmount);
                }
                else if (AuthorizeEmvRefunds || transactionContext.CardData.RefundMode == UppRefundMode.Full)
                {
                    StateMachine.SetStateInDispatch(UppStateId.EmvSendHostAuthorizationRequest);
                }
                else if (transactionContext.CardData.RefundMode == UppRefundMode.Partial)
                {
                    OnEmvChipRefundCompleted(transactionContext);
                }
                else
                {
                    // A refund mode that is neither Full nor Partial, with refund authorization
                    // off, ends the operation as a DeviceError.
                    LogMessage(MsrLogLevel.Error, "ERROR: Unsupported refund mode in EMV card read event: {0}", transactionContext.CardData.RefundMode);
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, transactionContext.CardData, "Unsupported refund mode"));
                }
            }
            else if (transactionContext.CardData.CardSource == UppCardSource.EmvContactQuickChip)
            {
                StateMachine.SetStateInDispatch(UppStateId.EmvSendHostAuthorizationRequest);
            }
            else
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Non-EMV Card source in EMV card read handler");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, transactionContext.CardData, "Non-EMV Card source in EMV card read handler"));
            }
        }

        #endregion //EMV Card Read Complete

        #region EMV Send Tags And Resume
        /// <summary>
        /// Resumes the suspended contact flow and sends the DCC tag data from DccTools in the same
        /// request. It then moves on to trigger the authorization request.
        /// </summary>
        void OnEnterStateEmvContactSendDccTagsAndResume(UppTransactionContext transactionContext)
        {
            EmvSetTagDataResponse response = CommManager.SendAndReceive<EmvSetTagDataResponse>(EmvSetTagDataRequest.Serialize(ConfigurationManager.DeviceEncoding, EmvSetTagDataRequest.CommandType.ResumeAndRunBuiltInScreen, DccTools.GetDccTags(transactionContext.PaymentOptions, ConfigurationManager).GetAllEmvTagData()), EmvSetTagDataResponse.Filter, EmvSetTagDataResponse.Parse);
            if (response.Status == EmvHeader.EmvStatus.Success)
            {
                transactionContext.IsSuspended = false;
                StateMachine.SetStateInDispatch(UppStateId.EmvTriggerAuthorizationRequest);
            }
            else
            {
                LogMessage(MsrLogLevel.Error, "Error resuming EMV operation: {0}", response.Status);
                // The abort result carries the device status returned by the set-tag request.
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error setting DCC tag data: {0}", response.Status));
            }
        }
        #endregion

        #region EMV Contact Asynchronous Cashback Processing

        /// <summary>
        /// If GetCashbackAmount is not a configured suspend step, no cashback suspension is
        /// expected, so it goes straight to waiting for the authorization request.
        /// </summary>
        void OnEnterStateWaitForEmvContactCashbackSuspendStep(UppTransactionContext transactionContext)
        {
            if (!transactionContext.EmvSuspendSteps.Contains(UppEmvTransactionStep.GetCashbackAmount))
            {
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAuthorizationRequest);
            }
        }

        void OnMessageReceivedWaitForEmvContactCashbackSuspendStep(UppTransactionContext transactionContext, UppMessage message)
        {
            // we are waiting for EMV suspend step in state UppStateId.WaitForEmvContactCashbackSuspend to request cash back amounts
            if (message.MessageId != UppMessageId.EmvStatus)
            {
                DefaultOnMessageReceived(transactionContext, message);
                return;
            }

            EmvStatusResponse emvStatus = (EmvStatusResponse)message;

            HandleEmvStatusMessage(transactionContext, emvStatus);
            if (emvStatus.FlowSuspended != EmvStatusResponse.EmvFlowSuspended.Suspended)
            {
                return;
            }

            // GetCashbackAmount is the suspend step logged as J, and it leads to the contact
            // cashback amount selection.
            if (emvStatus.CurrentEmvStep == UppEmvTransactionStep.GetCashbackAmount)
            {
                LogMessage(MsrLogLevel.Debug4, "Device entered suspend step J");

                StateMachine.SetStateInDispatch(UppStateId.EmvContactSelectCashbackAmount);
            }
            else
            {
                // Any other suspended step aborts, and the expected 'J' and the actual step are
                // shown as characters.
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected suspend step (expected {0}): {1}", 'J', (char)emvStatus.CurrentEmvStep));
            }
        }

        /// <summary>
        /// Checks the requested cashback against the card's eligibility before resuming.
        /// </summary>
        void OnEnterStateValidateEmvCashbackPaymentOptions(UppTransactionContext transactionContext)
        {
            // NOTE: We may receive a cashbackAmount that is 0 in our PaymentOptions, in this case we still need to send the resume suspend step here
            if (!IsEligibleForEmvCashback(transactionContext) && transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() > 0)
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, "Attempted cashback when card is not eligible."));
            }
            else
            {
                // The resume itself is sent by the DCC tag state, so both the eligible and the
                // zero-cashback cases pass through it.
                StateMachine.SetStateInDispatch(UppStateId.EmvContactSendDccTagsAndResume);
            }
        }
        #endregion

        #endregion //Contact EMV (Chip/Swipe)

        #region US Debit Online Pin Entry

        /// <summary>
        /// Handles the device's answer to the online PIN prompt. Only PinEntry messages are
        /// examined here; anything else goes to the default handler.
        /// </summary>
        void OnMessageReceivedWaitingForEmvOnlinePinEntry(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.PinEntry)
            {
                PinEntryResponse pinEntry = (PinEntryResponse)message;

                switch (pinEntry.Status)
                {
                    case PinEntryResponse.PinStatus.PinEntered:
                    // PinKeyPressed is treated the same as PinEntered: the PIN data is kept, and
                    // the flow continues to host authorization.
                    case PinEntryResponse.PinStatus.PinKeyPressed:
                        LogMessage(MsrLogLevel.Debug4, "Online PIN data received from device");
                        // The PIN data is stored before the state change, so it is on the card
                        // data when host authorization is sent.
                        transactionContext.CardData.PinData = pinEntry.PinData;
                        DisplayMessage(UppFormPrompts.PROCESSING_PLEASE_WAIT, Array.Empty<FormParameter>());
                        StateMachine.SetStateInDispatch(UppStateId.EmvSendHostAuthorizationRequest);
                        break;

                    case PinEntryResponse.PinStatus.RequestDeclined:
                        LogMessage(MsrLogLevel.Debug4, "Online PIN entry request declined, canceling payment");
                        // A declined request and a customer cancel both end as UserCancel with the
                        // card data. Only other statuses are reported as device errors.
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.UserCancel, transactionContext.CardData));
                        break;

                    case PinEntryResponse.PinStatus.CanceledOrInvalid: // "canceled" click
                        LogMessage(MsrLogLevel.Debug4, "PIN entry canceled by customer");
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.UserCancel, transactionContext.CardData));
                        break;

                    default:
                        LogMessage(MsrLogLevel.Warning, "PIN entry request failed: {0}", pinEntry.Status);
                        // Every other PIN status, including ones not named here, is logged as a
                        // warning and aborts with DeviceError.
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, transactionContext.CardData, "Failed to display PIN entry form"));
                        break;
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        #endregion

        #region EMV Restart CreditRequired
        /// <summary>
        /// Shows the invalid card type message with a delay, then restarts the read. A contact card
        /// is handled differently from other sources.
        /// </summary>
        void OnEnterStateEmvRestartCreditRequired(UppTransactionContext transactionContext)
        {
            LogMessage(MsrLogLevel.Error, "Debit AID received for CardVerify request. Displaying error message to user and forcing restart");
            DisplayMessageWithDelay(UppFormPrompts.INVALID_CARD_TYPE_FOR_PAYMENT, MessageDisplayDelayTime);
            if (transactionContext.CardData.CardSource == UppCardSource.EmvContact)
            {
                // For contact cards, the transaction is cancelled with a soft reset, and the state
                // is left unchanged, so the message handler below decides what follows.
                CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
            }
            else
            {
                // Other card sources restart the card read immediately, without any cancel
                // request.
                StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
            }
        }

        void OnMessageReceivedEmvRestartCreditRequired(UppTransactionContext transactionContext, UppMessage message)
        {
            // IsEmvCardInserted Flag tells us if we were contact or contactless - either triggers this error
            if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation)
            {
                // An inserted card sets RestartCardRead and waits for card removal before the read
                // restarts. A card that is not inserted restarts the read directly.
                if (transactionContext.IsEmvCardInserted)
                {
                    transactionContext.RestartCardRead = true;
                    StateMachine.SetStateInDispatch(UppStateId.WaitForEmvCardRemoval);
                }
                else
                {
                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }
        #endregion

        #region EMV Chip Read Completed

        /// <summary>
        /// Accepts three QuickChip message kinds in any order: track 2 equivalent, authorization
        /// confirmation and EMV status. Each is cast and passed to its own helper, and anything
        /// else goes to the default handler.
        /// </summary>
        void OnMessageReceivedWaitForQuickChipAuthOrTrack2EquivalentOrStatus(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvTrack2Equivalent)
            {
                QuickChipOnTrack2Equivalent(transactionContext, (EmvTrack2Equivalent)message);
            }
            else if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation)
            {
                QuickChipOnAuthorizationConfirmation(transactionContext, (EmvAuthorizationConfirmationResponse)message);
            }
            else if (message.MessageId == UppMessageId.EmvStatus)
            {
                QuickChipOnEmvStatusPreTrack2OrAuthMessages(transactionContext, (EmvStatusResponse)message);
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        #endregion

        #region QuickChip Handling

        #region QuickChip Cashback
        /// <summary>
        /// The shared cashback helpers take the QuickChip follow-up states as arguments, so the
        /// contact and QuickChip flows share the same prompt logic but return to different states.
        /// </summary>
        void OnEnterStateQuickChipSelectCashbackAmount(UppTransactionContext transactionContext)
        {
            DoEmvCashbackState(transactionContext, UppStateId.WaitForQuickChipSelectCashbackAmountResponse, UppStateId.QuickChipResumeAfterCashbackSuspendStep);
        }

        void OnMessageReceivedWaitForQuickChipSelectCashbackAmountResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            DoCashbackSelection(transactionContext, message, UppStateId.WaitForQuickChipEnterCashBackAmountResponse, UppStateId.QuickChipResumeAfterCashbackSuspendStep);
        }

        void OnMessageReceivedWaitForQuickChipEnterCashBackAmountResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            DoEnterCashbackAmountResponse(transactionContext, message, UppStateId.QuickChipResumeAfterCashbackSuspendStep);
        }

        /// <summary>
        /// Resumes the QuickChip flow after the cashback suspension, and adjusts the transaction
        /// amount first only when a cashback was chosen.
        /// </summary>
        void OnEnterStateQuickChipResumeAfterCashbackSuspendStep(UppTransactionContext transactionContext)
        {
            // A cashback of 0 skips the amount adjustment, but the resume below is still sent so
            // the device leaves the suspend step.
            if (transactionContext.CashbackAmount > 0)
            {
                // Passes the base amount, with null read as 0, the cashback actually selected, the
                // cashback originally requested, and the currency exponent for the transaction.
                SendCashbackAdjustedTransactionAmount(transactionContext.PaymentOptions.Amount.GetValueOrDefault(), transactionContext.CashbackAmount,
                    transactionContext.PaymentOptions.CashbackAmount, EmvUtilities.CurrencyExponent.Get(transactionContext, ConfigurationManager));
            }

            // This resume is a blocking request sent whether or not there is a cashback.
            EmvSetTagDataResponse setTagsResponse = CommManager.SendAndReceive<EmvSetTagDataResponse>(EmvSetTagDataRequest.Serialize(ConfigurationManager.DeviceEncoding, EmvSetTagDataRequest.CommandType.ResumeAndRunBuiltInScreen), EmvSetTagDataResponse.Filter, EmvSetTagDataResponse.Parse);
            if (setTagsResponse.Status == EmvHeader.EmvStatus.Success)
            {
                transactionContext.IsSuspended = false;
                // On success it goes back to the combined QuickChip wait state, which handles the
                // track 2 equivalent, authorization confirmation or status message that comes
                // next.
                StateMachine.SetStateInDispatch(UppStateId.WaitForQuickChipAuthOrTrack2EquivalentOrStatus);
            }
            else
            {
                LogMessage(MsrLogLevel.Error, "Error resuming EMV operation: {0}", setTagsResponse.Status);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error resuming EMV operation: {0}", setTagsResponse.Status));
            }
        }

        #endregion

        #endregion

        #region Keycard Read

        /// <summary>
        /// Waits for a card read message before ending the operation with the abort event cached on
        /// the context. Other messages go to the default handler.
        /// </summary>
        void OnMessageReceivedKeycardInitiateAbort(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId != UppMessageId.CardReadRequest)
            {
                DefaultOnMessageReceived(transactionContext, message);
                return;
            }

            CardReadResponse cardResponse = (CardReadResponse)message;
            LogMessage(MsrLogLevel.Information, "Card read message, posting abort event: {0} - {1}", cardResponse.Status, cardResponse.CardSource);
            // If no abort event was cached, a generic DriverError result is used so the operation
            // still ends.
            if (transactionContext.CachedAbortEvent != null)
            {
                AbortOperationInDispatch(transactionContext.CachedAbortEvent);
            }
            else
            {
                LogMessage(MsrLogLevel.Error, "Abort initiated without caching the abort event - attempting to make up something useful.");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Operation aborted"));
            }
        }


        #endregion

        #endregion //State Machine States
    }
}
