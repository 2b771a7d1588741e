/*
 * Turns reader callbacks during a card payment into changes on the device's shared TransactionData
 * and into follow-on calls on RoamMsrLibDevice. onResponse wraps HandleResponse, which maps a FAIL
 * response's error code to an AbortRead result; for any other response it stores a copy of the map
 * and dispatches on command and response type to application selection, fallback, EMV continue,
 * authorization, finalize, a card-removal wait or completion. onProgress maps each progress
 * message to a TransactionState, an ActiveReaders set and a user-facing progress step. The two
 * paths share state through TransactionData, so arrival order matters: COMPLETE_TRANSACTION sets
 * EmvContactWaitForCardRemoval, and DO_REMOVE_CARD needs that state before it posts CardRemoved.
 * PostProgressReport drops a step equal to the last one posted and can hold the calling thread.
 */
using MsrLib;
using MsrLib.Logging;
using LorroTra.Data.Transaction;
using melmelor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

// Summary:
//      Main handler for all responses to the reader while a payment
//      transaction is is progress.
//
// Description:
//      This class implements OnResponse to handle all possible
//      payment responses including EMV when that is supported.
//      It does this by setting the state on the TransactionData
//      instance of the current payment operation. The state
//      transition logic will then take appropriate action.
namespace LorroTra.Handlers
{
    public class TransactionResponseHandler : BaseResponseHandler
    {
        // The number of milliseconds to leave a progress report message on the PED display
        // Note that this only works when progress reports are being processed on a thread 
        // that is different from the thread doing the read since we are effectively sleeping
        // the read thread.
        private const int ProgressReportTimeoutDefault = 2000;

        /// <summary>
        /// Every decision goes through this device: it supplies the current TransactionData and
        /// operation, and it receives aborts, follow-on commands and progress reports.
        /// </summary>
        private RoamMsrLibDevice _device;

        /// <summary>
        /// Built with the device whose transaction it serves; the reference is kept for the
        /// handler's lifetime.
        /// </summary>
        internal TransactionResponseHandler(RoamMsrLibDevice device)
        {
            _device = device;
        }

        // Summary:
        //      Verifies that there is a transaction response in progress and handles it
        public override void onResponse(Dictionary<Parameter, object> responseMap)
        {
            // The trace line is written before any parsing, so a response that later fails to
            // parse still leaves a record.
            _device.Log(MsrLogLevel.Trace, "TransactionResponseHandler.onResponse called");

            // Any exception from HandleResponse, such as a missing ResponseCode key or a command
            // string Enum.Parse cannot match, is logged at Error level and not rethrown; the
            // callback returns normally and the signal set at the end of HandleResponse is
            // skipped.
            try
            {
                HandleResponse(responseMap);
            }
            catch(Exception ex)
            {
                _device.Log(MsrLogLevel.Error, $"Exception thrown handling transaction response: {ex}");
            }
        }

