using System;
using System.Collections.Generic;
using System.Linq;
using MsrLib;
using MsrLib.Events;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Barcode;
using RbaLib.Upp.Configuration;
using RbaLib.Upp.Enums;
using RbaLib.Upp.ManualEntry;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        #region Default OnMessageReceived/OnHostResponseReceived Handlers

        /// <summary>
        /// Default message received handler.  Used by other methods for common messages
        /// received in more than one state
        /// </summary>
        /// <param name="transactionContext"></param>
        /// <param name="message"></param>
        private void DefaultOnMessageReceived(UppTransactionContext transactionContext, UppMessage message)
        {
            // Shared fallback for message types that are valid in several states. Card removal, a
            // stray cancel press, EMV status and audio replies are absorbed here. Any other
            // message aborts the whole operation as a device error, so a state handler that
            // forwards a message it should own will end the transaction.
            LogMessage(MsrLogLevel.Debug4, "Processing {0} message in default handler", message.MessageId);

            if (message.MessageId == UppMessageId.CardStatus)
            {
                var cardStatusMessage = (CardStatusResponse)message;
                if (cardStatusMessage.Status == CardStatusResponse.CardStatus.Removed)
                {
                    // Clear the inserted flag before reporting progress, so anything that reads
                    // the context during the progress callback already sees the card as gone.
                    transactionContext.IsEmvCardInserted = false;

                    // Update the applications on the progress to display that they may remove the card.
                    OnProgressReport(MsrProgressReportStep.CardRemoved);

                    LogMessage(MsrLogLevel.Debug1, "EMV card removed");

                    // During a referral, card removal is the point at which the stored host
                    // response is shown again. Without host response data there is nothing to
                    // display, so the redisplay is skipped.
                    if (transactionContext.IsProcessingReferral && (null != transactionContext.HostResponseData))
                    {
                        DisplayReferralMessage(transactionContext.HostResponseData);
                    }
                }
                else
                {
                    // Any status other than Removed is only logged here and does not abort the
                    // operation.
                    LogMessage(MsrLogLevel.Debug1, "Unexpected card status: {0}", cardStatusMessage.Status);
                }
                return;
            }
            else if (message.MessageId == UppMessageId.FormEntryRequest)
            {
                var formEntry = (FormEntryResponse)message;
                // A successful form exit on function key 27 is a cancel press that reached a state
                // not waiting for it. It is dropped rather than aborting the transaction. Other
                // form entry responses fall through to the abort below.
                if ((formEntry.Status == FormEntryResponse.ExitType.Success) && (formEntry.KeyId == (char)FormEntryResponse.FunctionKeyPress.Cancel27))
                {
                    LogMessage(MsrLogLevel.Debug4, "{0}: Dropping unexpected cancel button press", StateMachine.CurrentState);
                    return;
                }
            }
            else if (message.MessageId == UppMessageId.EmvStatus)
            {
                // EMV status messages have their own handler and return early, so they never reach
                // the unhandled-message abort.
                HandleEmvStatusMessage(transactionContext, (EmvStatusResponse)message);
                return;
            }
            else if (message.MessageId == UppMessageId.AudioPlay)
            {
                var audioPlayResponse = (AudioPlayResponse)message;
                LogMessage(MsrLogLevel.Debug4, "Audio play response received: {0}", audioPlayResponse.Status);
                // Audio play replies only acknowledge playback and carry no transaction meaning,
                // so they are logged and ignored.
                return;
            }

            LogMessage(MsrLogLevel.Error, "Unhandled message {0} in state {1}", message.MessageId, StateMachine.CurrentState);
            // Reaching this line means the current state had no use for the message. The operation
            // is aborted as a device error with the state name and message id in the text.
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "{0}: Unexpected message received: {1}", StateMachine.CurrentState, message.MessageId));
        }

        /// <summary>
        /// Default message received handler.  Used by other methods for common messages
        /// received in more than one state
        /// </summary>
        /// <param name="transactionContext"></param>
        /// <param name="msg"></param>
        private void DefaultOnHostResponseReceived(UppTransactionContext transactionContext, PaymentAuthorizeResponseData msg)
        {
            LogMessage(MsrLogLevel.Error, "Unhandled host response");
            // No state that routes here expects a host authorization response, so one arriving is
            // treated as a device error and the operation is aborted.
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected host response received"));
        }

        #endregion

        #region Idle State

        /// <summary>
        /// Handle processing messages received while waiting for the message display event (error messages and
        /// OnProgressReport messages) to complete.
        /// </summary>
        /// <param name="transactionContext"></param>
        /// <param name="message"></param>
        private void OnMessageReceivedDuringMessageDisplay(UppTransactionContext transactionContext, UppMessage message)
        {
            // Form entry responses can arrive while a message is on screen because the display can
            // overlap a PIN request. Dropping them here keeps the default handler from aborting on
            // them. Everything else follows the default rules.
            if (message.MessageId == UppMessageId.FormEntryRequest)
            {
                //Since OnProgressReport display might overlap PIN request, which is the only
                //time one shows up to us currently, we'll ignore it
                LogMessage(MsrLogLevel.Debug4, "Ignoring form entry response message in state {0}", StateMachine.CurrentState);
                return;
            }

            DefaultOnMessageReceived(transactionContext, message);
        }

        /// <summary>
        /// Setup in state where driver is waiting for a new operation
        /// </summary>
        /// <param name="transactionContext"></param>
        private void OnEnterStateIdle(UppTransactionContext transactionContext)
        {
            // Stop the scan before powering off, so the scanner is not left with a scan running
            // when power is cut.
            if (_barcodeScanner.ScanRunning)
            {
                _barcodeScanner.StopScan();
            }
            if (_barcodeScanner.PoweredOn)
            {
                _barcodeScanner.PowerOff();
            }
            // On terminals with this compatibility flag, a cancel-transaction soft reset is sent
            // on every return to idle, so the language choice does not carry over to the next
            // transaction.
            if (Compatibility.EmvManualLanguageReset)
            {
                CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
            }

            // Mark the operation complete before restoring configuration and clearing the context.
            // The restore and default-file steps below depend on flags in the context, so they
            // must run before Reset clears those flags.
            SetOperationComplete();
            // Configuration saved to the device for this transaction is restored and the state
            // file deleted, so the next operation starts from the saved settings.
            if (transactionContext.ConfigurationStateStoredToDevice)
            {
                RestoreFromStateFileAndDelete();
            }
            if (transactionContext.EmvContactlessConfigSwapped)
            {
                ConfigurationManager.SetEmvContactlessFileToDefault();
            }

            // Reset last, because the checks above read flags that Reset clears.
            transactionContext.Reset();
        }

        /// <summary>
        /// Default message received handler while idle.  Not to be used during a transaction/specific state
        /// </summary>
        /// <param name="transactionContext"></param>
        /// <param name="message"></param>
        private void OnMessageReceivedIdle(UppTransactionContext transactionContext, UppMessage message)
        {
            // Outside a transaction, card removal is the only message acted on. Anything else is
            // logged and ignored rather than aborting, because no operation is running to abort.
            if (message.MessageId == UppMessageId.CardStatus)
            {
                var cardStatusMessage = (CardStatusResponse)message;
                if (cardStatusMessage.Status == CardStatusResponse.CardStatus.Removed)
                {
                    transactionContext.IsEmvCardInserted = false;

                    // Update the applications on the progress to display that they may remove the card.
                    OnProgressReport(MsrProgressReportStep.CardRemoved);

                    LogMessage(MsrLogLevel.Debug1, "EMV card removed");
                }
                else
                {
                    LogMessage(MsrLogLevel.Debug1, "Unexpected card status: {0}", cardStatusMessage.Status);
                }
                return;
            }

            LogMessage(MsrLogLevel.Error, "Ignoring message {0} in state {1}", message.MessageId, StateMachine.CurrentState);
        }
        #endregion

        #region Capture Card Read State

        /// <summary>
        /// State event triggered after the state machine has changed states to the 
        /// card read start card read step.  This state will start the card
        /// read processing for the capture card read transaction.
        /// </summary>
        /// <param name="transactionContext">The transaction context object.  This object
        /// holds all the specific data for the targeted transaction.</param>
        private void OnEnterStateCardReadStartCardRead(UppTransactionContext transactionContext)
        {
            // With encryption on, only the ON_GUARD type is accepted. Any other type aborts before
            // card data is reset or a read starts.
            if (ConfigurationManager.IsEncryptionEnabled && (ConfigurationManager.EncryptionType != UppEncryptionType.ON_GUARD))
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(
                    MsrOperationResult.DeviceError, "Unsupported encryption type: {0}", ConfigurationManager.EncryptionType));
                return;
            }

            // Clear card data from any earlier read so stale values cannot mix with the new read.
            transactionContext.CardData.Reset();

            // The caller's prompt and form name replace the defaults only when they are non-empty,
            // so an empty string keeps the default prompt and an empty form name.
            string prompt = GetPaymentCardReadPromptId(transactionContext);
            string formName = string.Empty;
            if (transactionContext.CardReadOptions != null)
            {
                if (!string.IsNullOrEmpty(transactionContext.CardReadOptions.Prompt))
                {
                    prompt = transactionContext.CardReadOptions.Prompt;
                }
                if (!string.IsNullOrEmpty(transactionContext.CardReadOptions.FormName))
                {
                    formName = transactionContext.CardReadOptions.FormName;
                }
            }

            // The state only advances when the read actually started. On a false result the state
            // is left unchanged.
            if (StartCardRead(prompt, formName, transactionContext.ActiveReaders, transactionContext))
            {
                StateMachine.SetStateInDispatch(UppStateId.CardReadWaitForCardReadResponse);
            }
        }

        #endregion

        #region Payment State

        /// <summary>
        /// State event triggered after the state machine has changed states to the 
        /// card read start card read step.  This state will start the card
        /// read processing for the payment transaction.
        /// </summary>
        /// <param name="transactionContext">The transaction context object.  This object
        /// holds all the specific data for the targeted transaction.</param>
        private void OnEnterStatePaymentStartCardRead(UppTransactionContext transactionContext)
        {
            // Same encryption check as card capture: with encryption on, any type other than
            // ON_GUARD aborts before a read starts.
            if (ConfigurationManager.IsEncryptionEnabled && (ConfigurationManager.EncryptionType != UppEncryptionType.ON_GUARD))
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(
                    MsrOperationResult.DeviceError, "Unsupported encryption type: {0}", ConfigurationManager.EncryptionType));
                return;
            }

            transactionContext.CardData.Reset();

            // Fallback to magstripe applies only when entry is not forced to keyed. It is
            // triggered once failed non-swipe attempts reach the configured limit, or the fallback
            // mode is brand-not-present. For example, with a limit of 3, the third failed attempt
            // switches the reader to magstripe.
            if (transactionContext.PaymentOptions.ForcedEntryMode != "keyed")
            {
                //Switch to mag if fallback threshold is crossed
                if (transactionContext.FailedNonSwipeAttempts >= ConfigurationManager.FallbackOnBadEmvReadLimit ||
                    transactionContext.FallbackMode == FallbackMode.BrandNotPresent)
                {
                    transactionContext.ActiveReaders = UppCardReader.Magstripe;
                }
            }

            // A required re-tap runs after the fallback check and overrides its result, so the
            // next read is contactless only, even after fallback set magstripe.
            if (transactionContext.RetapRequired)
            {
                transactionContext.ActiveReaders = UppCardReader.Contactless;
            }

            // Advance to the wait state only if the read was started.
            if (StartCardRead(GetPaymentCardReadPromptId(transactionContext), transactionContext.ActiveReaders, transactionContext))
            {
                StateMachine.SetStateInDispatch(UppStateId.PaymentWaitForCardReadResponse);
            }
        }

        /// <summary>
        /// Handles messages received in the wait for card read response state of 
        /// the payment transaction.
        /// </summary>
        /// <param name="transactionContext"></param>
        /// <param name="message"></param>
        private void OnMessageReceivedWaitingForCardReadResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.CardReadRequest)
            {
                OnCardRead(transactionContext, (CardReadResponse)message);
            }
            else if (message.MessageId == UppMessageId.DynamicManualEntryFlow)
            {
                // A dynamic manual entry request becomes an operation event for the application to
                // do a bin map lookup. The operation type reflects whether this is a payment or a
                // card capture. The answer returns through
                // OnManualEntryBinmapLookupEventCompleted, and the state is not changed here.
                LogMessage(MsrLogLevel.Debug4, "Received dynamic manual entry flow request, posting binmap lookup request to host");

                var dynamicManualEntryRequest = (DynamicManualEntryFlowRequest)message;
                var operationEventFields = OperationEventUtils.BuildDynamicManualEntryBinmapLookupEventFields(
                    transactionContext.RequestType == UppRequestType.Payment ?
                        MsrOperationType.Payment : MsrOperationType.CardRead, 
                    dynamicManualEntryRequest);

                // The callback state carries the context and the original request, so the
                // completion handler can resume this transaction with the same data.
                var eventCallbacks = new BinmapLookupEventCallbacks(CurrentOperation, logShim, 
                    new DynamicManualEntryBinmapLookupEventState(transactionContext, dynamicManualEntryRequest));
                eventCallbacks.EventComplete +=
                    (OnManualEntryBinmapLookupEventCompleted);
                operationEventFields.EventCallbacks = eventCallbacks;

                OnOperationEvent(operationEventFields);
            }
            // The device probably shouldn't send this message but we need to make sure if it's a (no)card (out of) status that we don't fail
            // the transaction
            else if (message.MessageId == UppMessageId.CardStatus)
            {
                var cardStatus = (CardStatusResponse) message;
                // Only an inserted-card status is handled here, reported as progress. Every other
                // status, including removal, goes to the default handler.
                if (cardStatus.Status == CardStatusResponse.CardStatus.Inserted)
                {
                    // Update the applications on the progress to display that the card is inserted.
                    OnProgressReport(MsrProgressReportStep.CardInserted);
                    LogMessage(MsrLogLevel.Debug1, "Card inserted into Self device");
                }
                else
                {
                    DefaultOnMessageReceived(transactionContext, message);
                }
            }
            else if (message.MessageId == UppMessageId.ContactlessMode)
            {
                // We need the serial number of the keycard for existing firmware implementations so we catch the
                // Keycard card read message here and make sure we got one before deciding what to do
                OnKeycardCardRead(transactionContext, (ContactlessModeRequest) message);
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }
        #endregion

        #region Select Language State

        /// <summary>
        /// State event triggered after the state machine has changed states to the 
        /// select language state.  This method checks if the device supports multiple
        /// languages.  If it does,then, it will display a new language selection form.  
        /// If not, then, it will go back to the payment start card read step.
        /// </summary>
        /// <param name="transactionContext">The transaction context object.  This object
        /// holds all the specific data for the targeted transaction.</param>
        private void OnEnterStateSelectLanguage(UppTransactionContext transactionContext)
        {
            // The form is shown when at least one language is configured. With none, the flow goes
            // straight on to the card read that matches the transaction type.
            if (ConfigurationManager.LanguageSupport.Count >= 1)
            {
                OnProgressReport(MsrProgressReportStep.LanguagePrompt);
                DisplaySelectLanguageForm(transactionContext);
                StateMachine.SetStateInDispatch(UppStateId.WaitForLanguageSelectionResponse);
            }
            else
            {
                LogMessage(MsrLogLevel.Warning, "Language selection requested, but the device does not support multiple languages");
                if(transactionContext.RequestType == UppRequestType.Payment)
                {
                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                } 
                else
                {
                    StateMachine.SetStateInDispatch(UppStateId.CardReadStartCardRead);
                }

            }
        }

        /// <summary>
        /// Handles messages received in the wait for language selection response state of 
        /// the payment transaction.
        /// </summary>
        /// <param name="transactionContext"></param>
        /// <param name="message"></param>
        private void OnMessagReceivedWaitingForLanguageSelectionResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.FormEntryRequest)
            {
                var formEntryResponse = (FormEntryResponse)message;
                var status = formEntryResponse.Status;
                // Any non-success form exit aborts as a driver error before the key is looked at.
                if (status != FormEntryResponse.ExitType.Success)
                {
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Error received from form entry request for language selection: {0}", status));
                    return;
                }

                // Key 0x1B is escape. Cancelling keeps the current language and still continues to
                // the card read, and the transaction is not aborted.
                if (formEntryResponse.KeyId == '\u001b')
                {
                    LogMessage(MsrLogLevel.Debug4, "User canceled language selection");
                }
                else if (formEntryResponse.KeyId != 0)
                {
                    // A non-zero key is stored as the language index, as the key character's text.
                    transactionContext.LanguageIndex = formEntryResponse.KeyId.ToString();
                }
                else
                {
                    // A zero key id falls back to the configured default language.
                    ConfigurationManager.ChangeCurrentLanguage(ConfigurationManager.LanguageSupport.Default);
                }

                // Move to start capture/payment card read.
                if (transactionContext.RequestType == UppRequestType.Payment)
                {
                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                }
                else
                {
                    StateMachine.SetStateInDispatch(UppStateId.CardReadStartCardRead);
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }
        #endregion

        #region Select Card Type State
        /// <summary>
        /// State event triggered after the state machine has changed states to the 
        /// select card type state.  If the card type is already known (credit required,
        /// forced card type, contactless MSD or keyed card), the state machine moves on
        /// without prompting.  Otherwise, if debit is supported, a card type selection
        /// form is displayed; if not, the transaction proceeds as credit.
        /// </summary>
        /// <param name="transactionContext">The transaction context object.  This object
        /// holds all the specific data for the targeted transaction.</param>
        private void OnEnterStateSelectCardType(UppTransactionContext transactionContext)
        {
            // Credit-required transactions skip card type choice and cashback and go straight to
            // amount confirmation.
            if (IsCreditRequiredTransaction(transactionContext))
            {
                LogMessage(MsrLogLevel.Debug4, "Transaction is credit required - setting card type to {0}", "credit");
                transactionContext.PaymentType = UppPaymentType.CREDIT;
                StateMachine.SetStateInDispatch(UppStateId.ConfirmAmount);
                return;
            }

            // Either an explicit CardType was specified or the card has only credit information,
            // advance the transaction without prompting the user for the card type
            transactionContext.PaymentType = Utils.GetForcedUppPaymentType(transactionContext.PaymentOptions.ForceCardType);
            // When the payment type is not forced, contactless MSD and keyed cards default to
            // credit without a prompt.
            if (transactionContext.PaymentType == UppPaymentType.UNKNOWN)
            {
                //Contactless MSD and keyed cards complete as credit if PaymentType was not set
                if (transactionContext.CardData.CardSource == UppCardSource.MsdContactless
                    || transactionContext.CardData.CardSource == UppCardSource.Keyed)
                {
                    transactionContext.PaymentType = UppPaymentType.CREDIT;
                }
            }
            if (transactionContext.PaymentType != UppPaymentType.UNKNOWN)
            {
                // Only swiped debit goes through the cashback step. Every other known type goes
                // straight to amount confirmation.
                if (transactionContext.CardData.CardSource == UppCardSource.MsdSwiped && transactionContext.PaymentType == UppPaymentType.DEBIT)
                {
                    //Debit Swipes - Go to Select Cashback
                    StateMachine.SetStateInDispatch(UppStateId.SelectCashBackAmount);
                }
                else
                {
                    StateMachine.SetStateInDispatch(UppStateId.ConfirmAmount);
                }

            }
            else if (ConfigurationManager.IsDebitSupported || ConfigurationManager.IsInteracEnabled)
            {
                OnProgressReport(MsrProgressReportStep.SelectCardTypePrompt);
                DisplaySelectCardTypeForm(transactionContext);
                StateMachine.SetStateInDispatch(UppStateId.WaitForCardTypeSelectionResponse);
            }
            else
            {
                // Manual credit
                transactionContext.PaymentType = UppPaymentType.CREDIT;
                StateMachine.SetStateInDispatch(UppStateId.ConfirmAmount);
            }
        }

        /// <summary>
        /// Maps the account form's keys: '4' is debit and '6' is credit, and either sets
        /// PaymentType on the context. Cancel key 27 returns Cancel, and any other key returns
        /// Unknown without changing PaymentType.
        /// </summary>
        private FormEntryAccountSelectionResults ParseAccountSelectionResult(
            UppTransactionContext transactionContext, FormEntryResponse formMsg)
        {
            if (formMsg.KeyId == '4')
            {
                // Debit
                transactionContext.PaymentType = UppPaymentType.DEBIT;
                LogMessage(MsrLogLevel.Verbose, "Selected: {0}", transactionContext.PaymentType.ToString());
                return FormEntryAccountSelectionResults.Debit;
            }
            else if (formMsg.KeyId == '6')
            {
                // Credit
                transactionContext.PaymentType = UppPaymentType.CREDIT;
                LogMessage(MsrLogLevel.Verbose, "Selected:{0}", transactionContext.PaymentType.ToString());
                return FormEntryAccountSelectionResults.Credit;
            }
            else if (formMsg.KeyId == (char)FormEntryResponse.FunctionKeyPress.Cancel27)
            {
                // User cancels selection
                LogMessage(MsrLogLevel.Debug1, "User pressed ESC to cancel the transaction");
                return FormEntryAccountSelectionResults.Cancel;
            }
            else
            {
                // We should never get to this state
                LogMessage(MsrLogLevel.Error, "Unsupported key press on debit/credit selection: {0}", formMsg.KeyId);
                return FormEntryAccountSelectionResults.Unknown;
            }
        }

        /// <summary>
        /// Handles the messages received while waiting for the merchant to select
        /// the account type.
        /// </summary>
        /// <param name="transactionContext">Current transaction context holding details about the 
        /// in progress uPP transaction</param>
        /// <param name="message">The message that stimulated the event call.</param>
        private void OnMessageReceivedWaitingForCardSelection(UppTransactionContext transactionContext, UppMessage message)
        {
            if (message.MessageId == UppMessageId.FormEntryRequest)
            {
                var formMsg = (FormEntryResponse)message;
                if (formMsg.Status != FormEntryResponse.ExitType.Success)
                {
                    LogMessage(MsrLogLevel.Error, "Error: Failure on card type selection: {0}", formMsg.Status);
                    AbortOperationInDispatch(
                        OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Card type selection failed"));
                    return;
                }

                var accountTypeResult = ParseAccountSelectionResult(transactionContext, formMsg);
                switch (accountTypeResult)
                {
                    case FormEntryAccountSelectionResults.Debit:
                        // Only purchase-mode debit may offer cashback. Other modes confirm the
                        // amount directly.
                        if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase)
                        {
                            StateMachine.SetStateInDispatch(UppStateId.SelectCashBackAmount);
                        }
                        else
                        {
                            StateMachine.SetStateInDispatch(UppStateId.ConfirmAmount);
                        }
                        break;
                    case FormEntryAccountSelectionResults.Credit:
                        // A credit choice with a nonzero preset cashback amount is rejected,
                        // because cashback is not allowed on credit. A null preset counts as zero.
                        if (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() != 0)
                        {
                            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, "Cashback not supported on credit call"));
                        }
                        else
                        {
                            StateMachine.SetStateInDispatch(UppStateId.ConfirmAmount);
                        }
                        break;
                    case FormEntryAccountSelectionResults.Cancel:
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.UserCancel, transactionContext.CardData, "Payment canceled"));
                        break;
                    default:
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Unsupported key press"));
                        break;
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }


        /// <summary>
        /// Handles the messages received while waiting for the merchant to select
        /// the account type.
        /// </summary>
        /// <param name="transactionContext">Current transaction context holding details about the 
        /// in progress uPP transaction</param>
        /// <param name="message">The message that stimulated the event call.</param>
        private void OnMessageReceivedWaitingForEmvCardSelection(UppTransactionContext transactionContext, UppMessage message)
        {

            if (message.MessageId == UppMessageId.FormEntryRequest)
            {
                var formMsg = (FormEntryResponse)message;
                if (formMsg.Status != FormEntryResponse.ExitType.Success)
                {
                    LogMessage(MsrLogLevel.Error, "Error: Failure on card type selection: {0}", formMsg.Status);
                    AbortOperationInDispatch(
                        OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Card type selection failed"));
                    return;
                }

                var accountTypeResult = ParseAccountSelectionResult(transactionContext, formMsg);
                switch (accountTypeResult)
                {
                    case FormEntryAccountSelectionResults.Debit:
                        // For EMV, the choice is sent to the terminal as the debit or credit AID
                        // held in the context, and the terminal continues the EMV flow.
                        CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(
                            ConfigurationManager.DeviceEncoding,
                            transactionContext.DebitAID));
                        break;
                    case FormEntryAccountSelectionResults.Credit:
                        CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(
                            ConfigurationManager.DeviceEncoding,
                            transactionContext.CreditAID));
                        break;
                    case FormEntryAccountSelectionResults.Cancel:
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.UserCancel, transactionContext.CardData, "Payment canceled"));
                        break;
                    default:
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Unsupported key press"));
                        break;
                }

                // This state change runs after every branch, including after an abort has been
                // queued.
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }
        #endregion

        #region Request Cashback State

        /// <summary>
        /// Enter-state wrapper that waits for the quick-select reply and then goes to amount
        /// confirmation.
        /// </summary>
        private void OnEnterStateCashback(UppTransactionContext transactionContext)
        {
            DoCashbackState(transactionContext, UppStateId.WaitForSelectCashbackAmountResponse, UppStateId.ConfirmAmount);
        }

        private void DoCashbackState(UppTransactionContext transactionContext, UppStateId waitForResponseState, UppStateId nextStepState)
        {
            // Swiped cards skip cashback entirely unless swipe cashback is enabled. A preset
            // cashback amount is not checked on this path.
            if (transactionContext.CardData.CardSource == UppCardSource.MsdSwiped
                && !ConfigurationManager.EnableSwipeCashback)
            {
                // Don't prompt for swiped card cash back unless requested - otherwise just skip the request cash back step
                StateMachine.SetStateInDispatch(nextStepState);
                return;
            }

            if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase
                && (ConfigurationManager.IsDebitSupported || ConfigurationManager.IsInteracEnabled)
                && transactionContext.PaymentType == UppPaymentType.DEBIT && ConfigurationManager.CashBackOptions.Enabled
                && !transactionContext.PaymentOptions.DisableCashback)
            {
                // A preset amount of zero or more skips the prompt. A null amount compares false
                // here, so it leads to the prompt.
                if (transactionContext.PaymentOptions.CashbackAmount >= 0)
                {
                    // Don't prompt for cashback if the option is already filled
                    StateMachine.SetStateInDispatch(nextStepState);
                    return;
                }

                OnProgressReport(MsrProgressReportStep.CashbackPrompt);
                DisplayCashbackForm(transactionContext);
                StateMachine.SetStateInDispatch(waitForResponseState);
            }
            else if (transactionContext.PaymentOptions.CashbackAmount > 0)
            {
                // A cashback amount was requested but the transaction is not eligible for cash back
                CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, "Attempted cashback when card is not eligible."));
            }
            else
            {
                // Transaction is not eligible for cash back, so skip over the cashback selection state
                StateMachine.SetStateInDispatch(nextStepState);
            }
        }
        #endregion

        #region Request Cashback Selection State

        private void OnMessageReceivedWaitingForSelectCashbackAmountResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            DoCashbackSelection(transactionContext, message, UppStateId.WaitForEnterCashBackAmountResponse, UppStateId.ConfirmAmount);
        }

        /// <summary>
        /// Converts minor units to major units using the currency exponent. For example, with
        /// exponent 2, 2000 becomes 20.00.
        /// </summary>
        private decimal GetCashbackAmountUsingCurrencyExponent(UppTransactionContext transactionContext, decimal originalAmount)
        {
            int currencyExponent = EmvUtilities.CurrencyExponent.Get(transactionContext, ConfigurationManager);
            decimal amount = originalAmount / PowersOf10.Get(currencyExponent);
            return amount;
        }

        private void DoCashbackSelection(UppTransactionContext transactionContext, UppMessage message, UppStateId waitForAmountState, UppStateId nextStepState)
        {
            if (message.MessageId == UppMessageId.FormEntryRequest)
            {
                var formMsg = (FormEntryResponse) message;
                if (formMsg.Status != FormEntryResponse.ExitType.Success)
                {
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData,
                        "Aborting due to error on cashback query: {0}", formMsg.Status));
                    return;
                }

                switch (formMsg.KeyId)
                {
                    // 'O' opens free amount entry. 'N' and the cancel key both continue without
                    // cashback, and cancel does not abort.
                    case 'O':
                    {
                        LogMessage(MsrLogLevel.Debug3, "Other cash back option selected");
                        DisplayCashbackEnterAmountForm();
                        StateMachine.SetStateInDispatch(waitForAmountState);
                        break;
                    }

                    case 'N':
                    {
                        LogMessage(MsrLogLevel.Verbose, "No cash back option selected");
                        StateMachine.SetStateInDispatch(nextStepState);
                        break;
                    }

                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    {
                        // Keys '1' to '4' select the quick-select options of the same number,
                        // which are configured in minor units.
                        int selection = int.Parse(formMsg.KeyId.ToString());
                        decimal cashbackAmount =
                            GetCashbackAmountUsingCurrencyExponent(transactionContext, (decimal) ConfigurationManager.CashBackOptions.GetQuickSelectOption(selection));
                        decimal MaxCashBack = GetCashbackAmountUsingCurrencyExponent(transactionContext, ConfigurationManager.CashBackOptions.MaxCashback);
                        // A quick option above the configured maximum is only logged as a warning.
                        // It is still applied.
                        if (cashbackAmount > MaxCashBack)
                        {
                            LogMessage(MsrLogLevel.Warning, "Selected cash back option {0} is greater than configured limit {1}", cashbackAmount, MaxCashBack);
                        }
                        LogMessage(MsrLogLevel.Verbose, "Cash back option {0}:{1} selected", formMsg.KeyId, cashbackAmount.ToString("c"));
                        CompleteCashbackSelection(transactionContext, cashbackAmount, nextStepState);
                        break;
                    }
                    
                    case (char)FormEntryResponse.FunctionKeyPress.Cancel27:
                    {
                        LogMessage(MsrLogLevel.Verbose, "Cancel button pressed, No cashback selected");
                        StateMachine.SetStateInDispatch(nextStepState);
                        break;
                    }

                    default:
                    {
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData,
                            "Unexpected key received from cashback form: {0}", formMsg.KeyId));
                        break;
                    }
                }

            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }

        /// <summary>
        /// A positive amount is stored on the context, and zero stores nothing. If the options
        /// already carried a nonzero preset cashback amount, the terminal transaction is cancelled
        /// and the operation aborted, so a preset amount and a chosen amount cannot both apply.
        /// </summary>
        private void CompleteCashbackSelection(UppTransactionContext transactionContext, decimal cashbackAmount, UppStateId nextStepState)
        {
            if (cashbackAmount > 0)
            {
                transactionContext.CashbackAmount = cashbackAmount;
            }

            if (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() != 0)
            {
                CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest,
                    "Error: Cashback request ({0}) was made while predefined cashback ({1}) was nonzero", cashbackAmount, transactionContext.PaymentOptions.CashbackAmount));
            }
            else
            {
                StateMachine.SetStateInDispatch(nextStepState);
            }
        }
        #endregion

        #region Request Cashback Amount State

        private void OnMessageReceivedWaitingEnterCashBackAmountResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            DoEnterCashbackAmountResponse(transactionContext, message, UppStateId.ConfirmAmount);
        }

        private void DoEnterCashbackAmountResponse(UppTransactionContext transactionContext, UppMessage message, UppStateId nextStep)
        {
            if (message.MessageId == UppMessageId.NumericInputRequest)
            {
                var numericInputResponse = (NumericInputResponse)message;
                switch (numericInputResponse.Status)
                {
                    case NumericAlphaInputResponse.ExitType.EnterPressed:
                    case NumericAlphaInputResponse.ExitType.ButtonPressed:
                        {
                            decimal cashbackAmount;
                            int cashbackInt;
                            // Non-numeric or empty input parses as 0, which means no cashback.
                            int.TryParse(numericInputResponse.InputData, out cashbackInt);
                            cashbackAmount = cashbackInt;

                            if (cashbackAmount > 0)
                            {
                                // With cents shown, the entry is in minor units and is scaled, so
                                // 2000 with exponent 2 becomes 20.00. With cents hidden, the entry
                                // is already whole units.
                                if (!ConfigurationManager.CashBackOptions.HideCents)
                                {
                                    cashbackAmount = GetCashbackAmountUsingCurrencyExponent(transactionContext, cashbackInt);
                                }
                            }
                            decimal MaxCashback = GetCashbackAmountUsingCurrencyExponent(transactionContext, ConfigurationManager.CashBackOptions.MaxCashback);

                            // Going over the limit shows the limit message and the entry form
                            // again, and the state stays the same so the customer can re-enter.
                            // For example, with a 10000 maximum and exponent 2, an entry of 15000
                            // (150.00) is rejected.
                            if (cashbackAmount > MaxCashback)
                            {
                                DisplayMessageWithDelay(UppFormPrompts.CASHBACK_LIMIT, "Cashback Limit");
                                DisplayCashbackEnterAmountForm();
                            }
                            else
                            {
                                CompleteCashbackSelection(transactionContext, cashbackAmount, nextStep);
                            }
                        }
                        break;
                    case NumericAlphaInputResponse.ExitType.Canceled:
                        // Cancelling the amount entry aborts the whole payment, unlike cancel on
                        // the quick-select form.
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "User canceled the payment"));
                        break;

                    case NumericAlphaInputResponse.ExitType.Declined:
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Device declined to display the enter cashback amount form"));
                        break;

                    default:
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Error received on numeric input: {0}", numericInputResponse.Status));
                        break;
                }
            }
            else
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
        }
        #endregion

        #region Request Amount State

        /// <summary>
        /// Handle entry into the confirm amount state for a non-EMV payment.
        /// </summary>
        /// <param name="transactionContext"></param>
        private void OnEnterStateConfirmAmount(UppTransactionContext transactionContext)
        {
            // Non-EMV confirmation goes on to authorization, with a PIN request as the alternative
            // next state.
            OnNonEmvPaymentEnterStateConfirmAmount(transactionContext, UppStateId.WaitForConfirmAmountResponse, UppStateId.AuthorizeNonEmvPayment, UppStateId.RequestPin);
        }
        #endregion
    }
}
