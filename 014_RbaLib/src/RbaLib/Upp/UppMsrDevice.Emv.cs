/*
 * Runs the UPP device's state handlers for EMV and non-EMV payment authorization, referrals, card
 * removal, showing the payment result, signature capture, user-input and display operations,
 * abort, and contactless cashback. Each handler gets the shared UppTransactionContext and reacts
 * to one of three things: entering a state, a device message, or a host authorization response. It
 * then moves the machine on with StateMachine.SetStateInDispatch or ends the operation with
 * AbortOperationInDispatch. Most handlers pass messages they do not recognise to
 * DefaultOnMessageReceived or DefaultOnHostResponseReceived. Context fields such as
 * IsEmvCardInserted, IsProcessingReferral, HostResponseData and ReferralResponseData are set here
 * by earlier states and read by later ones, such as the result display and abort paths, so the
 * order of states matters.
 */
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice
    {
        /// <summary>
        /// Handles device messages while an EMV authorization response is awaited. The device's
        /// authorization request is serviced only when the payment mode is Purchase. In any other
        /// mode it aborts with DeviceError and carries the card data read so far. The confirmation
        /// message is passed on for final processing.
        /// </summary>
        private void OnMessageReceivedWaitForEmvAuthorizationResponse(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvAuthorizationRequest)
            {
                if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase)
                {
                    ProcessEmvAuthorizationRequest(transactionContext, (EmvAuthorizationRequest) message);
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "Unexpected EMV authorization request message received during a refund - EMV partial refund flow may be broken.");
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, transactionContext.CardData));
                }
            }
            else if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation)
            {
                // The cast relies on the message id; a message with this id is expected to be
                // parsed as EmvAuthorizationConfirmationResponse.
                ProcessEmvAuthorizationConfirmationMessage(transactionContext, (EmvAuthorizationConfirmationResponse) message);
            }
            // Treat hard resets as transaction decline for EMV
            else if (message.MessageId == UppMessageId.HardReset)
            {
                // No state change happens here, so the handler stays in this state after sending
                // the cancel-transaction soft reset and waits for whatever the device sends next.
                CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding,
                    SoftResetRequest.SoftResetType.CancelTransaction));
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Handles host responses while a referral may be pending. During a referral only the first
        /// response is cached in ReferralResponseData, and OnEnterStateDisplayPaymentResult later
        /// reads that field when IsProcessingReferral is set. A second response while one is
        /// already cached aborts the operation with DeviceError instead of overwriting it. Outside
        /// a referral the default host handler takes the response.
        /// </summary>
        private void OnHostResponseReceivedWaitingForHostReferralResult(UppTransactionContext transactionContext,
            PaymentAuthorizeResponseData responseData)
        {
            if (transactionContext.IsProcessingReferral)
            {
                if (transactionContext.ReferralResponseData == null)
                {
                    LogMessage(MsrLogLevel.Debug4, "Caching referral response");
                    transactionContext.ReferralResponseData = responseData.HostResponseData;
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "Error: Referral response has already been cached - aborting");
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError,
                        "Duplicate referral response received"));
                }
            }
            else
            {
                DefaultOnHostResponseReceived(transactionContext, responseData);
            }
        }


        /// <summary>
        /// Handles the contactless counterpart of the EMV wait state. The confirmation goes to
        /// OnContactlessAuthorizationConfirmation with false as its last argument. A hard reset
        /// gets the same cancel-transaction soft reset as in the contact flow, and any other
        /// message goes to default handling.
        /// </summary>
        private void OnMessageReceivedWaitForEmvContactlessAuthorizationConfirmation(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvAuthorizationConfirmation)
            {
                OnContactlessAuthorizationConfirmation(transactionContext,
                    (EmvAuthorizationConfirmationResponse) message, false);
            }
            // Treat hard resets as transaction decline for EMV
            else if (message.MessageId == UppMessageId.HardReset)
            {
                CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding,
                    SoftResetRequest.SoftResetType.CancelTransaction));
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Waits for an EMV status that reports the contactless flow as suspended at the
        /// CompletionStatus step. Status messages in any other combination, and all other messages,
        /// go to default handling. On a match it resumes the device synchronously with
        /// SendAndReceive, then reads the confirmation response code tag from CardData.EmvTags to
        /// choose the next state.
        /// </summary>
        private void OnMessageReceivedWaitForEmvContactlessCompletionStep(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.EmvStatus)
            {
                var emvStatus = (EmvStatusResponse) message;
                if (emvStatus.FlowSuspended == EmvStatusResponse.EmvFlowSuspended.Suspended &&
                    emvStatus.CurrentEmvStep == UppEmvTransactionStep.CompletionStatus)
                {
                    // Unsuspend
                    var emvResume = CommManager.SendAndReceive(
                        EmvSetTagDataRequest.Serialize(ConfigurationManager.DeviceEncoding,
                            EmvSetTagDataRequest.CommandType.ResumeAndSkipBuiltInScreen), EmvSetTagDataResponse.Filter,
                        EmvSetTagDataResponse.Parse);
                    // A failed resume aborts with DriverError and returns before IsSuspended is
                    // cleared, so the context still shows the flow as suspended.
                    if (emvResume.Status != EmvHeader.EmvStatus.Success)
                    {
                        LogMessage(MsrLogLevel.Debug4, "Error resuming after suspension: {0}", emvResume.Status);
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError,
                            "Error resuming contactless transaction after suspension"));
                        return;
                    }

                    // IsSuspended is cleared only after the device has confirmed the resume with a
                    // Success status.
                    transactionContext.IsSuspended = false;

                    // Determine whether to decline or approve the transaction
                    if (!transactionContext.CardData.EmvTags.TryGetElement(RbaLib.Upp.Emv.UppNonEmvTag.ConfirmationResponseCode,
                        out ChipDataElement processingResult))
                    {
                        // The decision needs this tag, which must already be in CardData.EmvTags.
                        // Without it there is no way to choose between the two branches, so the
                        // operation aborts with DeviceError and the card data attached.
                        LogMessage(MsrLogLevel.Critical,
                            "FATAL: 1003 tag missing from 33.05 - probable firmware error. Aborting operation.");
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError,
                            transactionContext.CardData, "Firmware error - required tag missing"));
                        return;
                    }

                    // The comparison is exact and case-sensitive. Only "A" or "C" lead to the
                    // card-read event. Any other value, including an empty string or a lower-case
                    // letter, goes straight to the result display.
                    if (processingResult.StringValue == "A" || processingResult.StringValue == "C")
                    {
                        // Online auth or referral, send the card read event
                        StateMachine.SetStateInDispatch(UppStateId.EmvSendCardReadEvent);
                    }
                    else
                    {
                        StateMachine.SetStateInDispatch(UppStateId.DisplayPaymentResult);
                    }
                }
                else
                {
                    // Message != suspended with completion status, go to default message processing
                    DefaultOnMessageReceived(transactionContext, message);
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Waits for card removal after a bad card read. Only a Removed status clears
        /// IsEmvCardInserted, reports progress and calls CompleteOnBadCardRead. Any other card
        /// status is logged and the state is kept, so the handler keeps waiting.
        /// </summary>
        private void OnMessageReceivedEmvWaitingForCardRemovalOnBadCardRead(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.CardStatus)
            {
                var cardStatus = (CardStatusResponse) message;
                if (cardStatus.Status == CardStatusResponse.CardStatus.Removed)
                {
                    transactionContext.IsEmvCardInserted = false;
                    OnProgressReport(MsrProgressReportStep.CardRemoved);
                    LogMessage(MsrLogLevel.Debug1, "EMV card removed");
                    CompleteOnBadCardRead(transactionContext);
                }
                else
                {
                    LogMessage(MsrLogLevel.Debug1, "Unexpected card status: {0}", cardStatus.Status);
                }
            }
            else if (message.MessageId == UppMessageId.FormEntryRequest)
            {
                // Form-entry replies that arrive late are logged and dropped here so they never
                // reach default handling.
                LogMessage(MsrLogLevel.Debug1, "Form Entry response received, ignoring: {0}",
                    ((FormEntryResponse) message).Status);
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Starts the card-read step for swipe or keyed cards. The card type is empty unless
        /// PaymentOptions.ForceCardType is set. If EnableCardReadEvent is on, an informational
        /// card-read event goes to the host and the flow continues in
        /// OnSwipeKeyedCardReadEventComplete. If it is off, PassMod10Check decides between card
        /// type selection and a restart of the card read.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleLossOfFraction")]
        private void OnEnterStateNonEmvSendCardReadEvent(UppTransactionContext transactionContext)
        {
            var cardType = string.Empty;
            if (!string.IsNullOrEmpty(transactionContext.PaymentOptions.ForceCardType))
            {
                cardType = transactionContext.PaymentOptions.ForceCardType;
            }

            if (transactionContext.PaymentOptions.EnableCardReadEvent)
            {
                var fields = OperationEventUtils.BuildSwipeEventFields(MsrOperationType.Payment, MsrEventType.CardRead,
                    MsrEventNotificationType.Informational, MsrOperationResult.Unspecified, cardType,
                    transactionContext.PaymentOptions, null, transactionContext.FallbackMode, transactionContext.CardData,
                    transactionContext.FormFactor);

                // FormFactor is assigned again on the built fields even though the builder also
                // received it as an argument.
                fields.FormFactor = transactionContext.FormFactor;
                // The callbacks object carries the transaction context as UserData. The completion
                // handler is subscribed before OnOperationEvent raises the event.
                fields.EventCallbacks = new CardReadEventCallbacks(CurrentOperation, logShim)
                {
                    UserData = transactionContext
                };
                ((CardReadEventCallbacks)fields.EventCallbacks).EventComplete += OnSwipeKeyedCardReadEventComplete;
                // Nesting is enabled on the current operation right before the event is raised,
                // and the authorize path below does the same.
                CurrentOperation.SetNestingEnabled(true);
                OnOperationEvent(fields);
            }
            else
            {
                // PassMod10Check is called with null as its second argument. A pass moves on to
                // SelectCardType.
                if (PassMod10Check(transactionContext, null))
                {
                    StateMachine.SetStateInDispatch(UppStateId.SelectCardType);
                }
                else
                {
                    LogMessage(MsrLogLevel.Warning, "Failed MOD-10 check, restarting card read");
                    // After the card-read error prompt, the flow goes back to
                    // PaymentStartCardRead, so the customer is asked to present the card again
                    // rather than the operation being aborted.
                    DisplayMessageWithDelay(UppFormPrompts.CARD_READ_ERROR, "Card Read Error"); // Display Invalid Card Read
                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                }
            }
        }

        /// <summary>
        /// Sends the non-EMV authorization request to the host as a ResponseRequired Authorize
        /// event. The card type comes from GetCardTypeValue, using the payment type, whether the
        /// PIN data is valid, the card source and the EMV tags. The event also carries cashback,
        /// fallback mode and the SCA-upgrade flag. The fallback mode is copied into PaymentState
        /// before the event, and the machine then waits for the host's reply.
        /// </summary>
        private void OnEnterStateAuthorizeNonEmvPayment(UppTransactionContext transactionContext)
        {
            DisplayMessage(UppFormPrompts.AUTHORIZING); // Display Please Wait
            var fields = OperationEventUtils.BuildSwipeEventFields(MsrOperationType.Payment, MsrEventType.Authorize,
                MsrEventNotificationType.ResponseRequired, MsrOperationResult.Unspecified,
                GetCardTypeValue(transactionContext.PaymentType,
                    Utils.IsValidPinData(transactionContext.CardData.PinData), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                transactionContext.PaymentOptions, transactionContext.CashbackAmount, transactionContext.FallbackMode,
                transactionContext.CardData, transactionContext.FormFactor);
            fields.IsScaUpgradeResponse = transactionContext.ScaUpgradeRequested;
            transactionContext.PaymentState.FallbackReason = transactionContext.FallbackMode;
            CurrentOperation.SetNestingEnabled(true);
            OnOperationEvent(fields);

            // The wait state is set after the event has been raised. The host's answer is handled
            // by OnHostResponseWaitingForNonEmvAuthorizationResponse.
            StateMachine.SetStateInDispatch(UppStateId.WaitForNonEmvHostAuthorizationResponse);
        }

        /// <summary>
        /// Stores the host response before anything else so the result display has data even when a
        /// referral starts. If StartReferral returns true, the machine waits for the referral
        /// outcome. Otherwise the response is processed and the result is shown at once.
        /// </summary>
        private void OnHostResponseWaitingForNonEmvAuthorizationResponse(UppTransactionContext transactionContext,
            PaymentAuthorizeResponseData responseData)
        {
            transactionContext.HostResponseData = responseData.HostResponseData;
            if (StartReferral(transactionContext, responseData))
            {
                StateMachine.SetStateInDispatch(UppStateId.WaitForNonEmvHostReferralResult);
            }
            else
            {
                ProcessNonEmvHostAuthorizationResponse(transactionContext, responseData.HostResponseData);
                StateMachine.SetStateInDispatch(UppStateId.DisplayPaymentResult);
            }
        }

        /// <summary>
        /// The referral outcome is written to ReferralResponseData without the duplicate check used
        /// in the EMV referral handler, so a later response would replace an earlier one. The
        /// result display reads this field while IsProcessingReferral is set.
        /// </summary>
        private void OnHostResponseWaitForNonEmvHostReferralResult(UppTransactionContext transactionContext,
            PaymentAuthorizeResponseData responseData)
        {
            var hostResponse = responseData.HostResponseData;
            transactionContext.ReferralResponseData = hostResponse;

            ProcessNonEmvHostAuthorizationResponse(transactionContext, hostResponse);

            StateMachine.SetStateInDispatch(UppStateId.DisplayPaymentResult);
        }

        /// <summary>
        /// Entering this state only plays the remove-card audio cue. The removal itself is detected
        /// in OnMessageReceivedWaitForEmvCardRemoval.
        /// </summary>
        private void OnEnterStateWaitForEmvCardRemoval(UppTransactionContext transactionContext)
        {
            PlayAudioCue("Payment.RemoveCard", "ENP101.OGG");
        }

        /// <summary>
        /// On a Removed card status, clears IsEmvCardInserted and picks the next state. The default
        /// is DisplayPaymentResult. For a contact EMV card, an active referral goes to the contact
        /// referral wait, and otherwise RestartCardRead goes back to card reading. The referral
        /// check comes first: a contact card with both flags set goes to the referral wait. Cards
        /// from any other source always go to DisplayPaymentResult.
        /// </summary>
        private void OnMessageReceivedWaitForEmvCardRemoval(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.CardStatus)
            {
                var cardStatus = (CardStatusResponse) message;
                if (cardStatus.Status == CardStatusResponse.CardStatus.Removed)
                {
                    transactionContext.IsEmvCardInserted = false;
                    OnProgressReport(MsrProgressReportStep.CardRemoved);
                    LogMessage(MsrLogLevel.Debug1, "EMV card removed");

                    // Determine where to go after card removal
                    var nextState = UppStateId.DisplayPaymentResult;
                    if (transactionContext.CardData.CardSource == UppCardSource.EmvContact)
                    {
                        if (transactionContext.IsProcessingReferral)
                        {
                            nextState = UppStateId.WaitForEmvContactHostReferralResult;
                        }
                        else if (transactionContext.RestartCardRead)
                        {
                            nextState = UppStateId.PaymentStartCardRead;
                        }
                    }

                    StateMachine.SetStateInDispatch(nextState);
                }
                else
                {
                    // Any status other than Removed is only logged, and the handler keeps waiting
                    // in this state.
                    LogMessage(MsrLogLevel.Debug1, "Unexpected card status: {0}", cardStatus.Status);
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Shows the outcome and picks the next state. During a referral the referral response is
        /// used, otherwise the original host response. On success it builds prompt overrides and a
        /// text for the log, shows the approved form for a fixed time, then moves to signature
        /// capture or Idle. On failure it shows either an incorrect-PIN or a declined message and
        /// returns to Idle.
        /// </summary>
        private void OnEnterStateDisplayPaymentResult(UppTransactionContext transactionContext)
        {
            HostResponseData hostResponse;
            if (transactionContext.IsProcessingReferral)
            {
                hostResponse = transactionContext.ReferralResponseData;
            }
            else
            {
                hostResponse = transactionContext.HostResponseData;
            }

            if (transactionContext.OperationResult == MsrOperationResult.Success)
            {
                string valuePropAudioCue;
                var displayForms = new System.Collections.Generic.List<FormParameter>();
                // The amount shown comes from the host's ApprovedAmount when a response exists,
                // from PaymentOptions.Amount for a Return with no response, and otherwise is left
                // out. For example, an ApprovedAmount of 12.5 sets TOTAL to "12.50" and
                // valuePropAudioCue to "Approved $12.50". The $ before the brace is a literal
                // dollar sign, and valuePropAudioCue is used only in log messages.
                if (ConfigurationManager.DisplayApprovedAmount)
                {
                    if (hostResponse != null)
                    {
                        valuePropAudioCue = $"Approved ${hostResponse.ApprovedAmount:0.00}";
                        displayForms.Add(new FormPromptTextOverride("PROMPTLINE1", UppFormPrompts.APPROVED_WITH_AMOUNT));
                        displayForms.Add(new FormPromptTextOverride("TOTAL", $"{hostResponse.ApprovedAmount:0.00}"));
                    }
                    else
                    {
                        // PaymentOptions is checked for null here, although the code above already
                        // dereferences it elsewhere in this class.
                        if (transactionContext.PaymentOptions != null &&
                            transactionContext.PaymentOptions.PaymentMode == PaymentMode.Return)
                        {
                            if (transactionContext.PaymentOptions.Amount != null)
                            {
                                valuePropAudioCue = $"Approved ${transactionContext.PaymentOptions.Amount:0.00}";
                                displayForms.Add(new FormPromptTextOverride("PROMPTLINE1", UppFormPrompts.APPROVED_WITH_AMOUNT));
                                displayForms.Add(new FormPromptTextOverride("TOTAL",
                                    $"{transactionContext.PaymentOptions.Amount:0.00}"));
                            }
                            else
                            {
                                LogMessage(MsrLogLevel.Warning,
                                    "Warning: Approved amount display is enabled, but there is no host response data.");
                                valuePropAudioCue = "Approved";
                                displayForms.Add(new FormPromptTextOverride("PROMPTLINE1", UppFormPrompts.APPROVED));
                            }
                        }
                        else
                        {
                            LogMessage(MsrLogLevel.Warning,
                                "Warning: Approved amount display is enabled, but there is no host response data.");
                            valuePropAudioCue = "Approved";
                            displayForms.Add(new FormPromptTextOverride("PROMPTLINE1", UppFormPrompts.APPROVED));
                        }
                    }
                }
                else
                {
                    valuePropAudioCue = "Approved";
                    displayForms.Add(new FormPromptTextOverride("PROMPTLINE1", UppFormPrompts.APPROVED));
                }

                // The multi-sensory chime is used only when a configuration exists for the card's
                // brand. If audio cues are enabled, the standard approved form and audio cue come
                // first, and CancelAudioCue runs before the chime form replaces them. The thread
                // then sleeps for chimeConfig.DisplayTime before the state changes.
                if (ConfigurationManager.MultiSensoryChimeConfiguration.TryGetValue(transactionContext.CardBrand,
                    out MultiSensoryChimeConfiguration chimeConfig))
                {
                    // Play audio
                    if (ConfigurationManager.AudioCuesEnabled)
                    {
                        DisplayForm("MSGTHICK.K3Z", displayForms.ToArray());
                        PlayAudioCue("Payment.Approved", "ENP021.OGG");
                        LogMessage(MsrLogLevel.Verbose,
                            "Waiting for audio cue to complete before playing multi-sensory chime");
                        CancelAudioCue();
                    }

                    DisplayForm(chimeConfig.ApprovedForm, displayForms.ToArray());
                    // The log divides the display time by 1000, so the logged seconds value
                    // depends on the type of DisplayTime.
                    LogMessage(MsrLogLevel.Debug4, "Displaying multi-sensory chime with {0} message {1} seconds",
                        valuePropAudioCue, chimeConfig.DisplayTime / 1000);
                    Thread.Sleep(chimeConfig.DisplayTime);
                }
                else
                {
                    // When signature capture follows, the approved message is held for 1000 ms
                    // instead of MessageDisplayDelayTime, so the signature prompt comes sooner. In
                    // that case the log reads 1 second.
                    var displayTimeOverride = transactionContext.CaptureSignatureOnDevice
                        ? 1000
                        : MessageDisplayDelayTime;
                    DisplayForm("MSGTHICK.K3Z", displayForms.ToArray());
                    PlayAudioCue("Payment.Approved", "ENP021.OGG");
                    LogMessage(MsrLogLevel.Debug4, "Displaying {0} message for {1} seconds", valuePropAudioCue,
                        displayTimeOverride / 1000);
                    // Thread.Sleep blocks the thread running this entry handler until the display
                    // time has passed. Only then is the next state set.
                    Thread.Sleep(displayTimeOverride);
                }

                // The next state depends only on CaptureSignatureOnDevice and not on the card
                // source.
                if (transactionContext.CaptureSignatureOnDevice)
                {
                    StateMachine.SetStateInDispatch(UppStateId.PaymentSignature);
                }
                else
                {
                    StateMachine.SetStateInDispatch(UppStateId.Idle);
                }
            }
            else
            {
                // Special case for incorrect PIN response - display invalid PIN, set state to Idle
                if (hostResponse != null && (hostResponse.AuthorizationResult == AuthorizationStatus.InvalidPin ||
                                             hostResponse.AuthorizationResult ==
                                             AuthorizationStatus.OnlineDeclineInvalidPIN))
                {
                    // The incorrect-PIN prompt is used only when a host response exists and its
                    // result is InvalidPin or OnlineDeclineInvalidPIN. Every other failure,
                    // including a failure with no host response, gets the generic decline below.
                    // Both paths play the decline cue and return to Idle.
                    PlayAudioCue("Payment.Declined", "ENP022.OGG");
                    DisplayMessageWithDelay(UppFormPrompts.INCORRECT_PIN, "Incorrect PIN");
                    StateMachine.SetStateInDispatch(UppStateId.Idle);
                    return;
                }

                PlayAudioCue("Payment.Declined", "ENP022.OGG");
                DisplayMessageWithDelay(UppFormPrompts.DECLINED, "Declined"); // Display Transaction Declined
                StateMachine.SetStateInDispatch(UppStateId.Idle);
            }
        }

        /// <summary>
        /// While the result is on screen, a card removal only clears IsEmvCardInserted and reports
        /// progress. The state is not changed here because OnEnterStateDisplayPaymentResult moves
        /// the machine on by itself.
        /// </summary>
        private void OnMessageReceivedDisplayPaymentResult(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.CardStatus)
            {
                var cardStatus = (CardStatusResponse) message;
                if (cardStatus.Status == CardStatusResponse.CardStatus.Removed)
                {
                    LogMessage(MsrLogLevel.Debug1, "EMV card removed");
                    OnProgressReport(MsrProgressReportStep.CardRemoved);
                    transactionContext.IsEmvCardInserted = false;
                }
                else
                {
                    LogMessage(MsrLogLevel.Debug1, "Unexpected card status: {0}", cardStatus.Status);
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Starts on-device signature capture for a payment. It plays the sign cue, reports the
        /// prompt step and sends a signature request with the prompt text 165 and the form
        /// SIGN.K3Z. It then waits for the device's signature reply.
        /// </summary>
        private void OnEnterStatePaymentSignature(UppTransactionContext transactionContext)
        {
            PlayAudioCue("Payment.Sign", "ENP165.OGG");
            OnProgressReport(MsrProgressReportStep.CaptureSignaturePrompt);
            CommManager.SendMessage(SignatureRequest.Serialize(ConfigurationManager.DeviceEncoding,
                165.ToString(), "SIGN.K3Z"));

            StateMachine.SetStateInDispatch(UppStateId.WaitForPaymentSignatureResponse);
        }

        private void OnMessageReceivedWaitingForPaymentSignatureResponse(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.Signature)
            {
                // OnSignatureCaptureMessage receives the block-collection state and
                // PaymentSignature as its two target states, so the flow can either go on to
                // collect blocks or go back to this capture state.
                OnSignatureCaptureMessage(transactionContext, (SignatureResponse) message,
                    UppStateId.WaitForPaymentSignatureBlocks, UppStateId.PaymentSignature);
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Signature blocks arrive as GetVariable responses. Each one is passed to
        /// OnSignatureCaptureBlockMessage, which adds it to SignatureData. Only when that call
        /// returns true and IsComplete is set is the payment-complete event sent with the
        /// serialized signature. Until then the state stays put and waits for more blocks.
        /// </summary>
        private void OnMessageReceivedWaitForPaymentSignatureBlocks(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.GetVariableRequest)
            {
                if (OnSignatureCaptureBlockMessage(transactionContext.SignatureData, (GetVariableResponse) message) &&
                    transactionContext.SignatureData.IsComplete)
                {
                    MsrOperationEventFields fields;
                    // The event builder depends on the card source. EMV cards use the EMV builder,
                    // which also needs ConfigurationManager, and all other sources use the swipe
                    // builder. Both receive false and the serialized signature.
                    if (transactionContext.CardData.CardSource.IsEmvCard())
                    {
                        fields = OperationEventUtils.BuildEmvPaymentCompleteEvent(transactionContext.CardData.CardSource,
                            GetCardTypeValue(transactionContext.PaymentType,
                                Utils.IsValidPinData(transactionContext.CardData.PinData),
                                transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                            transactionContext.PaymentOptions, transactionContext.CashbackAmount,
                            transactionContext.FallbackMode, transactionContext.CardData, false,
                            transactionContext.SignatureData.Serialize(), transactionContext.FormFactor,
                            ConfigurationManager);
                    }
                    else
                    {
                        fields = OperationEventUtils.BuildSwipePaymentCompleteEvent(
                            GetCardTypeValue(transactionContext.PaymentType,
                                Utils.IsValidPinData(transactionContext.CardData.PinData),
                                transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                            transactionContext.PaymentOptions, transactionContext.CashbackAmount,
                            transactionContext.FallbackMode, transactionContext.CardData, false,
                            transactionContext.SignatureData.Serialize(), transactionContext.FormFactor);
                    }

                    // The payment-complete event is raised through OnOperationEvent here, while
                    // the standalone signature-capture flow below uses PostAsyncEvent.
                    OnOperationEvent(fields);
                    StateMachine.SetStateInDispatch(UppStateId.Idle);
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Runs a standalone signature capture and needs CurrentOperation to be a
        /// UppSigCapOperation; otherwise it aborts with DriverError. If there are display lines,
        /// the line display is cleared once and each line is written to SCROLLING_LINE_DISPLAY in
        /// array order. A null or empty prompt falls back to 165, the same prompt used for payment
        /// signatures.
        /// </summary>
        private void OnEnterStateSigCapStart(UppTransactionContext transactionContext)
        {
            if (CurrentOperation is UppSigCapOperation)
            {
                PlayAudioCue("Payment.Sign", "ENP165.OGG");
                OnProgressReport(MsrProgressReportStep.CaptureSignaturePrompt);

                if (transactionContext.SigCapRequestData.DisplayLines != null &&
                    transactionContext.SigCapRequestData.DisplayLines.Length > 0)
                {
                    ClearLineDisplay();
                    foreach (var line in transactionContext.SigCapRequestData.DisplayLines)
                    {
                        ConfigurationManager.SetVariable(UppVariableId.SCROLLING_LINE_DISPLAY, line);
                    }
                }

                string prompt;
                if (!string.IsNullOrEmpty(transactionContext.SigCapRequestData.Prompt))
                {
                    prompt = transactionContext.SigCapRequestData.Prompt;
                }
                else
                {
                    prompt = 165.ToString();
                }

                CommManager.SendMessage(SignatureRequest.Serialize(ConfigurationManager.DeviceEncoding, prompt,
                    "SIGN.K3Z"));

                // The same signature request as in the payment flow is sent, but the machine moves
                // to the standalone wait state so that replies reach the standalone handlers.
                StateMachine.SetStateInDispatch(UppStateId.SigCapOpWaitForSignatureResponse);
            }
            else
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError,
                    "Incorrect state: Expected CurrentOperation to be a signature capture operation"));
            }
        }

        private void OnMessageReceivedSigCapOpWaitForSignatureResponse(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.Signature)
            {
                // SigCapOpStart is passed as the second target state, so this flow can return to
                // its own start state rather than the payment signature state.
                OnSignatureCaptureMessage(transactionContext, (SignatureResponse) message,
                    UppStateId.SigCapOpWaitForSignatureBlocks, UppStateId.SigCapOpStart);
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        private void OnMessageReceivedSigCapOpWaitForSignatureBlocks(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.GetVariableRequest)
            {
                // When the signature is complete, a SigCap SignatureData event with Success and
                // the Enter key is posted asynchronously and the machine goes to Idle. Incomplete
                // signatures keep the machine waiting for more blocks.
                if (OnSignatureCaptureBlockMessage(transactionContext.SignatureData, (GetVariableResponse) message) &&
                    transactionContext.SignatureData.IsComplete)
                {
                    // Send complete event and return to idle
                    var fields = new MsrOperationEventFields
                    {
                        OperationType = MsrOperationType.SigCap,
                        Key = MsrDeviceKeys.Enter,
                        Result = MsrOperationResult.Success,
                        SigCapData = transactionContext.SignatureData.Serialize(),
                        EventType = MsrEventType.SignatureData,
                        NotificationType = MsrEventNotificationType.Informational
                    };
                    CurrentOperation.PostAsyncEvent(fields);
                    StateMachine.SetStateInDispatch(UppStateId.Idle);
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Hands the start of the operation to CurrentUppUserInputOperation, which takes over from
        /// here. Without an active user-input operation the operation aborts with DriverError.
        /// </summary>
        private void OnEnterStateBeginUserInputOperation(UppTransactionContext transactionContext)
        {
            if (CurrentUppUserInputOperation != null)
            {
                CurrentUppUserInputOperation.BeginOperation(transactionContext);
            }
            else
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError,
                    "OnEnterStateBeginUserInputOperation called and there is no active user input operation"));
            }
        }

        /// <summary>
        /// Sends every message in this state to the active user-input operation. If none is set, it
        /// logs at Critical level and falls back to default handling.
        /// </summary>
        private void OnMessageReceivedWaitForUserInputResponse(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (CurrentUppUserInputOperation != null)
            {
                CurrentUppUserInputOperation.OnMessageReceived(transactionContext, message);
            }
            else
            {
                LogMessage(MsrLogLevel.Critical, "Message received when User Input operation is not set: {0}",
                    message.MessageId);
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Passes signature-block messages to the active user-input operation. With none set, it
        /// logs and falls back to default handling, as in the handler above.
        /// </summary>
        private void OnMessageReceivedWaitForUserInputSignatureBlocks(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (CurrentUppUserInputOperation != null)
            {
                CurrentUppUserInputOperation.OnMessageReceivedWaitingForSignatureBlock(transactionContext, message);
            }
            else
            {
                LogMessage(MsrLogLevel.Critical, "Message received when User Input operation is not set: {0}",
                    message.MessageId);
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// Starts a display operation only when CurrentOperation is a UppDisplayOperation. Any
        /// other operation type aborts with DriverError.
        /// </summary>
        private void OnEnterStateBeginUserDisplayOperation(UppTransactionContext transactionContext)
        {
            if (CurrentOperation is UppDisplayOperation operation)
            {
                operation.BeginOperation();
            }
            else
            {
                LogMessage(MsrLogLevel.Critical, "Entered RunDisplayOperation with wrong operation type set");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError,
                    "Invalid operation"));
            }
        }
        
        /// <summary>
        /// Enters abort. It first sends a cancel-transaction soft reset if
        /// SendTransactionCancelOnAbort is set. It then waits for card removal if IsEmvCardInserted
        /// is still set, and otherwise finishes at once. This depends on every card-removal handler
        /// clearing IsEmvCardInserted, so a card that is out is not waited for.
        /// </summary>
        private void OnEnterStateAbort(UppTransactionContext transactionContext)
        {
            if (transactionContext.SendTransactionCancelOnAbort)
            {
                LogMessage(MsrLogLevel.Verbose, "Sending transaction cancel soft reset to device");
                CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding,
                    SoftResetRequest.SoftResetType.CancelTransaction));
            }

            if (transactionContext.IsEmvCardInserted)
            {
                StateMachine.SetStateInDispatch(UppStateId.AbortWaitForCardRemoval);
            }
            else
            {
                CompleteAbort(transactionContext);
            }
        }

        /// <summary>
        /// Only payment operations show a closing message. A ChipDecline result selects the decline
        /// message, and any other result keeps the default. Every operation type ends in Idle.
        /// </summary>
        private void CompleteAbort(UppTransactionContext transactionContext)
        {
            if (CurrentOperation is IMsrPaymentOperation)
            {
                int displayMessage = 353; // THANK YOU messages
                if (transactionContext.OperationResult == MsrOperationResult.ChipDecline)
                {
                    displayMessage = 22; // DECLINED message
                }
                DisplayMessageWithDelay(displayMessage);
            }

            StateMachine.SetStateInDispatch(UppStateId.Idle);
        }

        /// <summary>
        /// Waits for card removal during an abort. Only a Removed status completes the abort. Other
        /// card statuses are logged as errors and the machine keeps waiting. EMV status messages
        /// are dropped quietly. All other messages are logged as warnings and, unlike most handlers
        /// here, are not passed to default handling.
        /// </summary>
        private void OnMessageReceivedAbortWaitForCardRemoval(UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId == UppMessageId.CardStatus)
            {
                var cardStatus = (CardStatusResponse) message;
                if (cardStatus.Status == CardStatusResponse.CardStatus.Removed)
                {
                    transactionContext.IsEmvCardInserted = false;
                    OnProgressReport(MsrProgressReportStep.CardRemoved);
                    LogMessage(MsrLogLevel.Debug1, "EMV card removed");
                    CompleteAbort(transactionContext);
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "Unexpected card status: {0}", cardStatus.Status);
                }
            }
            // Ignore EMV status messages
            else if (message.MessageId == UppMessageId.EmvStatus)
            {
                LogMessage(MsrLogLevel.Verbose, "Ignoring EMV status message during abort");
            }
            else
            {
                LogMessage(MsrLogLevel.Warning, "{0}: Unexpected message received: {1}", StateMachine.CurrentState,
                    message.MessageId);
            }
        }

        /// <summary>
        /// Starts contactless cashback selection through DoEmvCashbackState. It passes the state
        /// that waits for the selection reply and EmvSendHostAuthorizationRequest as the state
        /// after cashback.
        /// </summary>
        private void OnEnterStateContactlessSelectCashbackAmount(UppTransactionContext transactionContext)
        {
            DoEmvCashbackState(transactionContext, UppStateId.WaitForContactlessSelectCashbackAmountResponse,
                UppStateId.EmvSendHostAuthorizationRequest);
        }

        private void OnMessageReceivedWaitForContactlessSelectCashbackAmountResponse(
            UppTransactionContext transactionContext, UppMessage message)
        {
            // Passes the selection reply to DoCashbackSelection. It gives the state for entering a
            // custom amount and EmvSendHostAuthorizationRequest as the two possible next states,
            // so the three contactless cashback handlers form a chain that ends at the host
            // authorization request.
            DoCashbackSelection(transactionContext, message,
                UppStateId.WaitForContactlessEnterCashBackAmountResponse,
                UppStateId.EmvSendHostAuthorizationRequest);
        }

        private void OnMessageReceivedWaitForContactlessEnterCashBackAmountResponse(
            UppTransactionContext transactionContext, UppMessage message)
        {
            // Passes the amount-entry reply to DoEnterCashbackAmountResponse, with
            // EmvSendHostAuthorizationRequest as the state after the amount is entered.
            DoEnterCashbackAmountResponse(transactionContext, message, UppStateId.EmvSendHostAuthorizationRequest);
        }

    }
}
