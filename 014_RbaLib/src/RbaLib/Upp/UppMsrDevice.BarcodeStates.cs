/*
 * Reads files from the payment device in blocks, handles a few IOCTL requests (lane cycling,
 * reboot, language), finishes keycard reads and manual-entry BIN lookups, and drives the barcode
 * payment states. Configuration is saved to and restored from a JSON state file on the device.
 * That path uses ReadFile, deserialization, a version check and then deletion. The barcode
 * handlers are state-machine callbacks for two paths. Card read goes scan, wait for scan data,
 * then card read. Payment goes scan, optional card-read event, amount confirmation, host
 * authorization, optional referral, then payment result. Each handler moves on by calling
 * StateMachine.SetStateInDispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Text;

using MsrLib;
using MsrLib.Events;
using MsrLib.Logging;
using MsrLib.Rba;

using RbaLib.Upp.Configuration;
using RbaLib.Upp.Configuration.ManualEntry;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using RbaLib.Upp.Barcode;
using RbaLib.Upp.ManualEntry;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// Returns the whole file as bytes, or null when the name is empty or any request gets no
        /// reply or fails before the block loop. The out hash is the device's hash, uppercased and
        /// left-padded to eight characters.
        /// </summary>
        internal byte[] ReadFile(string file, out string hash)
        {
            // Assigned first so the out parameter is null on every early return.
            hash = null;
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            List<byte> fileContent = new List<byte>();
            // The format chosen here, or its Base64 replacement below, is reused for every later
            // block request of the same file.
            RetrieveFileRequest.FormatType fileFormat = RetrieveFileRequest.FormatType.PlainText;
            var fileResponse = CommManager.SendAndReceive<RetrieveFileResponse>(
                RetrieveFileRequest.Serialize(
                    ConfigurationManager.DeviceEncoding, file, RetrieveFileRequest.RecordType.StartFileFromTheBeginning,
                    fileFormat), RetrieveFileResponse.Filter, RetrieveFileResponse.Parse, 15000);
            if (fileResponse == null) // error reading file
            {
                return null;
            }
            // On this result the whole read restarts from the beginning in Base64 format rather
            // than resuming.
            if (fileResponse.ReadResult == RetrieveFileResponse.Result.ErrorConvertingToBase64)
            {
                // the reader can continue by switching to base64 format
                fileFormat = RetrieveFileRequest.FormatType.Base64;
                fileResponse = CommManager.SendAndReceive<RetrieveFileResponse>(
                        RetrieveFileRequest.Serialize(
                            ConfigurationManager.DeviceEncoding, file,
                            RetrieveFileRequest.RecordType.StartFileFromTheBeginning, fileFormat),
                        RetrieveFileResponse.Filter, RetrieveFileResponse.Parse, 15000);
                if (fileResponse == null)
                {
                    // error reading file
                    return null;
                }
            }
            // After any retry, any nonzero result aborts the read, including a second conversion
            // failure.
            if ((int)fileResponse.ReadResult != 0)
            {
                // error reading file
                return null;
            }
            fileContent.AddRange(fileResponse.FilePart);
            // Example: a device hash of "1a2b3c" becomes "001A2B3C"; longer values are left
            // unchanged by PadLeft.
            hash = fileResponse.FileHash.ToUpper().PadLeft(8, '0');
            // Block 1 came with the first response, so the loop asks for blocks 2 through
            // TotalBlocks inclusive; a TotalBlocks of 0 or 1 skips it.
            for (int blockCounter = 2; blockCounter <= fileResponse.TotalBlocks; blockCounter++)
            {
                fileResponse = CommManager.SendAndReceive<RetrieveFileResponse>(
                    RetrieveFileRequest.Serialize(
                        ConfigurationManager.DeviceEncoding, file, RetrieveFileRequest.RecordType.NextDataBlock,
                        fileFormat), RetrieveFileResponse.Filter, RetrieveFileResponse.Parse, 15000);
                if (fileResponse == null)
                {
                    // error reading file
                    return null;
                }
                // Inside the loop a failed block throws through ThrowLastError, unlike the null
                // returns for failures before it.
                if ((int)fileResponse.ReadResult != 0)
                {
                    // error reading file
                    CommManager.ThrowLastError("ReadFile_Loop");
                }
                // Blocks must arrive strictly in order; a reply for any other block number throws
                // instead of being appended out of sequence.
                if (fileResponse.CurrentBlock != blockCounter)
                {
                    // what do we have here?, bailing out
                    CommManager.ThrowLastError("ReadFile_UnexpectedBlock");
                }
                fileContent.AddRange(fileResponse.FilePart);
            }
            return fileContent.ToArray();
        }

        /// <summary>
        /// arg is a bit mask: bit 1 reports the lane closed and bit 2 reports it open, in that
        /// order. A value of 3 therefore closes and then reopens the lane. Returns null in every
        /// case.
        /// </summary>
        private object IoctlCycleOffline(object arg)
        {
            int type;
            if (arg == null)
            {
                // With no argument an open lane is cycled (3 = close then open) and a closed lane
                // is left alone (0 = no events).
                type = _laneOpen ? 3 : 0;
            }
            else
            {
                type = (int)arg;
            }
            if ((type & 1) != 0)
            {
                OnLaneOpenChanged(false);
            }
            if ((type & 2) != 0)
            {
                OnLaneOpenChanged(true);
            }
            return null;
        }
        /// <summary>
        /// Sends the reboot message and returns true at once; the device's return is not awaited.
        /// </summary>
        private object IoctlWarmBoot(object arg)
        {
            LogMessage(MsrLogLevel.Debug1, "Reboot requested via IOCTL");
            CommManager.SendMessage(RebootRequest.Serialize(ConfigurationManager.DeviceEncoding));
            // No handshake with ending reboot.
            return true;
        }
        /// <summary>
        /// Returns true when languages were changed or defaults restored, and false for an unknown
        /// code or a restore that was not needed. Matching is case-insensitive, so "EN" and "en"
        /// behave the same.
        /// </summary>
        private object IoctlSetDeviceLanguage(object arg)
        {
            var language = arg as string;
            if (string.IsNullOrEmpty(language))
            {
                // _languageHasChanged records that a code set below is in effect, so a null or
                // empty argument only resets defaults after an earlier change.
                if (!_languageHasChanged)
                {
                    // Nothing to do
                    return false;
                }
                _languageHasChanged = false;
                // Restore defaults
                ConfigurationManager.ChangeDefaultLanguage(ConfigurationManager.LanguageSupport.Default);
                ConfigurationManager.ChangeCurrentLanguage(ConfigurationManager.LanguageSupport.Default);
                return true;
            }
            // Each supported code sets both the default and the current language to the same
            // device value.
            switch (language.ToLowerInvariant())
            {
                case "en":
                    _languageHasChanged = true;
                    ConfigurationManager.ChangeDefaultLanguage("1");
                    ConfigurationManager.ChangeCurrentLanguage("1");
                    return true;
                case "es":
                    _languageHasChanged = true;
                    ConfigurationManager.ChangeDefaultLanguage("2");
                    ConfigurationManager.ChangeCurrentLanguage("2");
                    return true;
                case "fr":
                    _languageHasChanged = true;
                    ConfigurationManager.ChangeDefaultLanguage("3");
                    ConfigurationManager.ChangeCurrentLanguage("3");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts exactly one MIFARE Classic 1k or 4k card from a successful contactless keycard
        /// read, stores it on the context and moves to PaymentTokenReadHeader. Every other outcome
        /// aborts with a ReadError result.
        /// </summary>
        private void OnKeycardCardRead(UppTransactionContext transactionContext, ContactlessModeRequest request)
        {
            if (request.MessageSubType == UppContactlessCardSubtype.ContactlessKeyCard)
            {
                if (request.Status != ContactlessModeRequest.ContactlessModeStatus.Success)
                {
                    // A failed read status is the only abort here that skips the
                    // cancel-transaction soft reset.
                    AbortKeycardOperationInDispatch(transactionContext, OperationEventUtils.CreateFailureResult(MsrOperationResult.ReadError, $"Keycard read failed: {request.Status}"), false);
                    return;
                }
                if (!request.Cards.Any())
                {
                    AbortKeycardOperationInDispatch(transactionContext, OperationEventUtils.CreateFailureResult(MsrOperationResult.ReadError, "No data read from keycard"), true);
                    return;
                }
                if (request.Cards.Count > 1)
                {
                    AbortKeycardOperationInDispatch(transactionContext, OperationEventUtils.CreateFailureResult(MsrOperationResult.ReadError, $"Reading multiple keycards is not supported"), true);
                    return;
                }
                ContactlessModeRequest.CardRecord card = request.Cards.First();
                // Any other card type, including other MIFARE types, is logged and aborted below.
                if (card.CardType == ContactlessModeRequest.MifareCardType.Classic1k || card.CardType == ContactlessModeRequest.MifareCardType.Classic4k)
                {
                    // valid
                    transactionContext.KeycardRecord = card;
                    StateMachine.SetStateInDispatch(UppStateId.PaymentTokenReadHeader);
                    return;
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "Unsupported keycard card type: {0}", card.CardType);
                    AbortKeycardOperationInDispatch(transactionContext, OperationEventUtils.CreateFailureResult(MsrOperationResult.ReadError, $"Unsupported keycard type: {card.CardType}"), true);
                    return;
                }
            }
            else
            {
                LogMessage(MsrLogLevel.Warning, "Unsupported message subtype: {0}", request.MessageSubType);
                AbortKeycardOperationInDispatch(transactionContext, OperationEventUtils.CreateFailureResult(MsrOperationResult.ReadError, $"Unsupported message subtype: {request.MessageSubType}"), true);
            }
        }

        /// <summary>
        /// Optionally cancels the device transaction, then stores the failure event on the context
        /// and enters KeycardInitiateAbort. The event is not raised from here.
        /// </summary>
        private void AbortKeycardOperationInDispatch(UppTransactionContext transactionContext, MsrOperationEventFields eventFields, bool sendReset)
        {
            // send response
            if (sendReset)
            {
                CommManager.SendMessage(SoftResetRequest.Serialize(ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
            }
            // set error and report it back
            transactionContext.CachedAbortEvent = eventFields;
            StateMachine.SetStateInDispatch(UppStateId.KeycardInitiateAbort);
        }

        /// <summary>
        /// Completes a dynamic manual-entry BIN lookup. It records the card brand, reads the
        /// manual-entry setting for the returned card type and replies to the device with the
        /// validation mode built from that setting. Missing callback data aborts the operation with
        /// a DriverError result instead.
        /// </summary>
        private void OnManualEntryBinmapLookupEventCompleted(MsrEventInternalCallbacks obj)
        {
            BinmapLookupEventCallbacks binmapObj = obj as BinmapLookupEventCallbacks;
            if (binmapObj == null)
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Binmap lookup event callback was null");
                // send abort
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Binmap lookup callback failure"));
                return;
            }
            // The callback state carries both the transaction context and the original device
            // request that the reply below echoes back.
            var eventState = binmapObj.State as DynamicManualEntryBinmapLookupEventState;
            if (eventState == null)
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Binmap lookup event failure: state was null");
                // send abort
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Binmap lookup callback failure"));
                return;
            }
            LogMessage(MsrLogLevel.Verbose, "Binmap lookup response: Card type: {0} Brand: {1}", binmapObj.CardType, binmapObj.CardBrand);
            eventState.TransactionContext.CardBrand = binmapObj.CardBrand;
            var setting = ConfigurationManager.GetDynamicManualEntrySettingForCardType(binmapObj.CardType);
            LogMessage(MsrLogLevel.Verbose, "Dynamic manual entry setting: CVV Required: {0} Expiration Date Required: {1}", setting.CvvRequired, setting.ExpirationDateRequired);
            DynamicManualEntryFlowResponse.ValidationMode validationMode;
            // The two required flags map onto four modes; for example CVV required and expiration
            // date not required gives CvvRequired.
            if (setting.CvvRequired && setting.ExpirationDateRequired)
            {
                validationMode = DynamicManualEntryFlowResponse.ValidationMode.ExpirationDataAndCvvRequired;
            }
            else if (setting.CvvRequired)
            {
                validationMode = DynamicManualEntryFlowResponse.ValidationMode.CvvRequired;
            }
            else if (setting.ExpirationDateRequired)
            {
                validationMode = DynamicManualEntryFlowResponse.ValidationMode.ExpirationDateRequired;
            }
            else
            {
                validationMode = DynamicManualEntryFlowResponse.ValidationMode.NoExpirationDataOrCvvRequired;
            }
            CommManager.SendMessage(DynamicManualEntryFlowResponse.Serialize(ConfigurationManager.DeviceEncoding, validationMode, eventState.Request));
        }

        protected override MsrDevicePaymentOperation CreatePaymentOperation(PaymentOptions mpp)
        {
            return new UppPaymentOperation(mpp, this);
        }

        /// <summary>
        /// Restores saved configuration from the device state file, then deletes that file.
        /// </summary>
        internal void RestoreFromStateFileAndDelete()
        {
            // A null result is treated as no state file on the device.
            var fileContents = ReadFile("FPUPPSTATE.JSN");
            if (fileContents == null)
            {
                // no file, nothing to do
                LogMessage(MsrLogLevel.Information, "No state file on device");
                return;
            }
            UppConfigurationStateFile configFile;
            try
            {
                configFile = UppConfigurationStateFile.Deserialize(Utils.UppEncoding.GetString(fileContents));
            }
            catch (Exception ex)
            {
                // A file that cannot be deserialized is left on the device, because the return
                // skips the delete below.
                LogMessage(MsrLogLevel.Error, "Could not deserialize state configuration: {0}", ex);
                // bad file?
                return;
            }
            // The file is deleted after this call even when RestoreFromStateFile rejects it for
            // version, so a stale file is applied at most once.
            RestoreFromStateFile(configFile);
            DeleteFile("FPUPPSTATE.JSN", "HOST");
        }

        /// <summary>
        /// Writes the given settings as state-file version 1, stamped with the device's current UPP
        /// version and local time. Returns true only when SendFileToDevice reports 0.
        /// </summary>
        private bool SaveStateFileToDevice(List<ConfigurationSetting> settings)
        {
            var stateFile = new UppConfigurationStateFile(1, ConfigurationManager.GetUnitData(false).GetUppVersion().ToString(), DateTime.Now, settings);
            var jsonMessageString = stateFile.Serialize(true);
            return SendFileToDevice("FPUPPSTATE.JSN", Utils.UppEncoding.GetBytes(jsonMessageString), false, 0, false) == 0;
        }

        /// <summary>
        /// Applies the saved settings only when the file format version is at most 1, the recorded
        /// UPP version exactly equals the device's, and at least one setting is present. Otherwise
        /// it logs and returns without changes.
        /// </summary>
        private void RestoreFromStateFile(UppConfigurationStateFile configFile)
        {
            if (configFile.Version > 1)
            {
                LogMessage(MsrLogLevel.Error, "Unsupported state file version: {0}: Maximum supported version: {1}", configFile.Version, 1);
                return;
            }
            // A future timestamp is only logged as a warning; the restore still goes ahead.
            if (configFile.TimeStamp > DateTime.Now)
            {
                LogMessage(MsrLogLevel.Warning, "State file timestamp is in the future. Double check the system clock: {0}", configFile.TimeStamp);
            }
            var version = new Version(configFile.UppVersion);
            // Version equality compares every component, so "1.2" and "1.2.0" count as different
            // versions.
            if (version != ConfigurationManager.GetUnitData(false).GetUppVersion())
            {
                LogMessage(MsrLogLevel.Warning, "State file version {0} does not match device version {1}, discarding file", configFile.UppVersion, ConfigurationManager.GetUnitData(false).GetUppVersion());
                return;
            }
            if (!configFile.ConfigurationSettings.Any())
            {
                LogMessage(MsrLogLevel.Information, "No configuration settings in the state file to restore");
                return;
            }
            LogMessage(MsrLogLevel.Information, "Restoring configuration from state file");
            ConfigurationManager.SetConfigurationValues(configFile.ConfigurationSettings);
        }

        #region Barcode handling

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnEnterStateCardReadStartBarcodeRead(UppTransactionContext transactionContext)
        {
            // The card-read path waits in its own state so that a form-entry reply can fall back
            // to card reading.
            StartBarcodeScanOperation(transactionContext, UppStateId.CardReadWaitForBarcodeScanResponse);
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnMessageReceivedWaitingForCardReadBarcodeResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            // Scan data and form-entry replies are handled here; any other message goes to the
            // default handler.
            if (UppMessageId.BarcodeReaderScanData == message.MessageId)
            {
                OnBarcodeScan(transactionContext, (BarcodeReaderScanDataResponse)message);
                return;
            }
            if (UppMessageId.FormEntryRequest == message.MessageId)
            {
                // The forced entry mode comes from the card-read options, and
                // CardReadStartCardRead is the state passed as the card-read fallback.
                OnBarcodeScanFormEntryResponse(transactionContext, (FormEntryResponse)message, transactionContext.CardReadOptions.ForcedEntryMode, UppStateId.CardReadStartCardRead);
                return;
            }
            DefaultOnMessageReceived(transactionContext, message);
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnEnterStatePaymentStartBarcodeScan(UppTransactionContext transactionContext)
        {
            // Same start as the card-read path but with the payment wait state, so replies reach
            // the payment handler below.
            StartBarcodeScanOperation(transactionContext, UppStateId.PaymentWaitForBarcodeScanResponse);
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnMessageReceivedWaitingForPaymentBarcodeResponse(UppTransactionContext transactionContext, UppMessage message)
        {
            if (UppMessageId.BarcodeReaderScanData == message.MessageId)
            {
                OnBarcodeScan(transactionContext, (BarcodeReaderScanDataResponse)message);
                return;
            }
            if (UppMessageId.FormEntryRequest == message.MessageId)
            {
                // Unlike the card-read path, the forced entry mode comes from PaymentOptions and
                // the fallback target is PaymentStartCardRead.
                OnBarcodeScanFormEntryResponse(transactionContext, (FormEntryResponse)message, transactionContext.PaymentOptions.ForcedEntryMode, UppStateId.PaymentStartCardRead);
                return;
            }
            DefaultOnMessageReceived(transactionContext, message);
        }

        /// <summary>
        /// When card-read events are enabled, raises a response-required CardRead event carrying
        /// the barcode data. It then waits for OnBarcodeCardReadEventComplete instead of changing
        /// state here. Otherwise it goes straight to amount confirmation.
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnEnterStatePaymentBarcodeSendCardReadEvent(UppTransactionContext transactionContext)
        {
            if (transactionContext.PaymentOptions.EnableCardReadEvent)
            {
                // No cashback amount is passed at this stage; the authorize event below includes
                // it.
                MsrOperationEventFields eventFields = OperationEventUtils.BuildBarcodeEventFields(MsrOperationType.CardRead,
                    MsrEventType.CardRead, MsrEventNotificationType.ResponseRequired, MsrOperationResult.Unspecified,
                    transactionContext.BarcodeData, transactionContext.PaymentOptions.ForceCardType ?? String.Empty,
                    transactionContext.PaymentOptions.Amount, null, transactionContext.FallbackMode);
                // The transaction context rides along as UserData so the completion handler can
                // reach it.
                var eventCallbacks = new CardReadEventCallbacks(CurrentOperation, logShim)
                {
                    UserData = transactionContext
                };
                eventCallbacks.EventComplete += OnBarcodeCardReadEventComplete;
                eventFields.EventCallbacks = eventCallbacks;
                // Nesting is enabled before raising the event, as in the authorize step below.
                CurrentOperation.SetNestingEnabled(true);
                OnOperationEvent(eventFields);
            }
            else
            {
                StateMachine.SetStateInDispatch(UppStateId.PaymentBarcodeConfirmAmount);
            }
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnEnterStatePaymentBarcodeConfirmAmount(UppTransactionContext transactionContext)
        {
            // Reuses the non-EMV amount confirmation with the barcode states: its wait state, the
            // authorize state and RequestPin as the other target.
            OnNonEmvPaymentEnterStateConfirmAmount(transactionContext, UppStateId.PaymentBarcodeWaitForConfirmAmountResponse,
                UppStateId.PaymentBarcodeAuthorizePayment, UppStateId.RequestPin);
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnMessageReceivedWaitingForBarcodeAmountConfirmation(UppTransactionContext transactionContext, UppMessage message)
        {
            if (UppMessageId.FormEntryRequest == message.MessageId)
            {
                // Passes the same authorize and RequestPin targets as when entering the
                // confirmation state, so both steps agree on where the flow continues.
                ProcessNonEmvConfirmAmountResponse(transactionContext, (FormEntryResponse)message, UppStateId.PaymentBarcodeAuthorizePayment,
                    UppStateId.RequestPin);
                return;
            }
            DefaultOnMessageReceived(transactionContext, message);
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnEnterStatePaymentBarcodeAuthorizePayment(UppTransactionContext transactionContext)
        {
            // Shows the authorizing prompt, raises a response-required Payment Authorize event
            // with the barcode data, amount and cashback, and then waits for the host reply.
            DisplayMessage(UppFormPrompts.AUTHORIZING);
            MsrOperationEventFields eventFields = OperationEventUtils.BuildBarcodeEventFields(MsrOperationType.Payment,
                MsrEventType.Authorize, MsrEventNotificationType.ResponseRequired, MsrOperationResult.Unspecified,
                transactionContext.BarcodeData, transactionContext.PaymentOptions.ForceCardType ?? String.Empty,
                transactionContext.PaymentOptions.Amount, transactionContext.CashbackAmount, transactionContext.FallbackMode);
            // The fallback mode used in the event is also kept on the payment state alongside the
            // event.
            transactionContext.PaymentState.FallbackReason = transactionContext.FallbackMode;
            CurrentOperation.SetNestingEnabled(true);
            OnOperationEvent(eventFields);
            // The state changes after OnOperationEvent returns; the host answer is handled by
            // OnHostResponseWaitingForBarcodeAuthorizationResponse.
            StateMachine.SetStateInDispatch(UppStateId.PaymentBarcodeWaitForHostAuthorizationResponse);
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnHostResponseWaitingForBarcodeAuthorizationResponse(UppTransactionContext transactionContext, PaymentAuthorizeResponseData responseData)
        {
            // Stored before the referral check, so the original host response stays on the context
            // even when a referral follows.
            transactionContext.HostResponseData = responseData.HostResponseData;
            // When StartReferral returns true the result is not processed now; the referral
            // handler below produces it.
            if (StartReferral(transactionContext, responseData))
            {
                // tell the device we need to start referral
                StateMachine.SetStateInDispatch(UppStateId.WaitForNonEmvHostReferralResult);
            }
            else
            {
                // The barcode-specific processor handles a direct answer, while the referral
                // answer below goes through the non-EMV processor.
                ProcessBarcodeHostAuthorizationResponse(transactionContext, responseData.HostResponseData);
                StateMachine.SetStateInDispatch(UppStateId.DisplayPaymentResult);
            }
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "StateMachine method")]
        private void OnHostResponseWaitForBarcodeHostReferralResult(UppTransactionContext transactionContext, PaymentAuthorizeResponseData responseData)
        {
            // The referral answer is kept in ReferralResponseData, apart from the first host
            // response, and both paths end in DisplayPaymentResult.
            HostResponseData referralHostResponseData = responseData.HostResponseData;
            transactionContext.ReferralResponseData = referralHostResponseData;
            ProcessNonEmvHostAuthorizationResponse(transactionContext, referralHostResponseData);
            StateMachine.SetStateInDispatch(UppStateId.DisplayPaymentResult);
        }
        #endregion
    }
}
