using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using MsrLib;
using MsrLib.Logging;
using RbaLib.Ram;
using static RamLib.RamUtil;

namespace RamLib
{
    /// <summary>
    /// The payment flow steps the other pieces call: ending a payment (abort, tear-down, EMV stop),
    /// filling the event fields from the terminal's replies, online PIN, the host response and the
    /// final result, and the display operation.
    /// </summary>
    partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
    {
        /// <summary>
        /// Display rows the driver writes progress text to. Chosen: row 2, the amount row of the
        /// two-line confirm prompt ("Amount OK?\n£AMOUNT"), which DisplayFormattedText also uses.
        /// </summary>
        private static class DisplayLine
        {
            public const ushort ConfirmAmount = 2;
        }

        /// <summary>
        /// Set once the payment's final event (complete or failed) has been posted, so that ending
        /// the terminal's EMV session afterwards posts no second one.
        /// </summary>
        private bool _finalEventPosted;

        #region Ending a payment

        private bool AbortRead(MsrOperationResult result)
        {
            return AbortRead(CreateFailureResult(result, null));
        }

        private bool AbortRead(MsrOperationResult result, string errorMessage)
        {
            return AbortRead(CreateFailureResult(result, errorMessage));
        }

        private bool AbortRead(MsrOperationResult result, string errorTiming, IRamResponse response)
        {
            return AbortRead(CreateFailureResult(result, errorTiming, response));
        }

        /// <summary>
        /// Posts the failure and ends the payment; always true, so a response handler can return it.
        /// </summary>
        private bool AbortRead(MsrOperationEventFields f)
        {
            LogMessage(MsrLogLevel.Warning, (f.ErrorMessage ?? "Unspecified error") + ", aborting transaction");
            OnOperationEvent(f);
            _finalEventPosted = true;
            TearDownPaymentOperation(false);
            return true;
        }

        /// <summary>
        /// Ends the payment. abortedByPos: the POS or the terminal cancelled it, which is reported
        /// as a user cancel. An EMV session open on the terminal is stopped first and the stop's
        /// reply completes the operation; otherwise it completes at once.
        /// </summary>
        private void TearDownPaymentOperation(bool abortedByPos)
        {
            if (abortedByPos && !_finalEventPosted && CurrentOperation != null)
            {
                string message = CurrentOperation.IsAborted ? CurrentOperation.AbortMessage : "Payment cancelled";
                OnOperationEvent(CreateFailureResult(MsrOperationResult.UserCancel, message));
                _finalEventPosted = true;
            }

            if (_abortNextAction == OperationAbortMode.StopEmv)
            {
                SendEmvStopCommand(null, CardRemovalNextStep.EndTransaction);
                return;
            }

            FinishPaymentOperation();
        }

        /// <summary>
        /// Stops the EMV session on the terminal; the reply ends the payment or restarts it.
        /// </summary>
        private void SendEmvStopCommand(byte[] data, CardRemovalNextStep nextStep)
        {
            _cardRemovedNextStep = nextStep;
            // While the stop is under way there is nothing more a cancel could do.
            _abortNextAction = OperationAbortMode.NoAbort;
            if (!SendAsyncEmvCommand(new StandardRamCommands.EmvStopTransactionEmvCommand(data), HandleEmvStopResponse))
            {
                LogMessage(MsrLogLevel.Warning, "SendEmvStopCommand(): the stop could not be sent.");
                _abortNextAction = OperationAbortMode.AbortImmediately;
                EndAfterEmvStop();
            }
        }

        private bool HandleEmvStopResponse(IRamResponse response)
        {
            if (response != null && !response.IsSuccess)
                LogMessage(MsrLogLevel.Warning, "EMV stop: " + ErrorParser.ParseError(response));

            _abortNextAction = OperationAbortMode.AbortImmediately;

            if (_cardRemovedNextStep == CardRemovalNextStep.RestartTransaction
                && CurrentOperation != null && !CurrentOperation.IsAborted && !CurrentOperation.IsAbortPending)
            {
                LogMessage(MsrLogLevel.Information, "EMV session stopped, restarting the payment.");
                DoBeginPayment(_transactionContext.PaymentOptions);
                return true;
            }

            if (_cardRemovedNextStep == CardRemovalNextStep.RaiseSignatureVerification && _pendingSignatureVerifyEvent != null)
            {
                MsrOperationEventFields f = _pendingSignatureVerifyEvent;
                _pendingSignatureVerifyEvent = null;
                OnOperationEvent(f);
                _finalEventPosted = true;
            }

            EndAfterEmvStop();
            return true;
        }

        private void EndAfterEmvStop()
        {
            // A stop asked for by a cancel (CancelPayment) has no event posted yet.
            if (!_finalEventPosted && CurrentOperation != null)
            {
                string message = CurrentOperation.IsAborted ? CurrentOperation.AbortMessage : "Payment cancelled";
                OnOperationEvent(CreateFailureResult(MsrOperationResult.UserCancel, message));
            }
            FinishPaymentOperation();
        }

        private void FinishPaymentOperation()
        {
            _abortNextAction = OperationAbortMode.AbortImmediately;
            _finalEventPosted = false;
            _handlingCardReadEvent = false;
            SetOperationComplete();
            GotoIdleState();
        }

        #endregion

        #region Event fields

        /// <summary>
        /// A new event built from the card data gathered so far, with the payment's amount and chip
        /// data, so each event posted is its own object.
        /// </summary>
        private MsrOperationEventFields GetCurrentMsrOperationEventFields()
        {
            var f = new MsrOperationEventFields();
            foreach (FieldInfo field in typeof(MsrOperationEventFields).GetFields(BindingFlags.Public | BindingFlags.Instance))
                field.SetValue(f, field.GetValue(_transactionContext.CardData));

            if (_transactionContext.PaymentOptions != null)
            {
                f.TransactionAmount = _transactionContext.PaymentOptions.Amount;
                f.ChipData = _transactionContext.PaymentOptions.ChipData;
            }
            return f;
        }

        /// <summary>
        /// The terminal's encryption status (84 00): a reply with data means the card data comes
        /// encrypted, and the data is the key serial number.
        /// </summary>
        private void PopulateEncryptionResponse()
        {
            IRamResponse response = SendMessageWaitReply(new StandardRamCommands.GetEncryptedDataStatusE2ECommand());
            RamTransactionContext.RamCardData card = _transactionContext.CardData;
            if (response != null && response.IsSuccess && response.Data != null && response.Data.Length > 0)
            {
                card.MsrType = "ingenico";
                card.EncryptionMode = "onguard";
                card.Encrypted = true;
                card.TrackKsn = PrintableString.CreateRawStringNoBrackets(response.Data);
            }
            else
            {
                card.Encrypted = false;
                card.TrackKsn = null;
            }
        }

        /// <summary>
        /// One track record of a card read: the bytes at offset (maskedLength of them) are the
        /// track as the terminal gives it, the encrypted track when encryption is on and the
        /// record has an encrypted length, else the clear track.
        /// </summary>
        private void PopulateTrackData(Track track, int encryptedTrackLength, byte[] data, int offset, int maskedTrackLength)
        {
            if (offset + maskedTrackLength > data.Length)
                maskedTrackLength = Math.Max(0, data.Length - offset);
            string trackText = Encoding.ASCII.GetString(data, offset, maskedTrackLength);
            RamTransactionContext.RamCardData card = _transactionContext.CardData;
            bool encrypted = card.Encrypted && encryptedTrackLength > 0;

            switch (track)
            {
                case Track.Track1:
                    if (encrypted)
                    {
                        card.Track1Encrypted = trackText;
                    }
                    else
                    {
                        card.Track1 = (SecretString)trackText;
                        card.NameOnCard = MsrPaymentUtil.ExtractNameFromTrack1(trackText);
                    }
                    break;
                case Track.Track2:
                    if (encrypted)
                        card.Track2Encrypted = trackText;
                    else
                        card.Track2 = (SecretString)trackText;
                    break;
                case Track.Track3:
                    card.Track3 = trackText;
                    break;
                default:
                    LogMessage(MsrLogLevel.Warning, "Unknown track {0} in card data.", (int)track);
                    break;
            }
        }

        private void PopulateTrackRecords(byte[] data, int offset)
        {
            while (data != null && offset + 5 <= data.Length)
            {
                Track track = (Track)data[offset++];
                int encryptedTrackLength = data[offset++] << 8 | data[offset++];
                int maskedTrackLength = data[offset++] << 8 | data[offset++];
                PopulateTrackData(track, encryptedTrackLength, data, offset, maskedTrackLength);
                offset += maskedTrackLength;
            }
            _transactionContext.CardData.Track2Masked = RamUtil.GetMaskedTrack2(_transactionContext.CardData.Track2Encrypted, _transactionContext.CardData.Track2);
        }

        /// <summary>
        /// A swiped card: the reply is the track records (track, 2-byte encrypted length, 2-byte
        /// masked length, data) that the fallback read also gives, without its status byte.
        /// </summary>
        private void PopulateCardReadResponse(byte[] data)
        {
            _transactionContext.CardData.EntryMode = "swiped";
            if (_transactionContext.PaymentState != null)
                _transactionContext.PaymentState.CardEntryMode = CardEntryMode.swiped;
            PopulateTrackRecords(data, 0);
            PopulateCardReadResponseValidation();
        }

        /// <summary>
        /// A keyed card: the terminal returns the entered card as the same track records.
        /// </summary>
        private void PopulateManualEntryResponse(byte[] data)
        {
            _transactionContext.CardData.EntryMode = "keyed";
            if (_transactionContext.PaymentState != null)
                _transactionContext.PaymentState.CardEntryMode = CardEntryMode.keyed;
            PopulateTrackRecords(data, 0);
            PopulateCardReadResponseValidation();
        }

        /// <summary>
        /// A scanned barcode: the reply is the barcode's text.
        /// </summary>
        private void PopulateScannedEntryResponse(byte[] data)
        {
            _transactionContext.CardData.EntryMode = "scanned";
            string barcodeText = data == null ? string.Empty : Encoding.ASCII.GetString(data);
            _transactionContext.CardData.InputData = new SecuredString(barcodeText, SecurityMode.None);
        }

        /// <summary>
        /// Fields derived from the tracks read: the masked PAN and, from a clear track 1, the name.
        /// </summary>
        private void PopulateCardReadResponseValidation()
        {
            RamTransactionContext.RamCardData card = _transactionContext.CardData;
            if (card.Track2 != null)
                card.PanMasked = MsrPaymentUtil.GetMaskedPan(MsrPaymentUtil.ExtractPanFromTrack2(card.Track2, true), '*', 6, 4);
            else if (!string.IsNullOrEmpty(card.Track2Masked))
                card.PanMasked = MsrPaymentUtil.ExtractPanFromTrack2(card.Track2Masked);
            if (card.Track2 == null && string.IsNullOrEmpty(card.Track2Encrypted))
                LogMessage(MsrLogLevel.Warning, "Card read returned no track 2 data.");
        }

        /// <summary>
        /// A chip read (contact or contactless): the event carries the chip data of the reply.
        /// </summary>
        private void PopulateEmvResponse()
        {
            RamTransactionContext.RamCardData card = _transactionContext.CardData;
            card.ChipMode = true;
            card.EntryMode = _transactionContext.PaymentState.CardEntryMode == CardEntryMode.ricc ? "ricc" : "icc";
            card.FormFactor = MsrLib.FormFactor.Card;
            card.ChipData = _transactionContext.PaymentOptions.ChipData;
            card.FallbackReason = FallbackMode.NoFallback;
        }

        /// <summary>
        /// The values of a data object list reply: after the status byte, each supported tag's value
        /// in list order, its full length, or for a variable tag a length byte and that many bytes.
        /// A value left all FF or all 00 by the terminal (the "if missing" formats) is dropped, a
        /// null-padded one is cut at its padding.
        /// </summary>
        private ChipData ParseDolData(byte[] data, List<TagData> tags)
        {
            var elements = new List<ChipDataElement>();
            int offset = 1;
            foreach (TagData tag in tags)
            {
                if (!tag.IsSupported(_compatability.Version))
                    continue;
                if (data == null || offset >= data.Length)
                    break;

                int length = tag.Length;
                if (tag.Format == TagData.TagFormat.Variable)
                    length = data[offset++];
                length = Math.Min(length, data.Length - offset);

                byte[] value = new byte[length];
                Array.Copy(data, offset, value, 0, length);
                offset += length;

                if (tag.Format == TagData.TagFormat.FFilledIfMissing && Array.TrueForAll(value, b => b == 0xFF))
                    continue;
                if (tag.Format == TagData.TagFormat.ZeroFilledIfMissing && Array.TrueForAll(value, b => b == 0x00))
                    continue;
                if (tag.Format == TagData.TagFormat.NullPadded)
                {
                    int end = Array.IndexOf(value, (byte)0);
                    if (end >= 0)
                        Array.Resize(ref value, end);
                }

                elements.Add(new ChipDataElement(tag.Tag, value));
            }
            return new ChipData(elements);
        }

        #endregion

        #region Online PIN and authorization

        /// <summary>
        /// A debit account needs the cardholder's PIN before authorization; it is asked for on the
        /// terminal (Get DUKPT PIN) and the reply goes on to authorization.
        /// </summary>
        private void GetOnlinePinDataAsyncOrProceedToAuthorization()
        {
            RamTransactionContext.RamCardData card = _transactionContext.CardData;
            string track2 = card.Track2Encrypted ?? (card.Track2 == null ? null : (string)card.Track2);
            if (card.CardType != "debit" || !string.IsNullOrEmpty(card.PinBlock) || string.IsNullOrEmpty(track2))
            {
                DoAuthorization();
                return;
            }

            string language = GetCurrentCardholderLanguage() ?? _ramConfig.DefaultLanguage ?? "en";
            LogMessage(MsrLogLevel.Verbose, "Requesting online PIN");
            _abortNextAction = OperationAbortMode.SendCancelCommand;
            SendAsyncSimpleCommand(StandardRamCommands.GetDukptPin.Create(track2, language, _ramConfig.DefaultOnlinePinKeyIndex), HandleOnlinePinResponse);
        }

        private bool HandleOnlinePinResponse(IRamResponse response)
        {
            _abortNextAction = OperationAbortMode.AbortImmediately;
            if (response == null)
                return AbortRead(MsrOperationResult.UnknownError, "No reply to the PIN request.");

            if (!response.IsSuccess)
            {
                if (response.ResponseCode == 0xFFFF || response.ResponseCode == 0xFFFE || response.ResponseCode == RAM_STATUS_CANCELED)
                    return AbortRead(MsrOperationResult.UserCancel);
                if (response.ResponseCode == 0x8E0A)
                    return AbortRead(MsrOperationResult.UserTimeout);
                return AbortRead(MsrOperationResult.DeviceError, "getting the online PIN", response);
            }

            var pin = new StandardRamCommands.OnlinePinResponse(response);
            _transactionContext.CardData.PinBlock = pin.PinBlock;
            _transactionContext.CardData.PinKsn = pin.PinKsn;
            DoAuthorization();
            return true;
        }

        /// <summary>
        /// The host's answer: a Freeway MAC is checked when one is in use; a contact chip payment
        /// then gives the answer to the card (Complete Transaction, the second Generate AC), any
        /// other payment ends with the host's decision.
        /// </summary>
        private void DoProcessHostResponse(object state)
        {
            var responseData = (PaymentAuthorizeResponseData)state;
            HostResponseData hrd = responseData.HostResponseData;

            if (_transactionContext.PaymentOptions.ValidationMode == ValidationMode.FreewayMac && hrd != null && hrd.AuthorizationResult != AuthorizationStatus.Offline)
            {
                MacVerificationResult mac = VerifyFreewayMac(hrd);
                if (mac != MacVerificationResult.Success)
                {
                    AbortRead(mac == MacVerificationResult.MacMismatchError ? MsrOperationResult.MacMismatch : MsrOperationResult.MacGenerationError,
                        "Freeway MAC verification failed.");
                    return;
                }
            }

            if (_transactionContext.PaymentState.CardEntryMode != CardEntryMode.icc || hrd == null)
            {
                DoTransactionFinalization();
                return;
            }

            bool approved = hrd.AuthorizationResult.IsApproved();
            var tags = new List<ChipDataElement>();
            ChipDataElement arc = hrd.ChipData == null ? null : hrd.ChipData[ChipTags.AuthorisationResponseCode];
            tags.Add(arc ?? ChipDataElement.CreateText(ChipTags.AuthorisationResponseCode, approved ? "00" : "05"));
            if (hrd.ChipData != null)
            {
                foreach (int tag in new[] { ChipTags.IssuerAuthenticationData, 0x71, 0x72 })
                {
                    ChipDataElement e = hrd.ChipData[tag];
                    if (e != null)
                        tags.Add(e);
                }
            }

            // First byte: 00 the host answered, 01 it did not (offline).
            var data = new List<byte> { (byte)(hrd.AuthorizationResult == AuthorizationStatus.Offline ? 0x01 : 0x00) };
            data.AddRange(new ChipData(tags).SerializeTLV());
            LogChipData("EMV Complete trxn", new ChipData(tags));
            SendAsyncEmvCommand(new StandardRamCommands.EmvCompleteTransactionEmvCommand(data.ToArray()), HandleEmvFinalizationResponse);
        }

        /// <summary>
        /// The card's final answer (second Generate AC, or a final first one): its response data
        /// object list, then the result.
        /// </summary>
        private bool HandleEmvFinalizationResponse(IRamResponse response)
        {
            if (!response.IsSuccess)
            {
                if (response.ResponseCode == 0xFFFF)
                    return AbortRead(MsrOperationResult.UserCancel);
                if (response.ResponseCode == 0x8E84)
                    return AbortRead(MsrOperationResult.CardRemoved);
                return AbortRead(MsrOperationResult.DeviceError, "completing the EMV transaction", response);
            }

            if (response.Data != null && response.Data.Length > 1)
            {
                ChipData chip = ParseDolData(response.Data, ResponseDolTags);
                if (chip.Count > 0)
                {
                    _transactionContext.PaymentOptions.ChipData = chip;
                    LogChipData("Final Response DOL", chip);
                }
            }

            DoTransactionFinalization();
            return true;
        }

        /// <summary>
        /// Posts the payment's result and ends it. A chip payment is approved by the card: DF31
        /// first byte 1 (offline approval) or a cryptogram information data (9F27) giving a TC; a
        /// payment without that decision follows the host's.
        /// </summary>
        private void DoTransactionFinalization()
        {
            ChipData chip = _transactionContext.PaymentOptions.ChipData;
            bool chipPayment = _transactionContext.PaymentState.CardEntryMode == CardEntryMode.icc
                || _transactionContext.PaymentState.CardEntryMode == CardEntryMode.ricc;
            bool? approved = null;

            if (chipPayment && chip != null)
            {
                ChipDataElement offline = chip[0xDF31];
                ChipDataElement cid = chip[ChipTags.CryptogramInformationData];
                if (offline != null && offline.Value != null && offline.Value.Length > 0 && offline.Value[0] == 1)
                    approved = true;
                else if (cid != null && cid.Value != null && cid.Value.Length > 0)
                    approved = (cid.Value[0] & 0xC0) == 0x40;
            }
            if (!approved.HasValue)
                approved = _transactionContext.PaymentState.AuthorizationStatus.IsApproved();

            MsrOperationEventFields f = GetCurrentMsrOperationEventFields();
            if (approved.Value)
                f = MsrEventUtil.FillPaymentCompleteEventFields(logShim, _transactionContext.PaymentState, f);
            else
                f = MsrEventUtil.FillPaymentFailedEventFields(logShim, _transactionContext.PaymentState, f,
                    chipPayment ? MsrOperationResult.ChipDecline : MsrOperationResult.HostDecline, true);

            SendMessageWaitReply(StandardRamCommands.DisplayText(_compatability.CanDisplayEcrPrompts,
                approved.Value ? RamPrompt.Approved : RamPrompt.Decline, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this));

            OnOperationEvent(f);
            _finalEventPosted = true;
            // The card's final answer closes the EMV session on the terminal.
            _abortNextAction = OperationAbortMode.AbortImmediately;
            FinishPaymentOperation();
        }

        #endregion

        #region Display operation

        private class RamDisplayOperation : MsrDeviceDisplayOperation
        {
            private readonly RamMsrDevice _owner;

            public RamDisplayOperation(RamMsrDevice owner, DisplayOptions options)
                : base(owner, options)
            {
                _owner = owner;
            }

            public void KilledByPaymentOperation()
            {
                RequestAbort("Killed by payment operation");
            }

            protected override bool BeginOperationCore()
            {
                if (_options.DisplayLines == null || _options.DisplayLines.Length == 0)
                    return true;
                IRamResponse response = _owner.SendMessageWaitReply(_owner.GetFormattedDisplay(_options));
                return response != null && response.IsSuccess;
            }

            protected override void UpdateDisplayCore(UpdateDisplayOptions update)
            {
                _owner.SendMessageWaitReply(_owner.GetFormattedDisplay(update));
            }

            protected override void AbortOperationCore(string message)
            {
                FailOperation(MsrOperationResult.Aborted, true, message);
                _owner.GotoIdleState();
            }
        }

        #endregion
    }
}