        private void HandleResponse(Dictionary<Parameter, object> responseMap)
        {
            // Fetched once per response; every change below goes to this shared instance, which
            // onProgress also reads and writes between responses.
            TransactionData transactionData = _device.GetTransactionData();

            // The Dictionary indexer throws KeyNotFoundException when ResponseCode is absent, and
            // that exception ends up in onResponse's catch.
            ResponseCode responseCode = RUAResponseCodes.getResponseCodeFromString(responseMap[Parameter.ResponseCode].ToString());

            // The codes are compared by their enum name text, so only a code named FAIL takes the
            // error branch and every other code goes to the success path.
            if (responseCode.ToString() == ResponseCode.FAIL.ToString())
            {
                // UNKNOWN is kept when the map has no ErrorCode or its text does not parse; it
                // lands in the default case and aborts with DeviceError and the reason
                // "Transaction Response Handler received error code: UNKNOWN".
                ErrorCode ec = ErrorCode.UNKNOWN;

                string errorMessage = string.Empty;
                if (responseMap.ContainsKey(Parameter.ErrorCode))
                {
                    string ecString = responseMap[Parameter.ErrorCode].ToString();
                    try
                    {
                        // Enum.Parse here is case-sensitive and accepts a member name or a numeric
                        // string; any other text throws ArgumentException, which is logged and
                        // leaves ec at UNKNOWN.
                        ec = (ErrorCode)Enum.Parse(typeof(ErrorCode), ecString);
                    }
                    catch (Exception ex)
                    {
                        _device.Log(MsrLogLevel.Error, "Roam Error Code Parse Failure: " + ex.Message);
                    }
                }

                // Each known error maps to one MsrOperationResult for AbortRead, and the message
                // text becomes the abort reason.
                switch (ec)
                {
                    case ErrorCode.USER_REMOVED_CARD:
                        errorMessage = "User removed card.";
                        _device.Log(MsrLogLevel.Trace, errorMessage);
                        // The read is aborted first, then CardInserted is cleared; the flag
                        // matters later because COMPLETE_TRANSACTION and FINALIZE_TRANSACTION use
                        // it to decide on a removal wait, and onProgress uses it to filter removal
                        // messages.
                        _device.AbortRead(MsrOperationResult.Aborted, errorMessage);
                        transactionData.CardInserted = false;
                        break;

                    case ErrorCode.CARD_READ_FAILURE:
                        errorMessage = "Card Read General Error.";
                        // ReadError is shared with READER_NOT_AVAILABLE, so callers see the same
                        // result for both and only the reason text tells them apart.
                        _device.AbortRead(MsrOperationResult.ReadError, errorMessage);
                        break;

                    case ErrorCode.READER_OPERATION_ABORTED:
                        errorMessage = "Operation Aborted.";
                        _device.Log(MsrLogLevel.Trace, errorMessage);
                        // An abort on the reader side is reported as UserCancel; the Aborted
                        // result is used only for USER_REMOVED_CARD.
                        _device.AbortRead(MsrOperationResult.UserCancel, errorMessage);
                        break;

                    case ErrorCode.READER_NOT_AVAILABLE:
                        errorMessage = "Reader not available.";
                        _device.Log(MsrLogLevel.Trace, errorMessage);
                        _device.AbortRead(MsrOperationResult.ReadError, errorMessage);
                        break;

                    case ErrorCode.USER_TIMEOUT:
                        errorMessage = "User timed out.";
                        _device.Log(MsrLogLevel.Trace, errorMessage);
                        // UserTimeout keeps a cardholder timeout separate from the device-failure
                        // results.
                        _device.AbortRead(MsrOperationResult.UserTimeout, errorMessage);
                        break;

                    case ErrorCode.READER_NOT_CONNECTED:
                        errorMessage = "Card Reader Not Connected";
                        _device.Log(MsrLogLevel.Trace, errorMessage);
                        _device.AbortRead(MsrOperationResult.DeviceRemoved, errorMessage);

                        // The device detach action will also tear down the current operation, but
                        // we want to also abort the read which we do above by calling AbortRead.
                        _device.Detach();
                        break;

                    default:
                        // Any other parsed code, as well as UNKNOWN, aborts with DeviceError and
                        // carries the code name in the reason.
                        _device.AbortRead(MsrOperationResult.DeviceError, string.Format("Transaction Response Handler received error code: {0}", ec));
                        break;
                }

                // A FAIL response returns here, so the _responseSignal.Set at the end of this
                // method runs only for non-FAIL responses that do not throw.
                return;
            }
            else
            {
                // Log the response for debugging
                LogResponse(responseMap);

                // This parameter will be present for even pending responses
                if (responseMap.ContainsKey(Parameter.CommandCode))
                {
                    string commandString = responseMap[Parameter.CommandCode].ToString();
                    // Enum.Parse throws on a command name it does not know; the exception reaches
                    // onResponse's catch, so no map is stored, the default-case abort below is not
                    // reached and the signal is not set.
                    Command command = (Command)Enum.Parse(typeof(Command), commandString);

                    if (responseMap.ContainsKey(Parameter.ResponseCode))
                    {
                        // Mark that we have received a non-error response
                        transactionData.ResponseMap = new Dictionary<Parameter, object>(responseMap);

                        // The dispatch runs after the copy above is stored, so every command
                        // handled here, including one that falls to the default abort, leaves its
                        // response map on TransactionData.
                        switch (command)
                        {
                            case Command.CTLS_START_TRANSACTION:
                            case Command.START_TRANSACTION:
                                // This is set for both start commands before the response type is
                                // read, so it stays true even when no case below matches.
                                transactionData.EmvTransactionStarted = true;

                                string responseTypeString = responseMap[Parameter.ResponseType].ToString();
                                // ResponseType is read with the indexer and parsed strictly; a
                                // start response without it, or with an unknown name, throws into
                                // onResponse's catch.
                                ResponseType responseType = (ResponseType)Enum.Parse(typeof(ResponseType), responseTypeString);

                                PaymentOptions paymentOptions = transactionData.PaymentOptions;
                                PaymentState paymentState = transactionData.PaymentState;

                                // There is no default case: any other response type only records
                                // EmvTransactionStarted and the response map, then reaches the
                                // signal.
                                switch (responseType)
                                {
                                    case ResponseType.SELECT_APPLICATION_ID:
                                        List<ApplicationIdentifier> appIdList = new List<ApplicationIdentifier>();
                                        // The loop visits every entry, but only the
                                        // ApplicationIdentifierList key adds anything; because
                                        // Dictionary keys are unique, the result is a copy of that
                                        // one list, or empty when the key is missing.
                                        foreach (KeyValuePair<Parameter, object> pair in responseMap)
                                        {
                                            if (pair.Key == Parameter.ApplicationIdentifierList)
                                            {
                                                foreach (ApplicationIdentifier appId in (List<ApplicationIdentifier>)pair.Value)
                                                {
                                                    appIdList.Add(appId);
                                                }
                                            }
                                        }

                                        // With an empty list no selection call is made; otherwise
                                        // the list and this handler are passed to the device so
                                        // the selection can be answered.
                                        if (appIdList.Any())
                                        {
                                            _device.SelectApplicationIdentifierMethod(appIdList, this);
                                        }

                                        break;

                                    case ResponseType.SWIPE_PENDING:
                                        MsrDeviceDriverBase.MsrDeviceOperationBase operation = _device.GetCurrentOperation();
                                        paymentState.CardEntryMode = CardEntryMode.swiped;
                                        // The state, the entry mode and the CardSwiped report are
                                        // all set before the abort check, so they are recorded
                                        // even when the operation is gone or aborting.
                                        transactionData.State = TransactionState.SwipeCardRead;
                                        PostProgressReport(MsrProgressReportStep.CardSwiped, transactionData);

                                        // If the operation has already been completed (e.g. abort was called)
                                        if (operation == null || operation.IsAborted || operation.IsAbortPending)
                                        {
                                            return;
                                        }

                                        // There are three follow-ons in priority order: a
                                        // card-read operation completes directly; otherwise
                                        // EnableCardReadEvent defers fallback processing by
                                        // passing DoFallbackProcessing as the event's
                                        // FollowOnCall; otherwise fallback runs at once.
                                        if (operation is IMsrCardReadOperation)
                                        {
                                            // The event wasn't enabled, so do the follow on call automatically
                                            _device.CompleteCardReadOperation();
                                        }
                                        else if (paymentOptions.EnableCardReadEvent)
                                        {
                                            _device.RaisePaymentCardReadEvent_Fallback(new RoamMsrLibDevice.FollowOnCall(_device.DoFallbackProcessing));
                                        }
                                        else
                                        {
                                            _device.DoFallbackProcessing();
                                        }

                                        break;
                                    case ResponseType.STEP1_CHIP_PENDING:
                                        paymentState.CardEntryMode = CardEntryMode.icc;
                                        // CardEntryMode is set to icc before this check, so it is
                                        // recorded even when an aborted operation is torn down
                                        // instead of continuing the EMV flow.
                                        if (_device.GetCurrentOperation().IsAborted)
                                        {
                                            _device.TearDownPaymentOperation(true);
                                        }
                                        else
                                        {
    
                                            // This is the same event-or-direct choice as the swipe
                                            // path, with SendContinueEmvMessage as the follow-on;
                                            // no IMsrCardReadOperation check is made on this path.
                                            if (paymentOptions.EnableCardReadEvent)
                                            {
                                                _device.RaisePaymentCardReadEvent(new RoamMsrLibDevice.FollowOnCall(_device.SendContinueEmvMessage));
                                            }
                                            else
                                            {
                                                _device.SendContinueEmvMessage();
                                            }
                                        }


                                        break;

                                    case ResponseType.CHIP_DECLINE_CONTACT:
                                        paymentState.CardEntryMode = CardEntryMode.icc;
                                        // After a contact chip decline only Purchase goes on to
                                        // authorization; any other PaymentMode aborts with
                                        // UnsupportedEntryMode and the reason "Gen1 Chip Decline".
                                        if (transactionData.PaymentOptions.PaymentMode == PaymentMode.Purchase)
                                        {
                                            if (paymentOptions.EnableCardReadEvent)
                                            {
                                                _device.RaisePaymentCardReadEvent(new RoamMsrLibDevice.FollowOnCall(_device.DoAuthorization));
                                            }
                                            else
                                            {
                                                _device.DoAuthorization();
                                            }
                                        }
                                        else
                                        {
                                            _device.AbortRead(MsrOperationResult.UnsupportedEntryMode, "Gen1 Chip Decline");
                                        }
                                        break;

                                    case ResponseType.CTLS_AUTH_CONFIRM:
                                        // EmvContactlessCardRead is the state that onProgress
                                        // checks on CARD_BAD_READ, so a later bad read goes to
                                        // EmvContactlessBadRead instead of the swipe state.
                                        transactionData.State = TransactionState.EmvContactlessCardRead;
                                        paymentState.CardEntryMode = CardEntryMode.ricc;

                                        PostProgressReport(MsrProgressReportStep.CardTapped, transactionData);

                                        // As with STEP1_CHIP_PENDING, an aborted operation is torn
                                        // down; otherwise authorization runs directly or as the
                                        // card-read event's follow-on.
                                        if (_device.GetCurrentOperation().IsAborted)
                                        {
                                            _device.TearDownPaymentOperation(true);
                                        }
                                        else
                                        {
                                            if (paymentOptions.EnableCardReadEvent)
                                            {
                                                _device.RaisePaymentCardReadEvent(new RoamMsrLibDevice.FollowOnCall(_device.DoAuthorization));
                                            }
                                            else
                                            {
                                                _device.DoAuthorization();
                                            }
                                        }
                                        break;
                                }
                                break;

                            case Command.CONTINUE_TRANSACTION:
                                // ResponseType is compared by name text here rather than parsed,
                                // so an unexpected type neither throws nor matches, and the
                                // command leaves the state unchanged.
                                if (responseMap[Parameter.ResponseType].ToString() == ResponseType.APPROVED.ToString())
                                {
                                    if (transactionData.PaymentOptions.PaymentMode == PaymentMode.Purchase)
                                    {
                                        _device.DoAuthorization();

                                        // Our authorization pipeline has two parts: 
                                        // 1: We send the STEP2 continue
                                        // 2: We issue a DoFinalize
                                        // The Step2 continue will handle product requests (requests from the reader to show something on the PED)
                                        // These will throw MsrCardRemovalException
                                        // The DoFinalize can also throw an MsrCardRemovalException
                                        // All of these will cause the current operation to tear down properly and also send
                                        // a DO_CLEAN_UP message to the reader in case it was left in an unexpected state.
                                        // I am going to force the state change to EmvContactWaitForCardRemoval here because setting the state
                                        // in HandleProductRequest() in the Response Data Manager was not happening. I suspect that
                                        // this is because after STEP2 is called it can take a while for the result to come back.
                                        if (transactionData.State == TransactionState.EmvContactCardInserted)
                                        {
                                            transactionData.State = TransactionState.EmvContactWaitForCardRemoval;
                                        }
                                    }
                                    else
                                    {
                                        // Modes other than Purchase abort, but the state still
                                        // moves to the removal wait, so a following DO_REMOVE_CARD
                                        // is accepted rather than logged as unexpected.
                                        _device.AbortRead(MsrOperationResult.UnsupportedEntryMode, "Gen1 Chip Decline");
                                        if (transactionData.State == TransactionState.EmvContactCardInserted)
                                        {
                                            transactionData.State = TransactionState.EmvContactWaitForCardRemoval;
                                        }
                                    }
                                }
                                else if (responseMap[Parameter.ResponseType].ToString() == ResponseType.PENDING.ToString()) // PENDING_AUTH_APPROVED
                                {
                                    // Authorization also runs on PENDING; the state stays as it
                                    // is, so a DO_REMOVE_CARD that arrives while it is still
                                    // EmvContactCardInserted is logged as unexpected.
                                    _device.DoAuthorization();
                                    // We are intentionally not setting transactionData.State = TransactionState.EmvContactWaitForCardRemoval here
                                    // because ProgressMessage DO_REMOVE_CARD can come in before STEP4_CHIP_COMPLETE where this is intended to kick in
                                }

                                break;

                            case Command.COMPLETE_TRANSACTION:
                                // Only an inserted card moves to the removal wait; DoFinalize runs
                                // in both cases, and FINALIZE_TRANSACTION below branches on the
                                // same CardInserted flag.
                                if (transactionData.CardInserted)
                                {
                                    transactionData.State = TransactionState.EmvContactWaitForCardRemoval;
                                }

                                _device.DoFinalize();
                                break;

                            case Command.FINALIZE_TRANSACTION:
                                if (transactionData.CardInserted)
                                {
                                    // While a card is still inserted, the wait-for-removal command
                                    // waits for its removal; its reply then reaches the
                                    // READER_CANCEL_TRANSACTION case, which finishes the
                                    // operation.
                                    _device.SendTransactionCommand(Command.WaitForCardRemoval, null);
                                }
                                else
                                {
                                    // With no card inserted there is nothing to wait for, so the
                                    // operation completes at once.
                                    _device.CompleteOperation();
                                }
                                break;

                            case Command.READER_CANCEL_TRANSACTION:
                                // This ends the removal wait started in FINALIZE_TRANSACTION and
                                // hands completion to the device.
                                _device.OnCardRemovalComplete();
                                break;

                            default:
                                _device.AbortRead(MsrOperationResult.DeviceError, string.Format("Transaction Response Handler received unknown command response: {0}", command));
                                break;
                        }
                    }
                }
                
            }

            // Note: TransactionResponseHandler can also receive ALL possible device responses including logging levels
            // This will be signaled even for Device.Info messages. There may be a race condition to be aware of here.
            _responseSignal.Set();
        }

