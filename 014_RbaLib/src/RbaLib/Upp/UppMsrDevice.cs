/*
 * Handles the barcode-scan and card-read outcomes of a payment-terminal transaction as steps of a
 * state machine. A scan starts by powering the scanner, showing the scan form and starting the
 * scan; the scan response, a form key press or a card-read response is then routed through a
 * status switch to a handler. Handlers share one UppTransactionContext, which carries the request
 * type, card data, retry counters and fallback mode between states. Each handler either moves the
 * machine on with StateMachine.SetStateInDispatch, raises an operation event through
 * OnOperationEvent, or ends the operation with AbortOperationInDispatch and a failure result.
 */
using System;
using System.Threading;
using MsrLib;
using MsrLib.Enums;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;
using Logging = MsrLib.Logging;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// Button id that a card-read ButtonPressed response carries to send the machine to the
        /// SelectLanguage state instead of raising a key-press event.
        /// </summary>
        private const char CardReadSelectLanguageButton = 'L';
        /// <summary>
        /// Button id that a card-read ButtonPressed response carries to leave card reading and
        /// start a barcode scan, when the scanner can be used.
        /// </summary>
        private const char CardReadSwitchToScannerButton = 'S';
        public const string DeviceType = "ingenico";
        public const int DefaultMessageTimeout = 7000;
        public const int MessageDisplayDelayTime = 3000;
        /// <summary>
        /// Encryption mode for Equinox: onguard
        /// </summary>
        public const string OnGuardEncryptionMode = "onguard";
        /// <summary>
        /// MSR multi-sensory form name for Visa 
        /// </summary>
        public const string VisaMultiSensoryForm = "MSVISA.K3Z";
        /// <summary>
        /// MSR multi-sensory form name for MasterCard 
        /// </summary>
        public const string MasterCardMultiSensoryForm = "MSMC.K3Z";
        /// <summary>
        /// MSR multi-sensory form name for Amex
        /// </summary>
        public const string AmexMultiSensoryForm = "MSAMEX.K3Z";
        /// <summary>
        /// MSR multi-sensory form name for Discover
        /// </summary>
        public const string DiscoverMultiSensoryForm = "MSDISCOVER.K3Z";
        private const int MaxPinRetries = 3;
        private bool _isDisposed;
        private bool _languageHasChanged;
        /// <summary>
        /// Scanner shared by the scan handlers; paths that stop scanning call StopScan and PowerOff
        /// together, so a paused or finished scan does not leave it powered.
        /// </summary>
        private readonly RbaLib.Upp.Barcode.BarcodeScanner _barcodeScanner;
        private HostSupportInternal _initHostSupportPlugin;
        internal const char DefaultInteracKeyIndex = 'M';
        private UppInteracSessionKeyManager _interacSessionKeyManager;
        public const int IOCTL_UPP_READ_CONFIG = 0x01810005;
        public const int IOCTL_UPP_WRITE_CONFIG = 0x01810006;
        public const int IOCTL_UPP_WRITE_FILE = 0x0181000A;
        public const int IOCTL_UPP_WRITE_BEEP = 0x0181002A;
        public const int IOCTL_UPP_RAW_COMMAND = 0x0181002E;
        public const int IOCTL_UPP_READ_VARIABLE = 0x01810031;
        public const int IOCTL_UPP_WRITE_VARIABLE = 0x01810032;
        public const int IOCTL_UPP_READ_FIND_FILE = 0x01810035;
        public const int IOCTL_UPP_WRITE_DELETE_FILE = 0x0181003A;
        /// <summary>
        ///Print IOCTL. 0x181003E
        /// </summary>
        public const int IOCTL_UPP_PRINT_MESSAGE = 0x0181003E;
        public const int IOCTL_UPP_CYCLE_OFFLINE = 0x01810046;
        public const int IOCTL_UPP_WRITE_WARM_BOOT = 0x0181004E;
        /// <summary>
        /// A delegate-typed const can only hold null, so this gives the "no enter-state action"
        /// case a name and the Action&lt;UppTransactionContext&gt; type.
        /// </summary>
        private const Action<UppTransactionContext> DefaultOnEnterState = null;
        #region State Machine Management
        /// <summary>
        /// Begins a barcode scan and moves to waitForResponseState, where the scan response or a
        /// form key press is expected; on either failure the operation is aborted and the state is
        /// left unchanged.
        /// </summary>
        private void StartBarcodeScanOperation(UppTransactionContext transactionContext, UppStateId waitForResponseState)
        {
            // Power-on failure aborts before any form is shown, so the scanner is never powered
            // off on this path.
            if (!_barcodeScanner.PowerOn())
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error powering on barcode scanner"));
                return;
            }

            // Only CardReadOptions supplies a form name and prompt; without it, for example on a
            // payment, empty strings are passed and DisplayBarcodeScanForm decides what to show.
            if (transactionContext.CardReadOptions != null)
            {
                DisplayBarcodeScanForm(transactionContext.CardReadOptions.FormName, transactionContext.CardReadOptions.Prompt);
            }
            else
            {
                DisplayBarcodeScanForm(string.Empty, string.Empty);
            }
            // The form is already on screen here, and the scanner is already powered, so a failed
            // start powers it back off before aborting.
            if (!_barcodeScanner.StartScan())
            {
                _barcodeScanner.PowerOff();
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error starting barcode scan"));
                return;
            }

            // The progress report and the state change come last, only after the scanner has
            // really started.
            OnProgressReport(MsrProgressReportStep.BarcodePrompt);
            StateMachine.SetStateInDispatch(waitForResponseState);
        }

        /// <summary>
        /// Receives the scanner's data response; the scanner is stopped and powered off first,
        /// whatever the status, so none of the status handlers has to do it.
        /// </summary>
        private void OnBarcodeScan(UppTransactionContext transactionContext, Messages.BarcodeReaderScanDataResponse response)
        {
            _barcodeScanner.StopScan();
            _barcodeScanner.PowerOff();

            switch (response.Status)
            {
                // Encrypted and plain-text data share one path; which one it was is left to
                // GetBarcodeReadData.
                case Messages.BarcodeReaderScanDataResponse.ScanStatus.EncryptedBarcodeData:
                case Messages.BarcodeReaderScanDataResponse.ScanStatus.PlainTextBarcodeData:
                    {
                        OnValidBarcodeScan(transactionContext, response);
                        break;
                    }
                case Messages.BarcodeReaderScanDataResponse.ScanStatus.EncryptionError:
                    {
                        OnBarcodeScanEncryptionError();
                        break;
                    }
                case Messages.BarcodeReaderScanDataResponse.ScanStatus.ReadError:
                    {
                        OnBarcodeScanError(transactionContext);
                        break;
                    }
                case Messages.BarcodeReaderScanDataResponse.ScanStatus.GenericError:
                    {
                        OnBarcodeScanGenericError();
                        break;
                    }
                // Any status not listed ends the operation with Unspecified, naming the status in
                // the message.
                default:
                    {
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.Unspecified, $"Unsupported barcode scan status: {response.Status}"));
                        break;
                    }
            }
        }
        /// <summary>
        /// Stores the decoded barcode in the context, then a payment goes on to the barcode
        /// card-read event state, while any other request reports the barcode at once as a one-way
        /// CardRead event and returns to Idle.
        /// </summary>
        private void OnValidBarcodeScan(UppTransactionContext transactionContext, Messages.BarcodeReaderScanDataResponse response)
        {
            OnProgressReport(MsrProgressReportStep.BarcodeScanned);
            DisplayMessage(UppFormPrompts.PROCESSING_PLEASE_WAIT);
            // Only the symbology and the content length are logged, not the barcode content.
            LogMessage(Logging.MsrLogLevel.Debug4, $"Successful barcode scan. Symbology: {response.Symbology} Content Length: {response.Content.Length} bytes");
            transactionContext.BarcodeData = response.GetBarcodeReadData();

            if (transactionContext.RequestType == UppRequestType.Payment)
            {
                // A scanned payment is treated as credit before the card-read event state takes
                // over.
                transactionContext.PaymentType = UppPaymentType.CREDIT;
                StateMachine.SetStateInDispatch(UppStateId.PaymentBarcodeSendCardReadEvent);
                return;
            }

            MsrOperationEventFields eventFields = OperationEventUtils.BuildBarcodeEventFields(MsrOperationType.CardRead, MsrEventType.CardRead, MsrEventNotificationType.OneWay, MsrOperationResult.Success, transactionContext.BarcodeData);
            OnOperationEvent(eventFields);
            StateMachine.SetStateInDispatch(UppStateId.Idle);
        }

        private void OnBarcodeScanEncryptionError()
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.SredEncryptionError, "Encryption Failed"));
        }

        /// <summary>
        /// A failed barcode read falls back to a card read unless the request forced "scanned"
        /// entry, in which case it aborts with DeviceError. For a Payment the code needs
        /// PaymentOptions set, and for a CardRead it needs CardReadOptions set, because
        /// ForcedEntryMode is read from them without a null check.
        /// </summary>
        private void OnBarcodeScanError(UppTransactionContext transactionContext)
        {
            if (transactionContext.RequestType == UppRequestType.Payment)
            {
                if (transactionContext.PaymentOptions.ForcedEntryMode == "scanned")
                {
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Barcode read error"));
                    return;
                }

                LogMessage(Logging.MsrLogLevel.Debug4, $"Bad barcode read, falling back to card read.");
                // The payment fallback re-enters at PaymentStartCardRead; the card-read branch
                // below uses CardReadStartCardRead.
                StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
            }
            else if (transactionContext.RequestType == UppRequestType.CardRead)
            {
                if (transactionContext.CardReadOptions.ForcedEntryMode == "scanned")
                {
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Barcode read error"));
                    return;
                }

                LogMessage(Logging.MsrLogLevel.Debug4, $"Bad barcode read, falling back to card read.");
                StateMachine.SetStateInDispatch(UppStateId.CardReadStartCardRead);
            }
            else
            {
                // Request types other than Payment and CardRead have no card-read fallback and
                // abort.
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Barcode read error"));
            }
        }
        private void OnBarcodeScanGenericError()
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Generic barcode error"));
        }
        /// <summary>
        /// Callback run once the barcode card-read event completes. The type patterns also fail on
        /// null, so a missing callback object or missing UserData aborts with DriverError rather
        /// than throwing.
        /// </summary>
        private void OnBarcodeCardReadEventComplete(MsrEventInternalCallbacks obj)
        {
            if (!(obj is CardReadEventCallbacks cardReadEvent))
            {
                LogMessage(Logging.MsrLogLevel.Error, "ERROR: Card read event callback was null");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError,
                        "Card read callback failure"));
                return;
            }

            if (!(cardReadEvent.UserData is UppTransactionContext transactionContext))
            {
                LogMessage(Logging.MsrLogLevel.Error, "ERROR: Card read event failure: transactionContext was null");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, 
                    "Card read callback failure"));
                return;
            }

            // A false result means the transaction has already been aborted inside
            // UpdateTransactionFromCardRead, so no state is set here.
            if (!UpdateTransactionFromCardRead(transactionContext, cardReadEvent))
            {
                // UpdateTransactionFromCardRead will abort the transaction
                return;
            }
            // With the context updated from the event, the barcode payment goes on to amount
            // confirmation.
            StateMachine.SetStateInDispatch(UppStateId.PaymentBarcodeConfirmAmount);
        }
        /// <summary>
        /// Handles a key press on the barcode-scan form while the scan runs. Only a Success status
        /// is acted on; any other status changes nothing and the machine keeps waiting. backStateId
        /// is the state to return to when Back leaves the scan, and forcedEntryMode decides whether
        /// Back is allowed to leave it.
        /// </summary>
        private void OnBarcodeScanFormEntryResponse(UppTransactionContext transactionContext, Messages.FormEntryResponse formMessage, string forcedEntryMode, UppStateId backStateId)
        {
            if (formMessage.Status == Messages.FormEntryResponse.ExitType.Success)
            {
                // Key id 27, logged as ESC, cancels: the scanner is shut down and the operation
                // ends with UserCancel.
                if (formMessage.KeyId == 27)
                {
                    LogMessage(Logging.MsrLogLevel.Debug1, $"User pressed ESC to cancel the barcode scan");
                    _barcodeScanner.StopScan();
                    _barcodeScanner.PowerOff();
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.UserCancel, "Barcode scan canceled"));
                    return;
                }
                else if (formMessage.KeyId == 8)
                {
                    // In forced "scanned" mode Back cannot leave the scan, so the form is drawn
                    // again and the scanner, still running, keeps waiting for data.
                    if (forcedEntryMode == "scanned")
                    {
                        LogMessage(Logging.MsrLogLevel.Debug1, $"User pressed back button during forced barcode read, restarting form");
                        // Same form choice as StartBarcodeScanOperation: CardReadOptions values
                        // when present, otherwise empty strings.
                        if (transactionContext.CardReadOptions != null)
                        {
                            DisplayBarcodeScanForm(transactionContext.CardReadOptions.FormName, transactionContext.CardReadOptions.Prompt);
                        }
                        else
                        {
                            DisplayBarcodeScanForm(string.Empty, string.Empty);
                        }
                        // keep waiting for a response
                        return;
                    }
                    else
                    {
                        LogMessage(Logging.MsrLogLevel.Debug1, $"User pressed back button, canceling barcode scan and returning to card read");
                        // The scanner is shut down before returning to backStateId, so card
                        // reading resumes with the scanner off.
                        _barcodeScanner.StopScan();
                        _barcodeScanner.PowerOff();
                        StateMachine.SetStateInDispatch(backStateId);
                        return;
                    }
                }
                else
                {
                    // Any other key ends the scan and is reported to the caller as a one-way
                    // KeyPressed event with the key id as unsecured text; the operation is marked
                    // complete and the machine returns to Idle.
                    LogMessage(Logging.MsrLogLevel.Debug4, $"Key press [{formMessage.KeyId}] received during barcode scan: [{formMessage.Status}]");
                    _barcodeScanner.StopScan();
                    _barcodeScanner.PowerOff();
                    MsrOperationEventFields eventFields = new MsrOperationEventFields
                    {
                        NotificationType = MsrEventNotificationType.OneWay,
                        EventType = MsrEventType.KeyPressed,
                        Result = MsrOperationResult.Success,
                        InputData = new SecuredString(formMessage.KeyId.ToString(), SecurityMode.None),
                        OperationComplete = true
                    };

                    OnOperationEvent(eventFields);
                    StateMachine.SetStateInDispatch(UppStateId.Idle);
                }
            }
        }
        /// <summary>
        /// Action to take on receiving a host authorization response
        /// </summary>
        /// <param name="transactionContext">The current transaction context</param>
        /// <param name="result">Result of the host authorization request</param>
        private void ProcessBarcodeHostAuthorizationResponse(UppTransactionContext transactionContext, HostResponseData result)
        {
            // The host's authorization result is mapped to an MsrOperationResult and stored in the
            // context, and that value then picks the event type below.
            transactionContext.OperationResult = RbaLib.Upp.Utilities.Utils.GetOperationResult(result.AuthorizationResult);
            MsrOperationEventFields eventFields;

            // Both branches send the same barcode, card type, amounts and fallback mode; only the
            // event type and result differ. A null ForceCardType is sent as an empty string.
            if (transactionContext.OperationResult == MsrOperationResult.Success)
            {
                eventFields = OperationEventUtils.BuildBarcodeEventFields(MsrOperationType.Payment,
                        MsrEventType.PaymentComplete,
                        MsrEventNotificationType.OneWay,
                        MsrOperationResult.Success,
                        transactionContext.BarcodeData,
                        transactionContext.PaymentOptions.ForceCardType ?? string.Empty,
                        transactionContext.PaymentOptions.Amount,
                        transactionContext.CashbackAmount,
                        transactionContext.FallbackMode);
            }
            else
            {
                // The failure event carries the mapped result, for example a host decline, not a
                // fixed failure code.
                eventFields = OperationEventUtils.BuildBarcodeEventFields(MsrOperationType.Payment,
                        MsrEventType.OperationFailed,
                        MsrEventNotificationType.OneWay,
                        transactionContext.OperationResult,
                        transactionContext.BarcodeData,
                        transactionContext.PaymentOptions.ForceCardType ?? string.Empty,
                        transactionContext.PaymentOptions.Amount,
                        transactionContext.CashbackAmount,
                        transactionContext.FallbackMode);
            }

            // This method raises the event and sets no next state.
            OnOperationEvent(eventFields);
        }
        /// <summary>
        /// Action to take on receiving a card read response.
        /// </summary>
        /// <param name="transactionContext">Context of the transaction</param>
        /// <param name="response"></param>
        private void OnCardRead(UppTransactionContext transactionContext, Messages.CardReadResponse response)
        {
            // Once the context has been marked Abort, a late card-read response is dropped, so it
            // cannot restart or finish a transaction that is already ending.
            if (transactionContext.Abort)
            {
                LogMessage(Logging.MsrLogLevel.Warning, "Transaction was aborted, leaving OnCardRead");
                return;
            }

            // Each exit status from the reader goes to its own handler; collision and
            // too-many-taps share the contactless restart path and differ only in the prompt
            // shown.
            switch (response.Status)
            {
                case Messages.CardReadResponse.ExitType.GoodRead:
                    {
                        OnCardReadGoodRead(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.BadRead:
                    {
                        OnCardReadBadRead(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.Canceled:
                    {
                        OnCardReadCanceled(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.ButtonPressed:
                    {
                        OnCardReadButtonPressed(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.ContactlessBrandLimitExceeded:
                    {
                        OnCardReadContactlessBrandLimitExceeded(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.ContactlessMaxLimitExceeded:
                    {
                        OnCardReadContactlessMaxLimitExceeded(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.InvalidPrompt:
                    {
                        OnCardReadInvalidPrompt(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.EncryptionFailed:
                    {
                        OnCardReadEncryptionFailed(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.BadKeyCard:
                    {
                        OnCardReadBadKeyCard(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.InvalidRequest:
                    {
                        OnCardReadInvalidRequest(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.BadAppBlocked:
                    {
                        OnCardReadBadAppBlocked(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.ContactlessCollision:
                    {
                        OnContactlessErrorThatShouldRestart(transactionContext, response, UppFormPrompts.PRESENT_ONE_CARD_ONLY, "Present one card only");
                        break;
                    }
                case Messages.CardReadResponse.ExitType.TooManyTaps:
                    {
                        OnContactlessErrorThatShouldRestart(transactionContext, response, UppFormPrompts.TOO_MANY_TAPS, "Too many taps");
                        break;
                    }
                case Messages.CardReadResponse.ExitType.InvalidFormName:
                    {
                        OnCardReadInvalidFormName(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.SwitchPaymentInterface:
                    {
                        OnCardReadSwitchPaymentInterface(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.NoAidMatch:
                    {
                        OnCardReadNoAidMatch(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.ReaderDisabled:
                    {
                        OnCardReadReaderDisabled(transactionContext, response);
                        break;
                    }
                case Messages.CardReadResponse.ExitType.CardBlocked:
                    {
                        OnCardReadCardBlocked(transactionContext, response);
                        break;
                    }
                // An exit status with no case ends the operation with Unspecified and names the
                // status.
                default:
                    {
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.Unspecified, $"Unsupported card read status: {response.Status}"));
                        break;
                    }
            }
        }
        private void OnCardReadGoodRead(UppTransactionContext transactionContext, Messages.CardReadResponse response)
        {
            // Success is set before branching on the card source; a later step that fails still
            // ends through an abort.
            transactionContext.OperationResult = MsrOperationResult.Success;
            LogMessage(Logging.MsrLogLevel.Debug1, "Card source: {0}", response.CardSource);

            // The card source is saved in the card data because later steps, such as OnGuard
            // encryption of keyed data, read it from there.
            transactionContext.CardData.CardSource = response.CardSource;
            // Picks the next step by how the card was presented: contact EMV starts an EMV
            // transaction, QuickChip and contactless EMV wait for data the reader sends next,
            // swiped and tapped magnetic data finish at once, and keyed entry is handled in place.
            switch (response.CardSource)
            {
                case UppCardSource.EmvContact:
                    OnEmvContactCardRead(transactionContext);
                    break;
                case UppCardSource.EmvContactQuickChip:
                    OnEmvQuickChipCardRead(transactionContext);
                    break;
                case UppCardSource.EmvContactless:
                    OnEmvContactlessCardRead(transactionContext);
                    break;
                case UppCardSource.MsdSwiped:
                    OnMsdSwiped(transactionContext, response);
                    break;
                case UppCardSource.MsdContactless:
                    OnMsdTapped(transactionContext, response);
                    break;
                case UppCardSource.Keyed:
                    OnCardDataKeyed(transactionContext, response);
                    break;
                case UppCardSource.WicInserted:
                    OnWicCardInserted(transactionContext);
                    break;
                case UppCardSource.CouponOrKeycard:
                    OnCouponOrKeyCard(transactionContext);
                    break;
                case UppCardSource.MobileTapped:
                    OnMobileTapped(transactionContext);
                    break;
                default:
                    // A card source outside the known values ends the operation with DriverError
                    // and names the source.
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Unknown or unsupported payment type: {0}", response.CardSource));
                    break;
            }
        }
        /// <summary>
        /// Starts a full contact EMV transaction. The update steps come from the defaults, and the
        /// suspend steps from configuration, which depend on whether the payment is a purchase.
        /// </summary>
        private void OnEmvContactCardRead(UppTransactionContext transactionContext)
        {
            OnProgressReport(MsrProgressReportStep.CardInserted);
            transactionContext.IsEmvCardInserted = true;
            // Even if we abort, removing the EMV card involves powering down the contact interface
            transactionContext.EmvUpdateSteps = DefaultEmvUpdateSteps;
            // In a non-purchase mode the GetCashbackAmount suspend step is removed, so the
            // terminal does not stop to ask for cashback during that EMV flow.
            if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase)
            {
                // Caution: don't modify ConfigurationManager properties; make a copy
                transactionContext.EmvSuspendSteps = ConfigurationManager.EmvContactSuspendSteps;
            }
            else
            {
                // remove GetCashbackAmount to prevent customer from changing cashback value
                if (ConfigurationManager.EmvContactSuspendSteps.Contains(Enums.UppEmvTransactionStep.GetCashbackAmount))
                {
                    // The result of Remove is what the context keeps; the configured step set is
                    // what it is called on.
                    transactionContext.EmvSuspendSteps = ConfigurationManager.EmvContactSuspendSteps.Remove(Enums.UppEmvTransactionStep.GetCashbackAmount);
                }
                else
                {
                    // Caution: don't modify ConfigurationManager properties; make a copy
                    transactionContext.EmvSuspendSteps = ConfigurationManager.EmvContactSuspendSteps;
                }
            }
            // The start request lists the update and suspend steps just chosen for the context, so
            // the two must be set before this call.
            CommManager.SendMessage(Messages.EmvStartTransactionRequest.Serialize(
                ConfigurationManager.DeviceEncoding, 
                transactionContext.EmvUpdateSteps.Steps,
                transactionContext.EmvSuspendSteps.Steps,
                resendTimer: -1,
                emvTags: string.Empty));
            // The EMV start response is handled in its own waiting state.
            StateMachine.SetStateInDispatch(UppStateId.WaitForEmvContactStartTransactionResponse);
        }
        /// <summary>
        /// For QuickChip no start request is sent, because the reader has already run the
        /// transaction; this only sets the step lists and picks which notification to wait for.
        /// </summary>
        private void OnEmvQuickChipCardRead(UppTransactionContext transactionContext)
        {
            OnProgressReport(MsrProgressReportStep.CardInserted);
            transactionContext.IsEmvCardInserted = true;
            // The QuickChip transaction has already ended on the terminal, so an abort does not
            // send a cancel for it.
            transactionContext.SendTransactionCancelOnAbort = false; // QuickChip transaction is already terminated due to contact card read timeout
            transactionContext.EmvUpdateSteps = ConfigurationManager.OptimizedQuickChipStatusUpdateSteps;
            // Even if we abort, removing the EMV card involves powering down the contact interface
            transactionContext.EmvSuspendSteps = ConfigurationManager.OptimizedQuickChipSuspendSteps;

            // With AID selection supported, the AID selection notification comes first; otherwise
            // the next message expected is an authorization, the Track 2 equivalent or a status.
            if (ConfigurationManager.IsEmvAidSelectionSupported)
            {
                StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionNotification);
                return;
            }

            StateMachine.SetStateInDispatch(UppStateId.WaitForQuickChipAuthOrTrack2EquivalentOrStatus);
        }
        /// <summary>
        /// Contactless EMV only reports the tap and waits for the Track 2 equivalent data.
        /// </summary>
        private void OnEmvContactlessCardRead(UppTransactionContext transactionContext)
        {
            OnProgressReport(MsrProgressReportStep.CardTapped);
            StateMachine.SetStateInDispatch(UppStateId.WaitForEmvTrack2Equivalent);
        }
        /// <summary>
        /// Swiped and tapped magnetic-stripe reads share OnSwipeCardRead and differ only in the
        /// progress step they report.
        /// </summary>
        private void OnMsdSwiped(UppTransactionContext transactionContext, Messages.CardReadResponse response)
        {
            OnProgressReport(MsrProgressReportStep.CardSwiped);
            OnSwipeCardRead(transactionContext, response);
        }
        private void OnMsdTapped(UppTransactionContext transactionContext, Messages.CardReadResponse response)
        {
            OnProgressReport(MsrProgressReportStep.CardTapped);
            OnSwipeCardRead(transactionContext, response);
        }
        /// <summary>
        /// Completes a manually keyed card. The three tracks are copied into the card data, then
        /// the OnGuard data is built if encryption is on, the brand is set, the account number is
        /// read from a device variable, and cashback is refused before the swipe/keyed finish step
        /// runs.
        /// </summary>
        private void OnCardDataKeyed(UppTransactionContext transactionContext, Messages.CardReadResponse response)
        {
            OnProgressReport(MsrProgressReportStep.CardKeyed);
            DisplayMessage(UppFormPrompts.PROCESSING_PLEASE_WAIT);
            // The keyed transaction has already ended on the terminal, so an abort does not send a
            // cancel for it.
            transactionContext.SendTransactionCancelOnAbort = false; // The keyed transaction is already terminated
            transactionContext.CardData.Track1 = response.Track1;
            transactionContext.CardData.Track2 = response.Track2;
            transactionContext.CardData.Track3 = response.Track3;
            transactionContext.FormFactor = FormFactor.Card;

            if (ConfigurationManager.IsEncryptionEnabled)
            {
                // The OnGuard data is built from Track 3; with encryption on but no Track 3, the
                // keyed read still goes on without it.
                if (!string.IsNullOrEmpty(transactionContext.CardData.Track3))
                {
                    transactionContext.CardData.OnGuardEncryptionData = BuildOnGuardEncryptedData(transactionContext.CardData.Track3, transactionContext.CardData.CardSource);
                    if (transactionContext.RequestType == UppRequestType.Payment)
                    {
                        // Only a payment copies the payment state into the encrypted data, since
                        // only payments carry a PaymentState.
                        transactionContext.CardData.OnGuardEncryptionData.UpdatePaymentState(transactionContext.PaymentState);
                    }
                }
                else
                {
                    LogMessage(Logging.MsrLogLevel.Debug1, "Encryption is enabled, but no track 3 data. Gift card?");
                }
            }

            if (transactionContext.RequestType == UppRequestType.Payment && transactionContext.CardBrand == CardBrand.Unknown)
            {
                // The brand is looked up from the masked PAN only when a payment has no brand yet,
                // so a brand already set is kept.
                transactionContext.CardBrand = BinMap.GetBrand(transactionContext.PaymentState.PANMasked);
            }

            var variableResponse = ConfigurationManager.GetVariable(Enums.UppVariableId.ACCOUNT_NUMBER);
            // If reading the variable fails, the account number is simply left unset and the read
            // goes on.
            if(variableResponse.Status == Messages.GetVariableResponse.ResponseStatus.Success)
            {
                transactionContext.CardData.AccountNumber = Utilities.Utils.AsciiToSecretString(variableResponse.Value);
            }

            // Keyed cards cannot fallback to chip
            if (transactionContext.RequestType == UppRequestType.Payment && transactionContext.FallbackMode != FallbackMode.NoFallback)
            {
                // Forced to NoFallback for payments, matching the rule that a keyed card cannot
                // fall back to chip.
                transactionContext.FallbackMode = FallbackMode.NoFallback;
            }

            // Any non-zero cashback ends a keyed read with BadRequest. A null amount counts as
            // zero, so an amount of 0 or null passes and, for example, 5.00 aborts.
            if (transactionContext.PaymentOptions != null && transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() != 0)
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, $"Cashback not supported on manual entry"));
                return;
            }

            // Shared completion step for swiped and keyed reads.
            OnCardReadSwipeKeyedFinish(transactionContext);
        }
        /// <summary>
        /// WIC, coupon or keycard, and mobile-tap reads each abort at once with DriverError and a
        /// message naming the card type.
        /// </summary>
        private void OnWicCardInserted(UppTransactionContext transactionContext)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "WIC card support has not been implemented"));
        }
        private void OnCouponOrKeyCard(UppTransactionContext transactionContext)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Coupon/Key Card support has not been implemented"));
        }
        private void OnMobileTapped(UppTransactionContext transactionContext)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Mobile Tap support has not been implemented"));
        }
        /// <summary>
        /// Handles contactless errors that should restart the read, such as a collision or too many
        /// taps. The read counts as a failed non-swipe attempt, fallback is turned off, and there
        /// is a short pause before the prompt and the restart.
        /// </summary>
        private void OnContactlessErrorThatShouldRestart(UppTransactionContext transactionContext, Messages.CardReadResponse response, int uppPromptId, string errorMessage)
        {
            transactionContext.OperationResult = MsrOperationResult.ReadError;
            transactionContext.FailedNonSwipeAttempts++;
            transactionContext.FallbackMode = FallbackMode.NoFallback;
            // Wait a bit before displaying the prompt
            Thread.Sleep(300);

            RestartContactlessTransactionDueToContactlessError(transactionContext, uppPromptId, errorMessage);
        }

        /// <summary>
        /// Shows the error prompt through DisplayMessageWithDelay, then re-enters the
        /// start-card-read state that matches the request type, so a payment restarts as a payment.
        /// </summary>
        private void RestartContactlessTransactionDueToContactlessError(UppTransactionContext transactionContext, int uppFormPromptId, string message)
        {
            DisplayMessageWithDelay(uppFormPromptId, message);
            if (transactionContext.RequestType == UppRequestType.Payment)
            {
                StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
            }
            else
            {
                StateMachine.SetStateInDispatch(UppStateId.CardReadStartCardRead);
            }
        }
        /// <summary>
        /// Counts a failed read by where it came from. A failed swipe only adds to the swipe count;
        /// a combo-reader failure adds to both counts and turns off fallback; any other source adds
        /// to the non-swipe count and turns off fallback. After a failed chip read the card must
        /// first be removed, and every other case goes to CompleteOnBadCardRead.
        /// </summary>
        private void OnCardReadBadRead(UppTransactionContext transactionContext, Messages.CardReadResponse response)
        {
            transactionContext.OperationResult = MsrOperationResult.ReadError;
            if (response.CardSource == UppCardSource.MsdSwiped)
            {
                transactionContext.FailedSwipeAttempts++;
                LogMessage(Logging.MsrLogLevel.Verbose, "Bad card read: Retrying after {0} failed swipes", transactionContext.FailedSwipeAttempts);
            }
            else if (response.CardSource == UppCardSource.MsrOrScrReadFailedInComboReader)
            {
                // The combo reader cannot tell whether the swipe or the chip read failed, so both
                // counters go up.
                transactionContext.FailedSwipeAttempts++;
                transactionContext.FailedNonSwipeAttempts++;
                transactionContext.FallbackMode = FallbackMode.NoFallback;
                LogMessage(Logging.MsrLogLevel.Verbose, "Bad card read received from combo reader: Failed swipe reads: {0} Failed non-swipe reads: {1}", transactionContext.FailedSwipeAttempts, transactionContext.FailedNonSwipeAttempts);
                // Pauses the calling thread for 250 ms before the error prompt.
                Thread.Sleep(250);
            }
            else
            {
                transactionContext.FailedNonSwipeAttempts++;
                transactionContext.FallbackMode = FallbackMode.NoFallback;
                Thread.Sleep(300);
                // A failed contact or QuickChip read leaves a card in the slot, so the flow waits
                // for removal before showing the read error and retrying.
                if (response.CardSource == UppCardSource.EmvContact || response.CardSource == UppCardSource.EmvContactQuickChip)
                {
                    // The EMV card must be removed
                    transactionContext.IsEmvCardInserted = true;

                    DisplayMessage(UppFormPrompts.REMOVE_CARD, "Remove Card");

                    // Removal is handled in its own state, and CompleteOnBadCardRead is not called
                    // on this path.
                    StateMachine.SetStateInDispatch(UppStateId.WaitForEmvCardRemovalOnBadCardRead);
                    return;
                }
            }
            // Used for swipe, combo-reader and contactless failures.
            CompleteOnBadCardRead(transactionContext);
        }
        /// <summary>
        /// Shows the read error, then either aborts on the swipe limit or restarts the card read
        /// for the request type. The error prompt is shown even when the limit then aborts the
        /// operation.
        /// </summary>
        private void CompleteOnBadCardRead(UppTransactionContext transactionContext)
        {
            DisplayMessageWithDelay(UppFormPrompts.CARD_READ_ERROR, "Card Read Error");
            // The limit only applies when FailOnMaxSwipeAttempts is on. For example, with
            // FallbackOnBadSwipeReadAttempts set to 3, the first two failed swipes restart the
            // read, and the third makes FailedSwipeAttempts 3 >= 3, which aborts with ReadError.
            // Failed non-swipe reads do not count toward this limit.
            if (ConfigurationManager.FailOnMaxSwipeAttempts && transactionContext.FailedSwipeAttempts >= ConfigurationManager.FallbackOnBadSwipeReadAttempts)
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.ReadError, "Max swipe attempts reached"));
                return;
            }

            if (transactionContext.RequestType == UppRequestType.Payment)
            {
                StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
            }
            else
            {
                StateMachine.SetStateInDispatch(UppStateId.CardReadStartCardRead);
            }
        }
        private void OnCardReadCanceled(UppTransactionContext transactionContext, Messages.CardReadResponse response)
        {
            // User already canceled in the PIN pad
            transactionContext.SendTransactionCancelOnAbort = false;
            // The user already canceled on the PIN pad, so the cancel result carries the card data
            // gathered so far and no cancel is sent to the terminal.
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.UserCancel, transactionContext.CardData));
        }

        /// <summary>
        /// Handles a button that ended the card read: one button goes to language selection, one
        /// switches to the barcode scanner, and any other is reported to the caller as a key press.
        /// </summary>
        private void OnCardReadButtonPressed(UppTransactionContext transactionContext, Messages.CardReadResponse response)
        {
            if (response.ButtonId == CardReadSelectLanguageButton)
            {
                // Switch the device to its "language selection" state
                StateMachine.SetStateInDispatch(UppStateId.SelectLanguage);
                return;
            }
            else if (response.ButtonId == CardReadSwitchToScannerButton)
            {
                // Switching needs a usable scanner; otherwise the operation aborts with
                // DeviceError instead of going back to card reading.
                if (_barcodeScanner.CanUseBarcodeScanner())
                {
                    if (transactionContext.RequestType == UppRequestType.Payment)
                    {
                        // The card transaction still running on the terminal is canceled with a
                        // soft reset before the barcode scan starts, so the two do not run at
                        // once.
                        CommManager.SendMessage(Messages.SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, Messages.SoftResetRequest.SoftResetType.CancelTransaction));
                        StateMachine.SetStateInDispatch(UppStateId.PaymentStartBarcodeScan);
                        return;
                    }
                    else if (transactionContext.RequestType == UppRequestType.CardRead)
                    {
                        CommManager.SendMessage(Messages.SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, Messages.SoftResetRequest.SoftResetType.CancelTransaction));
                        StateMachine.SetStateInDispatch(UppStateId.CardReadStartBarcodeScan);
                        return;
                    }
                    else
                    {
                        // Only Payment and CardRead requests have a barcode-scan state, so other
                        // request types abort, with the type named in the message.
                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Barcode read not supported for request type {0}", transactionContext.RequestType));
                        return;
                    }
                }
                else
                {
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Switch to barcode scanner requested on a device which does not support barcode scans."));
                    return;
                }
            }
            else
            {
                // Unlike the key press on the barcode-scan form, this event does not set
                // OperationComplete.
                MsrOperationEventFields eventFields = new MsrOperationEventFields();
                eventFields.NotificationType = MsrEventNotificationType.OneWay;
                eventFields.EventType = MsrEventType.KeyPressed;
                eventFields.Result = MsrOperationResult.Success;
                eventFields.InputData = new SecuredString(response.ButtonId.ToString(), SecurityMode.None);
                OnOperationEvent(eventFields);
                // After the key press is reported, the machine returns to Idle and card reading
                // stops.
                StateMachine.SetStateInDispatch(UppStateId.Idle);
            }
        }
        #endregion
    }
}
