/*
 * Handles the device's replies while a card is being read: the EMV continuation result, swiped,
 * keyed and scanned entry replies, the BIN lookup and account menu, and EMV progress notices. Each
 * Handle method is a callback passed to SendAsyncSimpleCommand or SendAsyncEmvCommand. It either
 * sends the next command with the next callback, ends the read through AbortRead or
 * TearDownPaymentOperation, or raises an Authorize event through DoAuthorization. All of them read
 * and write the shared _transactionContext. Flags set by ProcessEmvProgressMessage are read later
 * by CreateFallbackTrackData to pick a fallback reason. The MAC methods back the pre-authorization
 * and host-response hooks, and ProcessHostResponse defers host handling through ScheduleApc.
 */
using MsrLib;
using MsrLib.Logging;
using RbaLib.Ram;
using System;
using System.Collections.Generic;
namespace RamLib
{
    internal partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
    {
        /// <summary>
        /// Callback for the 1st Gen AC continuation reply. A failed reply is mapped by its response
        /// code to an abort or a teardown. On a successful reply, the first data byte picks the
        /// path: 2 is delayed fallback to track data, 1 is online authorization using the online
        /// DOL, and 0 is a final result. Each handled case returns true, and any other status byte
        /// throws.
        /// </summary>
        private bool HandleEmvContinuationResponse(IRamResponse response)
        {
            if (!response.IsSuccess)
            {
                if (response.ResponseCode == 0xFFFF)
                {
                    // User canceled from PIN screen.
                    LogMessage(MsrLogLevel.Information, "User canceled from PIN screen.");
                    AbortRead(MsrOperationResult.UserCancel);
                }
                else if (response.ResponseCode == 0x8E84)
                {
                    // User removed card.
                    LogMessage(MsrLogLevel.Information, "User removed card.");
                    AbortRead(MsrOperationResult.CardRemoved);
                }
                else if (response.ResponseCode == RAM_STATUS_CANCELED)
                {
                    // A device-side cancel tears down the payment operation instead of aborting
                    // the read with a result code.
                    TearDownPaymentOperation(true); //DevCanceled = true
                }
                else
                {
                    // Every failure code not matched above is reported as a device error, with the
                    // response passed along to AbortRead.
                    AbortRead(MsrOperationResult.DeviceError, "handling 1st Gen AC", response);
                }

                return true;
            }
            // Data[0] is read only after the success check, so a successful reply is expected to
            // carry at least the status byte.
            byte status = response.Data[0];


            switch (status)
            {
                case (byte)2:
                    LogMessage(MsrLogLevel.Information, "Delayed fallback scenario detected");
                    CreateFallbackTrackData(response.Data);
                    // The fallback track data is always built first. Authorization then goes ahead
                    // only while an operation exists and is neither aborted nor waiting to abort.
                    if (CurrentOperation == null || CurrentOperation.IsAborted || CurrentOperation.IsAbortPending)
                        return true;
                    DoAuthorization();
                    return true;
                case (byte)1:
                    // The parsed chip data is stored on PaymentOptions, where DoAuthorization
                    // copies it into the event fields.
                    _transactionContext.PaymentOptions.ChipData = ParseDolData(response.Data, OnlineDolTags);
                    LogChipData("Online DOL", _transactionContext.PaymentOptions.ChipData);
                    DoAuthorization();
                    return true;
                case (byte)0:
                    // 1st Gen AC yielded a final status
                    _transactionContext.PaymentOptions.ChipData = ParseDolData(response.Data, ResponseDolTags);
                    LogChipData("Response DOL", _transactionContext.PaymentOptions.ChipData);

                    LogMessage(MsrLogLevel.Information, "Transaction final in 1st Gen AC");
                    // The checks rule out a missing element and a null or empty value before the
                    // first byte is read. Only a first byte of exactly 1 takes the authorization
                    // path; every other value, or a missing tag, goes to finalization.
                    ChipDataElement ctq = _transactionContext.PaymentOptions.ChipData.FindByTagId(0xDF31);
                    if ((ctq != null) && (ctq.Value != null && ctq.Value.Length > 0) && (ctq.Value[0] == 1))
                    {
                        //Offline Approval Transaction.
                        if (CurrentOperation.IsAborted)
                        {
                            // Transaction Aborted by Device. 
                            TearDownPaymentOperation(true);
                        }
                        else
                        {
                            DoAuthorization();
                        }
                    }
                    else
                    {
                        // A final result that is not an offline approval is passed unchanged to
                        // HandleEmvFinalizationResponse.
                        HandleEmvFinalizationResponse(response);
                    }
                    return true;
                default:
                    throw new ArgumentOutOfRangeException("status", "Unknown EMV response status: " + status.ToString("X2"));
            }
        }

        /// <summary>
        /// Turns a chip reply into swiped-card data. FallbackReason comes from the flags set by
        /// ProcessEmvProgressMessage. Not inserted, read failed and fallback triggered gives
        /// Technical. Inserted with fallback triggered gives BrandNotPresent. Inserted alone logs a
        /// warning and gives Technical. Anything else, such as not inserted with no failure, gives
        /// NoFallback.
        /// </summary>
        private void CreateFallbackTrackData(byte[] data)
        {
            // ChipMode is cleared before anything else so the rest of the transaction treats the
            // card as swiped.
            _transactionContext.ChipMode = false;//To remove action tag that raises encrypted emv error.
            _transactionContext.CardData.EntryMode = "swiped";
            _transactionContext.CardData.FormFactor = MsrLib.FormFactor.Card;
            if (!_transactionContext.CardInserted && _transactionContext.CardReadFailed && _transactionContext.FallbackTriggered)
            {
                _transactionContext.FallbackReason = FallbackMode.Technical;
            }
            else if (_transactionContext.CardInserted && _transactionContext.FallbackTriggered)
            {
                _transactionContext.FallbackReason = FallbackMode.BrandNotPresent;
            }
            else if (_transactionContext.CardInserted)
            {
                LogMessage(MsrLogLevel.Warning, "Unexpected fallback scenario. Insert {0}, ReadFailed {1}, Fallback {2}", _transactionContext.CardInserted, _transactionContext.CardReadFailed, _transactionContext.FallbackTriggered);
                _transactionContext.FallbackReason = FallbackMode.Technical;
            }
            else
            {
                _transactionContext.FallbackReason = FallbackMode.NoFallback;
            }
            // Start filling in Event data.
            PopulateEncryptionResponse();
            // Byte 0 is the status byte, so parsing starts at offset 1. Each record is a track
            // byte, a 2-byte big-endian encrypted length, a 2-byte big-endian masked length, then
            // the track bytes. For example, after the status byte, 02 00 10 00 25 gives track 2
            // with encrypted length 16 and masked length 37. Its bytes start at offset 6, and the
            // next record starts at offset 43.
            int offset = 1;
            while (offset < data.Length)
            {
                Track track = (Track)data[offset++];
                int encryptedTrackLength = data[offset++] << 8 | data[offset++]; // get track length, 2 bytes / big endian
                int maskedTrackLength = data[offset++] << 8 | data[offset++];
                PopulateTrackData(track, encryptedTrackLength, data, offset, maskedTrackLength);
                // Offset moves on by the masked length alone. A record cut short makes the header
                // reads throw IndexOutOfRangeException.
                offset += maskedTrackLength;
            }
            // This runs after the loop because it needs both Track2Encrypted and Track2, which
            // PopulateTrackData fills in.
            _transactionContext.CardData.Track2Masked = RamUtil.GetMaskedTrack2(_transactionContext.CardData.Track2Encrypted, _transactionContext.CardData.Track2);

            SendMessageWaitReply(StandardRamCommands.DisplayText(_compatability.CanDisplayEcrPrompts, RamPrompt.PleaseWait, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this)); // Please Wait...
            // Validation runs last, once the fallback reason, the encryption fields and every
            // track have been filled in.
            PopulateCardReadResponseValidation();
        }

        /// <summary>
        /// Starts keyed entry only when a successful reply's first byte is 0x7F or 0x81, with
        /// HandleManualEntryResponse as the next callback. A failure, empty data or any other byte
        /// is treated as the user declining and aborts the read.
        /// </summary>
        private bool HandleManualEntryPromptResponse(IRamResponse response)
        {
            if (response.IsSuccess && response.Data.Length > 0 && (response.Data[0] == 0x7F || response.Data[0] == 0x81))
            {
                DoManualEntry(HandleManualEntryResponse);
                return true;
            }

            LogMessage(MsrLogLevel.Information, "User declined manual entry.");
            return AbortRead(MsrOperationResult.UserCancel);
        }


        /// <summary>
        /// Callback for the BIN lookup. Keyed entry with ForceCreditOnKeyed set goes straight to
        /// credit with no prompt. Otherwise the account comes from the selection options. Two or
        /// more options show a menu and hand the rest of the work to
        /// HandleAccountSelectionResponse. One option is taken as it is. No options leaves the
        /// Credit default.
        /// </summary>
        private bool HandleBinLookupResponse(IRamResponse response)
        {
            _transactionContext.CardData.BinOptions = StandardRamCommands.GetBinListIndexCommand.GetBinIndexOptions(response);

            if ((_transactionContext.PaymentState.CardEntryMode == CardEntryMode.keyed)
                    && FlagHelpers.HasFlag(_transactionContext.CardData.BinOptions, BinIndexOptions.ForceCreditOnKeyed))
            {
                _transactionContext.PaymentState.AccountType = AccountType.Unspecified;
                _transactionContext.CardData.CardType = "credit";
            }
            else
            {
                Dictionary<int, AccountTypes> accountSelectionOptions = _transactionContext.GetAccountSelectionOptions();
                AccountTypes selectedAccount = AccountTypes.Credit;

                if (accountSelectionOptions.Count > 1)
                {
                    // Menu entries are built by index from 0 to Count-1, so the dictionary keys
                    // must be exactly those values; a gap would throw KeyNotFoundException.
                    string[] options = new string[accountSelectionOptions.Count];
                    for (int i = 0; i < accountSelectionOptions.Count; i++)
                    {
                        options[i] = StandardRamCommands.GetPromptText(AccountSelectionChoices.GetPrompt(accountSelectionOptions[i]), GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this);
                    }
                    StandardRamCommands.MenuSelectionCommand cmd = StandardRamCommands.MenuSelectionCommand.GetMenuSelectionCommand(StandardRamCommands.GetPromptText(RamPrompt.SelectAccount, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this), options, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, null, this);
                    SendAsyncSimpleCommand(cmd, HandleAccountSelectionResponse);
                    // This returns before GetOnlinePinDataAsyncOrProceedToAuthorization;
                    // HandleAccountSelectionResponse makes that call once the cardholder chooses.
                    return true;
                }
                else if (accountSelectionOptions.Count == 1)
                {
                    // With a single option, key 0 is that option.
                    selectedAccount = accountSelectionOptions[0];
                }
                UpdateSelectedAccount(selectedAccount);
            }
            GetOnlinePinDataAsyncOrProceedToAuthorization();
            return true;
        }

        /// <summary>
        /// Menu replies number choices from 1, so one is subtracted to find the key. For example, a
        /// reply byte of 2 selects key 1. A failed reply or a key that is not present leaves the
        /// account unchanged, but the flow still moves on to PIN or authorization.
        /// </summary>
        private bool HandleAccountSelectionResponse(IRamResponse response)
        {
            if (response.IsSuccess)
            {
                Dictionary<int, AccountTypes> availableOptions = _transactionContext.GetAccountSelectionOptions();
                if (availableOptions.ContainsKey(response.Data[0] - 1))
                {
                    AccountTypes selectedAccount = availableOptions[response.Data[0] - 1];
                    UpdateSelectedAccount(selectedAccount);
                }
            }
            GetOnlinePinDataAsyncOrProceedToAuthorization();
            return true;
        }

        /// <summary>
        /// Checking, Savings and Debit all set the card type to debit, and Debit sets AccountType
        /// to Savings. Credit and every other value only set the card type to credit and leave
        /// AccountType as it was.
        /// </summary>
        private void UpdateSelectedAccount(AccountTypes selectedAccount)
        {
            switch (selectedAccount)
            {
                case AccountTypes.Checking:
                    _transactionContext.AccountType = AccountType.Checking;
                    _transactionContext.CardData.CardType = "debit";
                    break;
                case AccountTypes.Savings:
                    _transactionContext.AccountType = AccountType.Savings;
                    _transactionContext.CardData.CardType = "debit";
                    break;
                case AccountTypes.Debit:
                    _transactionContext.AccountType = AccountType.Savings;
                    _transactionContext.CardData.CardType = "debit";
                    break;
                default:
                    _transactionContext.CardData.CardType = "credit";
                    break;
            }
        }

        /// <summary>
        /// Devices without extended key entry get the plain key-entry command, whose byte argument
        /// is 1 when DisableCVVforManualEntry is set and 0 otherwise. Extended devices get the
        /// keyed entry prompt through the EMV send path.
        /// </summary>
        private void DoManualEntry(ResponseHandler responseHandler)
        {
            LogMessage(MsrLogLevel.Verbose, "Switching to manual entry");
            if (!CompatibilityMode.CanSendExtendedCardKeyEntry)
            {
                int zeroMinRequired = _ramConfig.DisableCVVforManualEntry ? 1 : 0;
                SendAsyncSimpleCommand(new StandardRamCommands.CardDataKeyEntryE2ECommand((byte)zeroMinRequired), responseHandler);
            }
            else
            {
                SendAsyncEmvCommand(StandardRamCommands.CardDataKeyEntryExtendedE2ECommand.GetKeyedEntryPrompt(false), responseHandler);
            }
        }

        /// <summary>
        /// Scanning needs both device barcode support and ScannerEnabled. If either is missing, the
        /// read is aborted and no command is sent. Otherwise the screen saver is turned off and the
        /// display cleared, each waiting for its reply, before the async barcode read starts with
        /// the configured timeout, LED and symbologies.
        /// </summary>
        private void DoScannedEntry(ResponseHandler responseHandler)
        {
            LogMessage(MsrLogLevel.Verbose, "Switching to scanned entry");
            if (!CompatibilityMode.SupportsBarcodeReads || !_ramConfig.ScannerEnabled)
            {
                AbortRead(MsrOperationResult.DeviceError, "Scan could not be started, device not compatible.");
                return;
            }

            SendMessageWaitReply(StandardRamCommands.TurnOffScreenSaver());
            SendMessageWaitReply(StandardRamCommands.ClearDisplay());

            SendAsyncSimpleCommand(StandardRamCommands.ReadBarcodeCommand.CreateReadBarCodeCommand(_ramConfig.ScannerTimeout, _ramConfig.ScannerLedOn, _ramConfig.ScannerSymbologies), responseHandler);
        }

        /// <summary>
        /// Shows a prompt, then starts an async card read. A null or blank prompt shows SwipeCard.
        /// An integer that matches a RamPrompt value shows that prompt. Any other text, such as
        /// "Tap or swipe", is shown as formatted raw text.
        /// </summary>
        private void DoSwipedEntry(CardReadOptions options, ResponseHandler responseHandler)
        {
            SendMessageWaitReply(StandardRamCommands.ClearDisplay());
            if (options.Prompt == null || string.IsNullOrEmpty(options.Prompt.Trim()))
            {
                SendMessageWaitReply(StandardRamCommands.DisplayText(_compatability.CanDisplayEcrPrompts, RamPrompt.SwipeCard, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this));
            }
            else
            {
                //FSM-847 Display display prompt back to back command. Prompt that could be sent - Idle, SwipeCard, Enter,Amount, CallBank, DeclinedSeePrintedMessage, DeclinedInsertOrSwipeAnotherCardOrCancel, InsertCard, Remove card, CardError, Approved, PleaseWait, Processing,Authorizing, PleaseSeePrinter, and CardDeclined | PleaseRemoveCard
                int code;
                if (int.TryParse(options.Prompt, out code) && Enum.IsDefined(typeof(RamPrompt), code))
                {
                    SendMessageWaitReply(StandardRamCommands.DisplayText(_compatability.CanDisplayEcrPrompts, (RamPrompt)code, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this));
                }
                else
                {
                    //FSM-804 Scanned Entry | 2. Added raw text parsing (to send a non-eu) as a first item in the list of previous requirement
                    SendMessageWaitReply(StandardRamCommands.DisplayFormattedText(_compatability.CanDisplayEcrPrompts, options.Prompt));
                }
            }

            // If the read command cannot be sent, the device is treated as removed, and the
            // failure is thrown rather than returned.
            if (!SendAsyncSimpleCommand(StandardRamCommands.CardReadSync(), responseHandler))
            {
                throw new MsrFailureException("RequestRead", MsrOperationResult.DeviceRemoved);
            }
        }

        /// <summary>
        /// Only a successful reply whose first byte is 13 counts as confirmation. A null response,
        /// a failure, empty data or any other byte aborts as a user cancel. Unlike the other
        /// handlers here, this one returns false after aborting.
        /// </summary>
        private bool HandleConfirmAmountPromptResponse(IRamResponse response)
        {
            if (response != null && response.IsSuccess && response.Data.Length > 0 && response.Data[0] == 13)
            {
                return true;
            }

            LogMessage(MsrLogLevel.Information, "User canceled on amount confirm.");
            AbortRead(MsrOperationResult.UserCancel);
            return false;
        }

        private bool HandleSwipeEntryResponse(IRamResponse response)
        {
            // Swiped and keyed entry both fill in the encryption response; scanned entry does not.
            return HandleEntryResponse(response, "swiped", true, PopulateCardReadResponse);
        }

        private bool HandleManualEntryResponse(IRamResponse response)
        {
            return HandleEntryResponse(response, "keyed", true, PopulateManualEntryResponse);
        }

        private bool HandleScannedEntryResponse(IRamResponse response)
        {
            return HandleEntryResponse(response, "scanned", false, PopulateScannedEntryResponse);
        }

        /// <summary>
        /// Shared handler for swiped, keyed and scanned replies. Please Wait is shown before the
        /// response is even checked. A null response aborts as an unknown error. Failure codes map
        /// to cancel, timeout, read error or device error, and the last branch catches every
        /// remaining failure, so no failed reply reaches the data handling below.
        /// </summary>
        private bool HandleEntryResponse(IRamResponse response, string entryType, bool populateEncryptionResponse, Action<byte[]> populateResponseHandler)
        {
            SendMessageWaitReply(StandardRamCommands.DisplayText(_compatability.CanDisplayEcrPrompts, RamPrompt.PleaseWait, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this));

            if (response == null)
            {
                LogMessage(MsrLogLevel.Error, "HandleManualEntryResponse(): Received null response.");
                return AbortRead(MsrOperationResult.UnknownError);
            }

            if (!response.IsSuccess)
            {
                if (response.ResponseCode == 0xFFFF)
                {
                    LogMessage(MsrLogLevel.Information, "User canceled " + entryType + " entry.");
                    return AbortRead(MsrOperationResult.UserCancel);
                }
                else if (response.ResponseCode == 0x8E0A)
                {
                    LogMessage(MsrLogLevel.Information, "User timed out " + entryType + " entry.");
                    return AbortRead(MsrOperationResult.UserTimeout);
                }
                else if (response.ResponseCode == 0x8E83)
                {
                    LogMessage(MsrLogLevel.Information, "Reader error.");
                    return AbortRead(MsrOperationResult.ReadError);
                }
                else if (response.ResponseCode == 0x8E04)
                {
                    LogMessage(MsrLogLevel.Information, "Reader not available.");
                    return AbortRead(MsrOperationResult.DeviceError);
                }
                else if (response.IsSuccess == false)
                {
                    return AbortRead(MsrOperationResult.DeviceError, "handling " + entryType + " entry", response);
                }
            }

            // For card entry, the form factor is set to Card before the encryption fields are
            // filled in, then the type-specific populate action reads response.Data.
            if (populateEncryptionResponse)
            {
                _transactionContext.CardData.FormFactor = MsrLib.FormFactor.Card;
                PopulateEncryptionResponse();
            }
            populateResponseHandler(response.Data);
            // The branch depends on exact string matches with the entryType values passed by the
            // three wrappers.
            if (entryType == "swiped" || entryType == "keyed")
            {
                ContinueSwipeOrKeyedTransaction();
                return true;
            }

            // Scanned entry skips the swipe/keyed continuation and hands DoAuthorization to
            // TryRaisePaymentCardReadEvent instead of calling it directly.
            TryRaisePaymentCardReadEvent(DoAuthorization);
            return true;
        }

        /// <summary>
        /// Only the low byte of ResponseCode selects the case, so any code ending in 0A is treated
        /// as a fallback notice. Most cases only log. 0x00 marks the card inserted and clears the
        /// read failure, 0x09 sets the read failure, and 0x0A sets both the read failure and
        /// FallbackTriggered. For example, 0x00 followed by 0x0A leaves inserted and triggered set,
        /// and CreateFallbackTrackData then picks BrandNotPresent.
        /// </summary>
        private void ProcessEmvProgressMessage(IRamResponse response)
        {
            LogMessage(MsrLogLevel.Verbose, "EMV progress message: {0:X4}", response.ResponseCode);

            switch (RamUtil.GetLowByte(response.ResponseCode))
            {
                case 0x00:
                    LogMessage(MsrLogLevel.Verbose, "Chip card inserted");
                    _transactionContext.CardInserted = true;
                    _transactionContext.CardReadFailed = false;
                    break;
                case 0x01:
                    LogMessage(MsrLogLevel.Verbose, "User AID Prompt shown");
                    break;
                case 0x02:
                    LogMessage(MsrLogLevel.Verbose, "User selected AID");
                    break;
                case 0x03:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - Initial");
                    break;
                case 0x04:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - Retry");
                    break;
                case 0x05:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - Final");
                    break;
                case 0x06:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - In progress");
                    break;
                case 0x07:
                    LogMessage(MsrLogLevel.Verbose, "PIN Entry Successful");
                    break;
                case 0x08:
                    LogMessage(MsrLogLevel.Verbose, "PIN Entry Failed");
                    break;
                case 0x09:
                    LogMessage(MsrLogLevel.Verbose, "Chip Read error, re-insert");
                    _transactionContext.CardReadFailed = true;
                    break;
                case 0x0A:
                    LogMessage(MsrLogLevel.Verbose, "Chip Read error, do swipe");
                    _transactionContext.CardReadFailed = true;
                    _transactionContext.FallbackTriggered = true;
                    break;
                case 0x0B:
                    LogMessage(MsrLogLevel.Verbose, "Swipe read error, reswipe");
                    break;
                case 0x0C:
                    LogMessage(MsrLogLevel.Verbose, "Swipe read OK, insert instead");
                    break;
                case 0x0D:
                    LogMessage(MsrLogLevel.Verbose, "Contactless - revert to contact");
                    break;
                case 0x0E:
                    LogMessage(MsrLogLevel.Verbose, "Contactless - multiple cards detected");
                    break;
                case 0x0F:
                    LogMessage(MsrLogLevel.Verbose, "User pressed cancel");
                    break;
                case 0x10:
                    LogMessage(MsrLogLevel.Verbose, "Error reading contactless card");
                    break;
                case 0x11:
                    LogMessage(MsrLogLevel.Verbose, "Contactless card still in field");
                    break;
                case 0x12:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - Enter new PIN / Cardholder selecting language");
                    break;
                case 0x13:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - Validate new PIN");
                    break;
                case 0x14:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - Retry enter new PIN");
                    break;
                case 0x15:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - PIN Change failed");
                    break;
                case 0x16:
                    LogMessage(MsrLogLevel.Verbose, "PIN Prompt - PIN Change finished");
                    break;
                case 0x17:
                    LogMessage(MsrLogLevel.Verbose, "Contactless - try another card");
                    break;
                case 0x18:
                    LogMessage(MsrLogLevel.Verbose, "Contactless - revert to chip");
                    break;
                case 0x19:
                    LogMessage(MsrLogLevel.Verbose, "Keyed Entry - Begin key");
                    break;
                default:
                    LogMessage(MsrLogLevel.Warning, "Unrecognized Progress message: 0x{0:X4}", response.ResponseCode);
                    break;
            }
        }

        /// <summary>
        /// Raises an Authorize event that needs a response, with ChipMode set to true and the chip
        /// data currently in the context. This applies to fallback and keyed flows too. Please Wait
        /// is shown first only for fallback or keyed entry.
        /// </summary>
        private void DoAuthorization()
        {
            MsrOperationEventFields eventFields = GetCurrentMsrOperationEventFields();
            eventFields.ChipMode = true;
            eventFields.EventType = MsrEventType.Authorize;
            eventFields.ChipData = _transactionContext.PaymentOptions.ChipData;
            eventFields.NotificationType = MsrEventNotificationType.ResponseRequired;
            if (_transactionContext.FallbackTriggered || _transactionContext.CardData.EntryMode == "keyed")
            {
                SendMessageWaitReply(StandardRamCommands.DisplayText(_compatability.CanDisplayEcrPrompts, RamPrompt.PleaseWait, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this)); // Please Wait...
            }
            OnOperationEvent(eventFields);

        }

        /// <summary>
        /// Returns true without doing anything unless the validation mode is FreewayMac. Otherwise
        /// it has the device compute a request MAC over the key index, the supplemental data, the
        /// firmware type and app serial, the transaction type, the encrypted Track 2 and its KSN,
        /// the original amount in minor units, the entry mode, the chip data string, and the PIN
        /// block and its KSN.
        /// </summary>
        private bool BuildFreewayMac(MsrOperationEventFields f)
        {
            if (_transactionContext.PaymentOptions.ValidationMode != ValidationMode.FreewayMac)
            {
                return true;
            }

            LogMessage(MsrLogLevel.Information, "Generating Freeway validation MAC.");

            // Despite its name, amountString holds the string form of f.ChipData.
            string amountString = MsrEventArgs.GetChipDataString(f.ChipData);

            // The transaction type comes from the chip data saved at EMV start when it has that
            // tag. Otherwise it falls back to "20" for a Return and "00" for anything else.
            string transType = _transactionContext.EmvStartChipData?.GetStringValue(0x9C);
            if (transType == null)
            {
                transType = _transactionContext.PaymentOptions.PaymentMode == PaymentMode.Return ? "20" : "00";
            }

            int amount = GetOriginalTransactionAmountInMinorUnits(_transactionContext.PaymentState);
            StandardRamCommands.ComputeMACCommand build = StandardRamCommands.ComputeMACCommand.BuildRequestMac(
                _ramConfig.PellaRenKeyIndex,
                _transactionContext.PaymentOptions.SupplementalMacData,
                DeviceInstance.Properties.FirmwareTypeCode + ":" + DeviceInstance.Properties.AppSerialNumber, transType,
                _transactionContext.CardData.Track2Encrypted,
                _transactionContext.CardData.TrackKsn, amount,
                _transactionContext.CardData.EntryMode, amountString,
                _transactionContext.CardData.PinBlock, _transactionContext.CardData.PinKsn);


            IRamResponse response = SendMessageWaitReply(build);

            if (!response.IsSuccess)
            {
                // A failed MAC command aborts the read and returns false to
                // PerformPreAuthorizationVerification.
                AbortRead(MsrOperationResult.MacGenerationError, "Failed to generate transaction MAC.");
                return false;
            }

            StandardRamCommands.ComputeMACCommand.BuildMacResponse macResponse = new StandardRamCommands.ComputeMACCommand.BuildMacResponse(response);

            _transactionContext.Mac = macResponse.Mac;
            // MacKey is stored as the response KSN with "+" appended, and both values are copied
            // onto the outgoing event fields.
            _transactionContext.MacKey = macResponse.Ksn + "+";

            f.Mac = _transactionContext.Mac;
            f.MacKey = _transactionContext.MacKey;
            return true;
        }

        /// <summary>
        /// Has the device compute a response MAC over the approved amount in minor units, the
        /// approval code, the chip data and the host's supplemental data. A failed command gives
        /// MacGenerationError. Otherwise the host MacKey must match the device KSN, and the host
        /// Mac must match the device MAC, both ignoring case. An empty MacKey always counts as a
        /// mismatch.
        /// </summary>
        private MacVerificationResult VerifyFreewayMac(HostResponseData hrd)
        {
            LogMessage(MsrLogLevel.Information, "Verifying Freeway MAC.");

            int amount = GetAmountInMinorUnits(hrd.ApprovedAmount);
            StandardRamCommands.ComputeMACCommand build = StandardRamCommands.ComputeMACCommand.BuildResponseMac(
                _ramConfig.PellaRenKeyIndex,
                hrd.SupplementalMacData, amount, hrd.ApprovalCode, hrd.ChipData);

            IRamResponse response = SendMessageWaitReply(build);
            if (!response.IsSuccess)
            {
                return MacVerificationResult.MacGenerationError;
            }

            StandardRamCommands.ComputeMACCommand.BuildMacResponse macResponse = new StandardRamCommands.ComputeMACCommand.BuildMacResponse(response);

            if (string.IsNullOrEmpty(hrd.MacKey) || !(hrd.MacKey.Equals(macResponse.Ksn, StringComparison.InvariantCultureIgnoreCase)) || !(hrd.Mac.Equals(macResponse.Mac, StringComparison.InvariantCultureIgnoreCase)))
            {
                LogMessage(MsrLogLevel.Information, "Freeway MAC verification failed.");
                return MacVerificationResult.MacMismatchError;
            }
            else
            {
                LogMessage(MsrLogLevel.Information, "Freeway MAC verified.");
                return MacVerificationResult.Success;
            }
        }

        protected override bool PerformPreAuthorizationVerification(MsrOperationEventFields f)
        {
            // This hook depends entirely on BuildFreewayMac, so every non-MAC validation mode
            // passes.
            return BuildFreewayMac(f);
        }

        protected override HostResponseStatus ProcessHostResponse(PaymentAuthorizeResponseData responseData)
        {
            // Host handling is queued through ScheduleApc with the response data, and Pending is
            // returned at once. The real outcome comes later from DoProcessHostResponse.
            ScheduleApc(DoProcessHostResponse, responseData);
            return HostResponseStatus.Pending;
        }
    }
}