        // Summary:
        //      This class implements OnProgress to handle all possible
        //      payment progress messages
        // Description:
        //      This class implements OnProgress to handle all possible
        //      payment responses including EMV when that is supported.
        //      The pattern for progress messages is that they communicate
        //      useful information about the state of the device following
        //      a response.
        public override void onProgress(ProgressMessage progressMsg, string additionalMsg)
        {
            // When the device has no TransactionData a fresh instance is used instead; it is not
            // stored, so the state and flag changes below are lost after this call, and duplicate
            // suppression starts again each time.
            TransactionData transactionData = _device.GetTransactionData() != null ? _device.GetTransactionData() : new TransactionData();

            // There is no default case: messages not listed change nothing and are only logged at
            // the end.
            switch (progressMsg)
            {
                case ProgressMessage.DO_INSERT_CARD:

                    // The report is posted before CardInserted is set; CardReadFailed is then
                    // cleared so an earlier bad read does not carry over, and
                    // EmvContactCardInserted becomes the state that CONTINUE_TRANSACTION and
                    // CARD_BAD_READ both test.
                    PostProgressReport(MsrProgressReportStep.CardInserted, transactionData);

                    transactionData.CardInserted = true;
                    transactionData.CardReadFailed = false;
                    transactionData.State = TransactionState.EmvContactCardInserted;
                    break;

                case ProgressMessage.CARD_BAD_READ:
                case ProgressMessage.CTLS_CARD_BAD_READ:
                    PostProgressReport(MsrProgressReportStep.CardReadError, transactionData);

                    transactionData.CardReadFailed = true;
                    transactionData.FallbackTriggered = true;

                    // The target state depends on where the read happened: EmvContactCardInserted
                    // becomes EmvContactBadReadWaitForCardRemoval, EmvContactlessCardRead becomes
                    // EmvContactlessBadRead, and any other state, such as
                    // WaitingForCardReadResponse, becomes SwipeBadRead.
                    if (transactionData.State == TransactionState.EmvContactCardInserted)
                    {
                        // On a contact card bad read, the PED is waiting for 
                        // the card to be removed before returning as bad read response.
                        // So, send the remove card command here
                        transactionData.State = TransactionState.EmvContactBadReadWaitForCardRemoval;
                    }
                    else if (transactionData.State == TransactionState.EmvContactlessCardRead)
                    {
                        // On EMV contactless bad read, we just abort the read like we do for other contactless failures.
                        transactionData.State = TransactionState.EmvContactlessBadRead;
                    }
                    else
                    {
                        // For swipe, do fallback processing in the response as that flow goes through the response handling state machine.
                        transactionData.State = TransactionState.SwipeBadRead;
                    }

                    break;

                case ProgressMessage.CARD_TIMEOUT:
                    // CardInserted is cleared on every timeout; only the bad-read removal state
                    // and the fallback swipe state go on to re-prompt.
                    transactionData.CardInserted = false;

                    // The prompt follows ActiveReaders; after ICC_UNKNOWN_AID has set it to Swipe,
                    // for example, the report is WaitingForCardSwipe.
                    if (transactionData.State == TransactionState.EmvContactBadReadWaitForCardRemoval || transactionData.State == TransactionState.WaitForFallbackSwipeRead)
                    {
                        // This is the failure count exceeded case here
                        PostProgressReport(GetProgressReportForCardReader(transactionData.ActiveReaders), transactionData);

                        // This state transition is necessary because otherwise we do not eat the transaction response status and stop processing correctly.
                        transactionData.State = TransactionState.WaitingForCardReadResponse;
                    }
                    break;

                case ProgressMessage.CARD_INSERT_SWIPE_FAILURE_LIMIT_EXCEEDED:
                case ProgressMessage.USE_CHIP_READER:
                case ProgressMessage.USE_SWIPE_READER:
                    // Only WaitingForCardReadResponse is changed; the failure-limit report and
                    // CardReadFailed apply in every state.
                    if (transactionData.State == TransactionState.WaitingForCardReadResponse)
                    {
                        // This causes the card bad read case to get hit
                        // Setting this state will allow us to eat the incoming transaction response status without processing it.
                        transactionData.State = TransactionState.EmvContactBadReadWaitForCardRemoval;
                    }

                    PostProgressReport(MsrProgressReportStep.InsertSwipeFailureLimitExceeded, transactionData);
                    transactionData.CardReadFailed = true;
                    break;

                case ProgressMessage.ICC_UNKNOWN_AID:
                    // With a contact card inserted the handler waits for ICC_ERROR; in any other
                    // state it switches at once to a fallback swipe.
                    if (transactionData.State == TransactionState.EmvContactCardInserted)
                    {
                        // If ICC_UNKNOWN_AID is received continue waiting for ProgressMessage.ICC_ERROR
                        transactionData.State = TransactionState.EmvContactWaitForUnknownAid;

                        // Development Note:
                        // The next progress message to arrive will be ICC_ERROR
                    }
                    else
                    {
                        // The fallback path posts its report first, then sets FallbackTriggered,
                        // the WaitForFallbackSwipeRead state that CARD_TIMEOUT checks, and Swipe
                        // as the only active reader.
                        PostProgressReport(MsrProgressReportStep.FallbackSwipe, transactionData);
                        // Fallback to magstripe
                        transactionData.FallbackTriggered = true;
                        transactionData.State = TransactionState.WaitForFallbackSwipeRead;
                        transactionData.ActiveReaders = RoamCardReader.Swipe;
                    }

                    break;

                case ProgressMessage.SWIPE_REQUIRED:
                    // Unlike the ICC_UNKNOWN_AID fallback, this one also clears CardInserted and
                    // holds the thread for ProgressReportTimeoutDefault after reporting.
                    PostProgressReport(MsrProgressReportStep.FallbackSwipe, transactionData, ProgressReportTimeoutDefault);

                    transactionData.CardInserted = false;
                    transactionData.FallbackTriggered = true;

                    transactionData.State = TransactionState.WaitForFallbackSwipeRead;
                    transactionData.ActiveReaders = RoamCardReader.Swipe;
                    break;

                case ProgressMessage.SWIPE_REQUIRED_BAD_READ:
                    // SwipeBadReadReswipe is set by CTLS_SWIPE_PENDING; in that state a bad swipe
                    // re-prompts with the current readers and goes back to waiting, and in any
                    // other state it records SwipeBadRead.
                    if (transactionData.State == TransactionState.SwipeBadReadReswipe)
                    {
                        PostProgressReport(GetProgressReportForCardReader(transactionData.ActiveReaders), transactionData);
                        transactionData.State = TransactionState.WaitingForCardReadResponse;
                    }
                    else
                    {
                        transactionData.State = TransactionState.SwipeBadRead;
                    }

                    break;

                case ProgressMessage.CTLS_CARD_BAD_READ_TRY_ANOTHER_INTERFACE:
                    // The state is set whatever the current one is, unlike CARD_BAD_READ, and the
                    // report then holds the thread unless the same step was the last one posted.
                    transactionData.State = TransactionState.EmvContactlessBadRead;
                    PostProgressReport(MsrProgressReportStep.ErrorReadingContactlessCard, transactionData, ProgressReportTimeoutDefault);

                    break;

                case ProgressMessage.DO_REMOVE_CARD:
                    // EmvContactWaitForCardRemoval is set in HandleResponse by
                    // CONTINUE_TRANSACTION and COMPLETE_TRANSACTION; moving on to
                    // EmvContactRemoveCardAlreadySent makes a repeat of this message a logged
                    // no-op.
                    if (transactionData.State == TransactionState.EmvContactWaitForCardRemoval)
                    {
                        transactionData.State = TransactionState.EmvContactRemoveCardAlreadySent;
                        PostProgressReport(MsrProgressReportStep.CardRemoved, transactionData);
                    }
                    else if (transactionData.State == TransactionState.EmvContactRemoveCardAlreadySent)
                    {
                        // I saw an instance of this come in twice on RBA, so we just log and continue here.
                        _device.Log(MsrLogLevel.Trace, $"Ignoring duplicate {progressMsg} progress report");
                    }
                    else
                    {
                        _device.Log(MsrLogLevel.Trace, $"Ignoring unexpected {progressMsg} progress report");
                    }

                    break;

                case ProgressMessage.REMOVE_CARD:

                case ProgressMessage.REMOVE_CARD_FOR_REFUND:
                case ProgressMessage.REMOVE_CARD_FOR_VOID:

                case ProgressMessage.DO_SUCCESS_WITH_SIGN_CARDHOLDER:
                case ProgressMessage.DO_SUCCESS_WITH_SIGN_MERCHANT:
                case ProgressMessage.DO_SUCCESS_WITH_SCREEN:

                case ProgressMessage.DO_REFUND_DONE_REMOVE_CARD:
                case ProgressMessage.DO_VOID_DONE_REMOVE_CARD:

                case ProgressMessage.ICC_CARD_DECLINED:
                case ProgressMessage.DO_DECLINE_REMOVE_CARD:

                    // These are only applies to scenarios for which a card is inserted.
                    // For swipe, we should just ignore the message.
                    // Note that with RBA firmware there is a race condition in which we can see these messages come after
                    // the remove card message, so they are not an indication of a card being picked up.
                    if (transactionData.CardInserted)
                    {
                        // Because PostProgressReport drops a step equal to the last one, a
                        // CardRemoved already posted by DO_REMOVE_CARD is not posted again here
                        // unless another step came in between.
                        PostProgressReport(MsrProgressReportStep.CardRemoved, transactionData);
                    }
                    else
                    {
                        _device.Log(MsrLogLevel.Trace, $"Ignoring {progressMsg} progress report because a card is not inserted");
                    }
                    break;

                case ProgressMessage.PROCESSING_PAYMENT:
                    // This message posts the same step as the contactless read error and holds the
                    // thread for ProgressReportTimeoutDefault.
                    PostProgressReport(MsrProgressReportStep.ErrorReadingContactlessCard, transactionData, ProgressReportTimeoutDefault);
                    break;

                case ProgressMessage.FIRMWARE_UPDATED:

                case ProgressMessage.PED_RESET:
                    // FIRMWARE_UPDATED falls through to the same ReaderReset report.
                    PostProgressReport(MsrProgressReportStep.ReaderReset, transactionData);
                    break;

                case ProgressMessage.CTLS_SWIPE_PENDING:
                    transactionData.State = TransactionState.SwipeBadReadReswipe;
                    // Clearing the Contactless bit keeps the other readers:
                    // Swipe|Contact|Contactless becomes Swipe|Contact, which
                    // GetProgressReportForCardReader turns into WaitingForCardChipSwipe; the state
                    // set above is what SWIPE_REQUIRED_BAD_READ tests.
                    transactionData.ActiveReaders &= ~RoamCardReader.Contactless;
                    PostProgressReport(MsrProgressReportStep.WaitingForCardSwipe, transactionData, ProgressReportTimeoutDefault);
                    break;

                case ProgressMessage.DO_SWIPE_CARD:
                case ProgressMessage.SWIPE_OR_CHIP_CARD:
                case ProgressMessage.T2INCOMPATIBLE_REMOVE_CARD:
                case ProgressMessage.CTLS_SWIPE:
                    PostProgressReport(MsrProgressReportStep.WaitingForCardSwipe, transactionData);
                    break;

                case ProgressMessage.DO_USE_CTLS_READER_CHIP_CARD:
                case ProgressMessage.CTLS_USE_IC_READER:
                    PostProgressReport(MsrProgressReportStep.UseChipReader, transactionData);
                    break;

                case ProgressMessage.PLUG_IN_CARD_READER:
                    transactionData.State = TransactionState.WaitingForCardReadResponse;
                    PostProgressReport(MsrProgressReportStep.ErrorReadingContactlessCard, transactionData, ProgressReportTimeoutDefault);
                    break;

                case ProgressMessage.DO_INSERT_OR_PRESENT_CARD:
                case ProgressMessage.INSERT_SWIPE_PENDING:
                    // Each prompt from here on sets WaitingForCardReadResponse, replaces
                    // ActiveReaders with the readers the message names and derives the report from
                    // them; Contact|Contactless, for example, gives WaitingForCardChipSwipe.
                    transactionData.State = TransactionState.WaitingForCardReadResponse;
                    transactionData.ActiveReaders = RoamCardReader.Contact | RoamCardReader.Contactless;
                    PostProgressReport(GetProgressReportForCardReader(transactionData.ActiveReaders), transactionData);
                    break;

                case ProgressMessage.PRESENT_CARD_OR_INSERT_OR_SWIPE:
                case ProgressMessage.INSERT_OR_SWIPE_CARD:
                    transactionData.State = TransactionState.WaitingForCardReadResponse;
                    // All three readers together give WaitingForCardTapChipSwipe.
                    transactionData.ActiveReaders = RoamCardReader.Swipe | RoamCardReader.Contact | RoamCardReader.Contactless;
                    PostProgressReport(GetProgressReportForCardReader(transactionData.ActiveReaders), transactionData);
                    break;

                case ProgressMessage.PRESENT_CARD_OR_INSERT_OR_SWIPE_FOR_REFUND:

                case ProgressMessage.PRESENT_CARD_OR_INSERT_OR_SWIPE_FOR_VOID:
                    transactionData.State = TransactionState.WaitingForCardReadResponse;
                    // The refund and void prompts leave out the contactless reader, giving
                    // WaitingForCardChipSwipe.
                    transactionData.ActiveReaders = RoamCardReader.Swipe | RoamCardReader.Contact;
                    PostProgressReport(GetProgressReportForCardReader(transactionData.ActiveReaders), transactionData);
                    break;

                case ProgressMessage.DO_INSERT_OR_SWIPE_CARD:
                    transactionData.State = TransactionState.WaitingForCardReadResponse;
                    transactionData.ActiveReaders = RoamCardReader.Swipe | RoamCardReader.Contact;
                    PostProgressReport(GetProgressReportForCardReader(transactionData.ActiveReaders), transactionData);
                    break;

                case ProgressMessage.INSERT_CHIP_CARD:
                case ProgressMessage.DO_USE_OTHER_INTERFACE:
                    transactionData.State = TransactionState.WaitingForCardReadResponse;
                    // Contact alone maps to WaitingForCardChip.
                    transactionData.ActiveReaders = RoamCardReader.Contact;
                    PostProgressReport(GetProgressReportForCardReader(transactionData.ActiveReaders), transactionData);
                    break;

                case ProgressMessage.SWIPE_CARD:
                case ProgressMessage.DO_USE_CTLS_READER_CARD:
                    transactionData.State = TransactionState.WaitingForCardReadResponse;
                    // Swipe alone maps to WaitingForCardSwipe.
                    transactionData.ActiveReaders = RoamCardReader.Swipe;
                    PostProgressReport(GetProgressReportForCardReader(transactionData.ActiveReaders), transactionData);
                    break;

                case ProgressMessage.ICC_ERROR:
                    // This leaves EmvContactWaitForUnknownAid, the state ICC_UNKNOWN_AID set, and
                    // applies the new state whatever the current one is.
                    transactionData.State = TransactionState.EmvContactUnknownAidWaitForIccError;
                    PostProgressReport(MsrProgressReportStep.ChipError, transactionData, ProgressReportTimeoutDefault);
                    break;
                case ProgressMessage.CTLS_ICC_ERROR:
                    PostProgressReport(MsrProgressReportStep.ContactlessChipError, transactionData, ProgressReportTimeoutDefault);
                    break;

                case ProgressMessage.CODEC_FORMAT_ERROR:
                    PostProgressReport(MsrProgressReportStep.CodecFormatError, transactionData);
                    break;

                case ProgressMessage.CAPK_ERROR:
                    PostProgressReport(MsrProgressReportStep.CapkError, transactionData);
                    break;

                case ProgressMessage.ICC_NOT_ACCEPTED:
                    PostProgressReport(MsrProgressReportStep.ChipNotAccepted, transactionData);
                    break;

                case ProgressMessage.INPUT_TIMEOUT:
                    PostProgressReport(MsrProgressReportStep.InputTimeout, transactionData);
                    break;

                case ProgressMessage.T2INCOMPATIBLE_USE_DIP_READER:
                    PostProgressReport(MsrProgressReportStep.IncompatibleReader, transactionData);
                    break;

                // PIN not supported, so these should not be received
                case ProgressMessage.DO_ENTER_PIN:
                case ProgressMessage.PED_PINERROR:
                case ProgressMessage.PED_WRONGPIN:
                case ProgressMessage.PIN_ERROR:
                case ProgressMessage.REENTER_PIN:
                case ProgressMessage.PIN_TRY_LIMIT_EXCEED:
                case ProgressMessage.CTLSPIN_TRY_LIMIT_EXCEED:
                case ProgressMessage.ENTER_PIN:
                case ProgressMessage.LAST_PIN_TRY:
                case ProgressMessage.PIN_OK:
                case ProgressMessage.CTLS_PIN_ERROR:
                    // Every PIN message logs an error and aborts with ReadError, and the reason
                    // names the message, for example "ProgressMessage.ENTER_PIN received. PIN is
                    // not supported."
                    _device.Log(MsrLib.Logging.MsrLogLevel.Error, string.Format("ProgressMessage.{0} received. PIN is not supported.", progressMsg));
                    _device.AbortRead(MsrOperationResult.ReadError, string.Format("ProgressMessage.{0} received. PIN is not supported.", progressMsg));
                    break;

                case ProgressMessage.WAIT:
                    PostProgressReport(MsrProgressReportStep.UseChipReader, transactionData);
                    break;

                case ProgressMessage.DEVICE_WARNING:
                case ProgressMessage.DEVICE_ERROR:
                    PostProgressReport(MsrProgressReportStep.PlugInCardReader, transactionData);
                    break;
            }

            // This is logged for every message, handled or not; a null additionalMsg concatenates
            // as an empty string, so the line ends after the newline.
            string progressMessageString = progressMsg.ToString() + Environment.NewLine + additionalMsg;
            _device.Log(MsrLogLevel.Trace, "TransactionResponseHandler: Progress: " + progressMessageString);

        }

        private void PostProgressReport(MsrLib.MsrProgressReportStep step, TransactionData transactionData, int sleepMs = 0)
        {
            // The duplicate check comes first, so a dropped step neither reaches the device nor
            // sleeps; with LastProgressReportStep at CardReadError a second CARD_BAD_READ is
            // dropped, while a different step in between lets it through again.
            if (step == transactionData.LastProgressReportStep)
            {
                // Eat duplicates
                return;    
            }

            // The step is recorded before OnProgressReport is called, so it counts as posted even
            // if that call throws.
            transactionData.LastProgressReportStep = step; 

            _device.OnProgressReport(step);
            // A sleepMs of zero or less skips the wait; onProgress passes either nothing or
            // ProgressReportTimeoutDefault.
            if (sleepMs > 0)
            { 
                Thread.Sleep(sleepMs);
            }
        }

        private void LogResponse(Dictionary<Parameter, object> responseMap)
        {
            // Note for the SDK sample that we should log the full string here
            foreach (KeyValuePair<Parameter, object> pair in responseMap)
            {
                // This one can be large and we really don't need it typically, so lets leave it out.
                if (pair.Key == Parameter.ApplicationIdentifierList)
                {
                    // The identifiers are condensed into "priority label " pairs on one line, so
                    // two entries give something like "1 A 2 B ".
                    StringBuilder appIdString = new StringBuilder();
                    foreach (ApplicationIdentifier appId in (List<ApplicationIdentifier>)pair.Value)
                    {
                        string appIdEntryString = appId.getPriorityIndex() + " " + appId.getApplicationLabel() + " ";
                        appIdString.Append(appIdEntryString);
                    }

                    string aiString = appIdString.ToString();
                    _device.Log(MsrLogLevel.Trace, pair.Key.ToString() + " : " + aiString);
                }
                else
                {
                    // The null-conditional stops a null value from throwing; it is logged as "Key
                    // : " with nothing after it.
                    _device.Log(MsrLogLevel.Trace, pair.Key.ToString() + " : " + pair.Value?.ToString());
                }
            }
        }

        /// <summary>
        /// The switch matches exact flag combinations, not single bits, so the set must equal a
        /// listed case; an empty set or any unlisted value gets WaitingForCardSwipe.
        /// </summary>
        private static MsrProgressReportStep GetProgressReportForCardReader(RoamCardReader cardReaders)
        {
            MsrProgressReportStep rval;
            switch (cardReaders)
            {
                case RoamCardReader.Swipe | RoamCardReader.Contact | RoamCardReader.Contactless:
                    rval = MsrProgressReportStep.WaitingForCardTapChipSwipe;
                    break;

                case RoamCardReader.Swipe | RoamCardReader.Contact:
                    rval = MsrProgressReportStep.WaitingForCardChipSwipe;
                    break;

                // Every two-reader combination maps to WaitingForCardChipSwipe, whichever two
                // readers it holds.
                case RoamCardReader.Swipe | RoamCardReader.Contactless:
                    rval = MsrProgressReportStep.WaitingForCardChipSwipe;
                    break;

                case RoamCardReader.Contact | RoamCardReader.Contactless:
                    rval = MsrProgressReportStep.WaitingForCardChipSwipe;
                    break;

                case RoamCardReader.Contactless:
                    // Contactless alone maps to PlugInCardReader.
                    rval = MsrProgressReportStep.PlugInCardReader;
                    break;

                case RoamCardReader.Contact:
                    rval = MsrProgressReportStep.WaitingForCardChip;
                    break;

                case RoamCardReader.Swipe:
                    rval = MsrProgressReportStep.WaitingForCardSwipe;
                    break;

                default:
                    rval = MsrProgressReportStep.WaitingForCardSwipe;
                    break;
            }
            return rval;
        }
    }
}
