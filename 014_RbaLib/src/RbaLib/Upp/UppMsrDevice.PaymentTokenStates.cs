/*
 * Runs the keycard payment-token path of the payment state machine and the shared swipe, keyed and
 * non-EMV steps it relies on. For a keycard, the first step reads a token header from MIFARE
 * Classic sector 0 block 1. The next step reads the token bytes from block 2 onward into the card
 * data. The flow then waits for the device's card-read reply, may raise a card-read event,
 * confirms the amount, authorizes with the host, handles a referral and moves on to show the
 * result. State passes between handlers through the shared UppTransactionContext (KeycardRecord,
 * TokenHeader, CardData, PaymentOptions), and each handler moves on by calling
 * StateMachine.SetStateInDispatch. For swipes, the code fills in track and device-variable data,
 * decides between asking for a chip insert and fallback, and applies a MOD-10 check to keyed
 * entries.
 */
using MsrLib;
using MsrLib.Enums;
using MsrLib.Events;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Keycards;
using MsrLib.Tokens;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Messages.MerchantWriteRequestCommands;
using RbaLib.Upp.Messages.MerchantWriteResponseCommands;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static RbaLib.Upp.Messages.ContactlessModeRequest;
using static RbaLib.Upp.Messages.GetVariableResponse;
using static RbaLib.Upp.Messages.MerchantDataWriteRequest;
using static RbaLib.Upp.Messages.MerchantDataWriteResponse;
using static RbaLib.Upp.Messages.MerchantWriteResponseCommands.ReadMifareClassicCommandResponse;
using static RbaLib.Upp.Utilities.OperationEventUtils;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        #region Keycard payment states

        /// <summary>
        /// Sends one batch to the device: authenticate sector 0 with the configured key, then read
        /// sector 0 block 1. It checks the reply, parses the token header, stores it and moves to
        /// PaymentTokenReadToken. The last flag passed to AbortKeycardOperationInDispatch is false
        /// when the card type is rejected or the device reports failure, and true when the reply
        /// itself is malformed.
        /// </summary>
        private void OnEnterStatePaymentTokenReadHeader(UppTransactionContext transactionContext)
        {
            CardRecord keycard = transactionContext.KeycardRecord;

            // Only Classic 1K and 4K cards get past this point; any other type aborts before
            // anything is sent to the device.
            if (keycard.CardType != MifareCardType.Classic1k && keycard.CardType != MifareCardType.Classic4k)
            {
                AbortKeycardOperationInDispatch(
                    transactionContext, 
                    CreateFailureResult(
                        MsrOperationResult.ReadError, 
                        $"Unsupported keycard type: {keycard.CardType}"
                    ),
                    false);

                return;
            }

            OnProgressReport(MsrProgressReportStep.CardTapped);

            LogMessage(MsrLogLevel.Debug4, "Keycard tapped - requesting header");

            // The authentication must come before the read in this list. The checks below expect
            // the replies in the same order, as Commands[0] and Commands[1].
            List<IMerchantCommandRequest> mifareCommands =
            [
                new AuthenticateSectorCommandRequest(ConfigurationManager.MifareClassicKeyId,
                        0,
                        ConfigurationManager.MifareClassicAuthenticationKey,
                        false,
                        0,
                        "00"),
                new ReadMifareClassicCommandRequest(keycard.CardType,
                        0,
                        1,
                        false,
                        0,
                        "00"),
            ];

            MerchantDataWriteResponse response =
                CommManager.SendAndReceive<MerchantDataWriteResponse>(
                    Serialize(ConfigurationManager.DeviceEncoding, mifareCommands.AsReadOnly()),
                    MerchantDataWriteResponse.Filter,
                    Parse);

            // The checks run in this order so that Commands[0] and Commands[1] are indexed only
            // after the reply count matches the two requests sent.
            if (response.CommandStatus != MerchantDataCommandStatus.Success)
            {
                AbortKeycardOperationInDispatch(
                    transactionContext,
                    CreateFailureResult(MsrOperationResult.ReadError, $"Failed to retrieve token header from keycard"),
                    false);
            }
            else if (response.Commands.Count != mifareCommands.Count)
            {
                AbortKeycardOperationInDispatch(
                    transactionContext,
                    CreateFailureResult(MsrOperationResult.ReadError, $"Incorrect command list received from keycard"),
                    true);
            }
            else if (response.Commands[0].Command != MerchantDataWriteResponse.CommandType.AuthenticateSectorWithKeyA &&
                    response.Commands[0].Command != MerchantDataWriteResponse.CommandType.AuthenticateSectorWithKeyB)
            {
                // Either key A or key B authentication is accepted as the first reply.
                AbortKeycardOperationInDispatch(
                    transactionContext,
                    CreateFailureResult(
                        MsrOperationResult.ReadError, 
                        $"Incorrect first command {response.Commands[0].Command} - expected {MerchantDataWriteResponse.CommandType.AuthenticateSectorWithKeyA}"),
                    true);
            }
            else if (response.Commands[1].Command != MerchantDataWriteResponse.CommandType.Read)
            {
                AbortKeycardOperationInDispatch(
                    transactionContext,
                    CreateFailureResult(
                        MsrOperationResult.ReadError,
                        $"Incorrect second command {response.Commands[1].Command} - expected {MerchantDataWriteResponse.CommandType.Read}"),
                    true);
            }
            else
            {
                // The second reply is cast to a read reply and parsed to get its sector, block and
                // data.
                ReadMifareClassicCommandResponse readResponse = Parse((ReadCommandResponse)response.Commands[1]);

                // Guards that the data came from the block that was requested, sector 0 block 1,
                // before it is treated as a header.
                if (readResponse.SectorIndex != 0 || readResponse.BlockIndex != 1)
                {
                    AbortKeycardOperationInDispatch(
                        transactionContext,
                        CreateFailureResult(
                            MsrOperationResult.ReadError,
                            $"Keycard read was not for sector 0 block 1: was {readResponse.SectorIndex}:{readResponse.BlockIndex}"),
                        true);
                }
                else if (PellaRenTokenHeader.TryParseHeader(readResponse.Data, out PellaRenTokenHeader header))
                {
                    LogMessage(MsrLogLevel.Debug4, "Token header: ID: [{0}] ISV Identifier: [{1:X4}] Length: [{2:X2}]", header.TokenType, header.IsvIdentifier, header.Length);

                    // Space is counted from sector 0 block 2, the block after the header, which is
                    // the same start position the token read uses.
                    uint remainingBytes = Keycards.MifareClassicUtils.CalculateRemainingUserBytes(
                       keycard.CardType,
                       startSectorIndex: 0,
                       startBlockIndex: 2);
                    
                    // A length equal to the remaining space is allowed; only a strictly larger
                    // length aborts.
                    if (header.Length > remainingBytes)
                    {
                        LogMessage(MsrLogLevel.Error, "Requested token size ({0} bytes) exceeds the remaining available user space: {1} bytes", header.Length, remainingBytes);

                        AbortKeycardOperationInDispatch(
                            transactionContext,
                            CreateFailureResult(MsrOperationResult.ReadError, $"Token exceeds available space on card"),
                            true);
                    }
                    else
                    {
                        // A length that is not a multiple of 16 only causes a warning and the read
                        // still goes ahead. For example, 40 % 16 = 8 logs a warning, while 48 does
                        // not.
                        if (header.Length % 16u != 0u)
                        {
                            LogMessage(MsrLogLevel.Warning, "Token header length is not aligned to the MIFARE Classic block size: {0} bytes", 16u);
                        }

                        // TokenHeader has to be stored before the state change, because the next
                        // state reads TokenHeader.Length and IsvIdentifier from it.
                        transactionContext.TokenHeader = header;
                        StateMachine.SetStateInDispatch(UppStateId.PaymentTokenReadToken);
                    }
                }
                else
                {
                    AbortKeycardOperationInDispatch(
                        transactionContext,
                        CreateFailureResult(MsrOperationResult.ReadError, $"Keycard did not contain a valid token header"),
                        true);
                }
            }
        }

        /// <summary>
        /// Builds a command list covering TokenHeader.Length bytes from sector 0 block 2, with a
        /// tap-complete request added, and sends it as one batch. The read replies are joined in
        /// order to form the token. The raw bytes become the account number and the source of
        /// Track2, and the flow then waits for the device's card-read message.
        /// </summary>
        private void OnEnterStatePaymentTokenReadToken(UppTransactionContext transactionContext)
        {
            // includeTapComplete adds a tap-complete request, and the loop below expects its reply
            // to come last.
            ReadOnlyCollection<IMerchantCommandRequest> mifareCommands =
                Keycards.MifareClassicUtils.BuildMifareClassicReadDataRequestCommands(
                    transactionContext.KeycardRecord.CardType,
                    startSectorIndex: 0,
                    startBlockIndex: 2,
                    bytesToRead: transactionContext.TokenHeader.Length,
                    keyId: ConfigurationManager.MifareClassicKeyId,
                    key: ConfigurationManager.MifareClassicAuthenticationKey,
                    includeTapComplete: true);

            MerchantDataWriteResponse response =
                CommManager.SendAndReceive<MerchantDataWriteResponse>(
                    Serialize(ConfigurationManager.DeviceEncoding, mifareCommands),
                    MerchantDataWriteResponse.Filter,
                    Parse);

            // A device-reported failure aborts with the flag false, while a reply count that
            // differs from the number of requests aborts with it true.
            if (response.CommandStatus != MerchantDataCommandStatus.Success)
            {
                LogMessage(MsrLogLevel.Error, "Keycard read operation failed: {0}", response.CommandStatus);

                AbortKeycardOperationInDispatch(
                    transactionContext, 
                    CreateFailureResult(MsrOperationResult.ReadError, $"Keycard read failed: {response.CommandStatus}"),
                    false);
            }
            else if (response.Commands.Count != mifareCommands.Count)
            {
                LogMessage(MsrLogLevel.Error, "Keycard response contained {0} commands - expected {1}", response.Commands.Count, mifareCommands.Count);

                AbortKeycardOperationInDispatch(
                    transactionContext, 
                    CreateFailureResult(MsrOperationResult.ReadError, $"Keycard read command failed"),
                    true);
            }
            else
            {
                ByteArrayBuilder dataReadFromKeycardBuilder = new ByteArrayBuilder();

                // Authentication replies are skipped and read data is appended in reply order, so
                // the bytes follow the card's block order. A misplaced tap-complete or an unknown
                // command type is only logged and does not abort.
                foreach (var responseCommand in response.Commands)
                {
                    if (responseCommand.Command != MerchantDataWriteResponse.CommandType.AuthenticateSectorWithKeyA &&
                        responseCommand.Command != MerchantDataWriteResponse.CommandType.AuthenticateSectorWithKeyB)
                    {
                        if (responseCommand.Command == MerchantDataWriteResponse.CommandType.Read)
                        {
                            ReadMifareClassicCommandResponse readResponse = Parse((ReadCommandResponse)responseCommand);
                            dataReadFromKeycardBuilder.Append(readResponse.Data);
                        }
                        else if (responseCommand.Command == MerchantDataWriteResponse.CommandType.CompleteTap)
                        {
                            if (responseCommand != response.Commands.Last())
                            {
                                LogMessage(MsrLogLevel.Error, "Tap complete command was not the last command in response");
                            }
                        }
                        else
                        {
                            LogMessage(MsrLogLevel.Warning, "Skipping unexpected command in response: {0}", responseCommand);
                        }
                    }
                }

                byte[] dataReadFromKeycard = dataReadFromKeycardBuilder.ToByteArray();

                // The same token bytes feed both fields: the account number holds them as a
                // SecretString, and Track2 is built from them together with the header's ISV
                // identifier.
                transactionContext.CardData.AccountNumber = (SecretString)dataReadFromKeycard;
                transactionContext.CardData.Track2 = Utilities.Utils.FormatTokenTrack2(dataReadFromKeycard, transactionContext.TokenHeader.IsvIdentifier);

                StateMachine.SetStateInDispatch(UppStateId.PaymentTokenWaitForCardReadResponse);
            }
        }

        /// <summary>
        /// Handles only CardReadRequest messages and passes everything else to the default
        /// handling. A good read from the coupon/keycard source sends a CancelTransaction soft
        /// reset, shows the processing prompt and moves to PaymentTokenSendCardReadEvent. Any other
        /// status or source is logged and also goes to the default handling.
        /// </summary>
        private void OnMessageReceivedPaymentTokenWaitForCardReadResponse(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId != UppMessageId.CardReadRequest)
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
            else
            {
                CardReadResponse response = (CardReadResponse)message;

                if (response.Status != CardReadResponse.ExitType.GoodRead ||
                    response.CardSource != UppCardSource.CouponOrKeycard)
                {
                    LogMessage(MsrLogLevel.Error, "Unexpected card read response: {0} - {1}", response.Status, response.CardSource);

                    DefaultOnMessageReceived(transactionContext, message);
                }
                else
                {
                    CommManager.SendMessage(SoftResetRequest.Serialize(
                        ConfigurationManager.DeviceEncoding,
                        SoftResetRequest.SoftResetType.CancelTransaction));

                    DisplayMessage(UppFormPrompts.PROCESSING_PLEASE_WAIT);
                    StateMachine.SetStateInDispatch(UppStateId.PaymentTokenSendCardReadEvent);
                }
            }
        }

        /// <summary>
        /// When card-read events are enabled, raises a response-required CardRead event whose
        /// callbacks carry the context as UserData. The state does not change here:
        /// OnTokenCardReadEventComplete makes the transition. When events are disabled, the flow
        /// goes straight to amount confirmation.
        /// </summary>
        private void OnEnterStatePaymentTokenSendCardReadEvent(UppTransactionContext transactionContext)
        {
            if (transactionContext.PaymentOptions.EnableCardReadEvent)
            {
                // The card type falls back to "token" when no ForceCardType is given, and the
                // entry method is always reported as "keycard".
                MsrOperationEventFields fields = BuildTokenEventFields(
                    MsrOperationType.Payment,
                    MsrEventType.CardRead,
                    MsrEventNotificationType.ResponseRequired,
                    MsrOperationResult.Success,
                    transactionContext.TokenHeader.TokenType,
                    transactionContext.CardData,
                    transactionContext.PaymentOptions.ForceCardType ?? "token",
                    "keycard",
                    transactionContext.PaymentOptions.Amount,
                    null,
                    transactionContext.FallbackMode);

                CardReadEventCallbacks callbacks = new CardReadEventCallbacks(CurrentOperation, logShim)
                {
                    UserData = transactionContext
                };
                // The completion handler is attached before the event is raised, so the reply
                // always finds it.
                callbacks.EventComplete += OnTokenCardReadEventComplete;

                fields.EventCallbacks = callbacks;

                // Nesting is enabled on the current operation before the event is raised; the
                // authorize state does the same.
                CurrentOperation.SetNestingEnabled(true);

                OnOperationEvent(fields);
            }
            else
            {
                StateMachine.SetStateInDispatch(UppStateId.PaymentTokenConfirmAmount);
            }
        }

        /// <summary>
        /// Checks that the callbacks are CardReadEventCallbacks and that UserData holds the
        /// transaction context, and aborts with DriverError otherwise. It advances to amount
        /// confirmation only when UpdateTransactionFromCardRead returns true; when that returns
        /// false, this handler sets no state.
        /// </summary>
        private void OnTokenCardReadEventComplete(MsrEventInternalCallbacks obj)
        {
            if (obj is not CardReadEventCallbacks callbacks)
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Card read event callback was null");
                
                AbortOperationInDispatch(
                    CreateFailureResult(
                        MsrOperationResult.DriverError,
                        "Card read callback failure"));
            }
            else if (callbacks.UserData is not UppTransactionContext transactionContext)
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Card read event failure: transactionContext was null");
                
                AbortOperationInDispatch(
                    CreateFailureResult(
                        MsrOperationResult.DriverError,
                        "Card read callback failure"));
            }
            else if (UpdateTransactionFromCardRead(transactionContext, callbacks))
            {
                StateMachine.SetStateInDispatch(UppStateId.PaymentTokenConfirmAmount);
            }
        }

        /// <summary>
        /// Reuses the shared non-EMV amount-confirmation logic with the token-specific wait and
        /// authorize states, leaving the PIN state at its default of RequestPin.
        /// </summary>
        private void OnEnterStatePaymentTokenConfirmAmount(UppTransactionContext transactionContext)
        {
            OnNonEmvPaymentEnterStateConfirmAmount(
                transactionContext, 
                UppStateId.PaymentTokenWaitForConfirmAmountResponse, 
                UppStateId.PaymentTokenAuthorizePayment);
        }

        /// <summary>
        /// Only FormEntryRequest messages are treated as the confirmation reply; all others go to
        /// the default handling.
        /// </summary>
        private void OnMessageReceivedPaymentTokenWaitForConfirmAmountResponse(
            UppTransactionContext transactionContext,
            UppMessage message)
        {
            if (message.MessageId != UppMessageId.FormEntryRequest)
            {
                DefaultOnMessageReceived(transactionContext, message);
            }
            else
            {
                ProcessNonEmvConfirmAmountResponse(
                    transactionContext,
                    (FormEntryResponse)message,
                    UppStateId.PaymentTokenAuthorizePayment);
            }
        }

        /// <summary>
        /// Shows the authorizing prompt, copies the fallback mode into PaymentState and raises a
        /// one-way Authorize event. It then waits for the host reply in
        /// PaymentTokenWaitForHostAuthorizationResponse.
        /// </summary>
        private void OnEnterStatePaymentTokenAuthorizePayment(UppTransactionContext transactionContext)
        {
            DisplayMessage(UppFormPrompts.AUTHORIZING);

            MsrOperationEventFields fields = BuildTokenEventFields(
                MsrOperationType.Payment,
                MsrEventType.Authorize,
                MsrEventNotificationType.OneWay,
                MsrOperationResult.Success,
                transactionContext.TokenHeader.TokenType,
                transactionContext.CardData,
                transactionContext.PaymentOptions.ForceCardType ?? "token",
                "keycard",
                transactionContext.PaymentOptions.Amount,
                null,
                transactionContext.FallbackMode);

            transactionContext.PaymentState.FallbackReason = transactionContext.FallbackMode;

            CurrentOperation.SetNestingEnabled(true);

            OnOperationEvent(fields);

            StateMachine.SetStateInDispatch(UppStateId.PaymentTokenWaitForHostAuthorizationResponse);
        }

        /// <summary>
        /// Stores the host reply first. If StartReferral reports that a referral has begun, the
        /// flow waits for the referral result; otherwise the completion or failure event is raised
        /// and the flow moves to DisplayPaymentResult.
        /// </summary>
        private void OnHostResponsePaymentTokenWaitForHostAuthorizationResponse(
            UppTransactionContext transactionContext,
            PaymentAuthorizeResponseData responseData)
        {
            transactionContext.HostResponseData = responseData.HostResponseData;

            if (StartReferral(transactionContext, responseData))
            {
                StateMachine.SetStateInDispatch(UppStateId.PaymentTokenWaitForHostReferralResult);
            }
            else
            {
                MsrOperationEventFields fields = ProcessTokenHostAuthorizationResponse(
                    transactionContext,
                    responseData.HostResponseData);

                OnOperationEvent(fields);

                StateMachine.SetStateInDispatch(UppStateId.DisplayPaymentResult);
            }
        }

        /// <summary>
        /// Maps the host authorization result to an operation result and stores it in the context.
        /// A Success result builds a PaymentComplete event; any other result builds an
        /// OperationFailed event that carries the mapped result.
        /// </summary>
        private MsrOperationEventFields ProcessTokenHostAuthorizationResponse(UppTransactionContext transactionContext, HostResponseData result)
        {
            transactionContext.OperationResult = Utilities.Utils.GetOperationResult(result.AuthorizationResult);

            MsrOperationEventFields fields;

            if (transactionContext.OperationResult == MsrOperationResult.Success)
            {
                fields = OperationEventUtils.BuildTokenEventFields(
                    MsrOperationType.Payment,
                    MsrEventType.PaymentComplete,
                    MsrEventNotificationType.OneWay,
                    MsrOperationResult.Success,
                    transactionContext.TokenHeader.TokenType,
                    transactionContext.CardData,
                    transactionContext.PaymentOptions.ForceCardType ?? "token",
                    "keycard",
                    transactionContext.PaymentOptions.Amount,
                    null,
                    transactionContext.FallbackMode);
            }
            else
            {
                fields = OperationEventUtils.BuildTokenEventFields(
                    MsrOperationType.Payment,
                    MsrEventType.OperationFailed,
                    MsrEventNotificationType.OneWay,
                    transactionContext.OperationResult,
                    transactionContext.TokenHeader.TokenType,
                    transactionContext.CardData,
                    transactionContext.PaymentOptions.ForceCardType ?? "token",
                    "keycard",
                    transactionContext.PaymentOptions.Amount,
                    null,
                    transactionContext.FallbackMode);
            }

            return fields;
        }

        /// <summary>
        /// The referral reply is kept in ReferralResponseData, apart from the first
        /// HostResponseData, and is processed by the shared non-EMV handler before the result is
        /// shown.
        /// </summary>
        private void OnHostResponsePaymentTokenWaitForHostReferralResult(
            UppTransactionContext transactionContext,
            PaymentAuthorizeResponseData responseData)
        {
            HostResponseData result = responseData.HostResponseData;
            transactionContext.ReferralResponseData = result;

            ProcessNonEmvHostAuthorizationResponse(transactionContext, result);

            StateMachine.SetStateInDispatch(UppStateId.DisplayPaymentResult);
        }

        #endregion

        /// <summary>
        /// Handles a swipe or contactless MSD read: applies the cashback guard, copies the tracks
        /// and device variables into CardData, and adds OnGuard data when encryption is on. For
        /// payments it then decides between asking for a chip insert and finishing with possible
        /// fallback; other request types finish directly.
        /// </summary>
        private void OnSwipeCardRead(
            UppTransactionContext transactionContext,
            CardReadResponse response)
        {
            // A swiped card with swipe cashback disabled aborts with BadRequest if either cashback
            // amount is above zero. If PaymentOptions is null, the lifted comparison is false, so
            // only the context's CashbackAmount counts.
            if (transactionContext.CardData.CardSource == UppCardSource.MsdSwiped && !ConfigurationManager.EnableSwipeCashback)
            {
                if (transactionContext.PaymentOptions?.CashbackAmount > 0 || transactionContext.CashbackAmount > 0)
                {
                    AbortOperationInDispatch(
                        CreateFailureResult(
                            MsrOperationResult.BadRequest,
                            "Error: Swipe payment attempted with a cashback amount while swipe cashback disabled"));

                    return;
                }
            }

            DisplayMessage(UppFormPrompts.PROCESSING_PLEASE_WAIT);

            transactionContext.FormFactor = FormFactor.Card;

            transactionContext.SendTransactionCancelOnAbort = false;

            transactionContext.CardData.Track1 = response.Track1;
            transactionContext.CardData.Track2 = response.Track2;
            transactionContext.CardData.Track3 = response.Track3;

            // Each variable is read on its own, and a failed read leaves that field unchanged. The
            // language index is mapped into PaymentState only when PaymentState exists.
            GetVariableResponse getResponse = ConfigurationManager.GetVariable(UppVariableId.CURRENT_LANGUAGE);
            if (getResponse.Status == ResponseStatus.Success)
            {
                transactionContext.LanguageIndex = getResponse.Value;

                if (transactionContext.PaymentState != null)
                {
                    transactionContext.PaymentState.Language = GetLanguageIdFromIndex(transactionContext.LanguageIndex);
                }
            }
            getResponse = ConfigurationManager.GetVariable(UppVariableId.SERVICE_CODE);
            if (getResponse.Status == ResponseStatus.Success)
            {
                transactionContext.CardData.ServiceCode = getResponse.Value;
            }
            getResponse = ConfigurationManager.GetVariable(UppVariableId.ACCOUNT_NUMBER);
            if (getResponse.Status == ResponseStatus.Success)
            {
                transactionContext.CardData.AccountNumber = getResponse.Value.AsciiToSecretString();
            }
            getResponse = ConfigurationManager.GetVariable(UppVariableId.ACCOUNT_NAME);
            if (getResponse.Status == ResponseStatus.Success)
            {
                transactionContext.CardData.CardHolderName = getResponse.Value;
            }

            // The contactless check uses the response's card source, while the cashback guard
            // above uses CardData.CardSource. A failed device-type read only logs a warning and
            // adds no element.
            if (response.CardSource == UppCardSource.MsdContactless)
            {
                getResponse = ConfigurationManager.GetVariable(UppVariableId.MSD_CLESS_DEVICE_TYPE);

                if (getResponse.Status == ResponseStatus.Success)
                {
                    transactionContext.CardData.EmvTags.AddElement(
                        ChipDataElement.CreateFromHexString(40814, getResponse.Value));
                }
                else
                {
                    LogMessage(
                        MsrLogLevel.Warning,
                        "Warning: Could not retrieve the device type ({0}) for a MSD contactless read",
                        UppVariableId.MSD_CLESS_DEVICE_TYPE);
                }
            }

            // OnGuard data is built only when encryption is enabled and Track3 is non-empty; an
            // empty Track3 is only logged.
            if (ConfigurationManager.IsEncryptionEnabled)
            {
                if (!string.IsNullOrEmpty(transactionContext.CardData.Track3))
                {
                    transactionContext.CardData.OnGuardEncryptionData = BuildOnGuardEncryptedData(transactionContext.CardData.Track3, transactionContext.CardData.CardSource);
                }
                else
                {
                    LogMessage(MsrLogLevel.Debug1, "Encryption is enabled, but no track 3 data. Gift card?");
                }
            }

            if (transactionContext.RequestType == UppRequestType.Payment)
            {
                transactionContext.CardData.OnGuardEncryptionData?.UpdatePaymentState(transactionContext.PaymentState);

                // Fallback is on when failed non-swipe attempts reach the configured limit or the
                // mode is BrandNotPresent. For example, with a limit of 3, three failed attempts
                // turn fallback on.
                bool fallback =
                    transactionContext.FailedNonSwipeAttempts >= ConfigurationManager.FallbackOnBadEmvReadLimit ||
                    transactionContext.FallbackMode == MsrLib.FallbackMode.BrandNotPresent;

                bool chip = IsChipCard(transactionContext, response);

                // A chip card outside fallback is sent back to PaymentStartCardRead with an
                // insert-card prompt, unless the forced entry mode is "swiped".
                if (chip && !fallback && transactionContext.PaymentOptions.ForcedEntryMode != "swiped")
                {
                    LogMessage(MsrLogLevel.Verbose, "EMV Card and not in fallback mode, tell customer to insert card");

                    DisplayMessageWithDelay(UppFormPrompts.INSERT_CARD, "Insert Card");

                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                }
                else
                {
                    // A non-chip card in fallback has its mode reset to NoFallback. A chip card in
                    // fallback with mode NoFallback is changed to Technical. Any other combination
                    // keeps its mode.
                    if (fallback && !chip && transactionContext.FallbackMode != MsrLib.FallbackMode.NoFallback)
                    {
                        transactionContext.FallbackMode = MsrLib.FallbackMode.NoFallback;
                    }
                    else if (fallback && chip && transactionContext.FallbackMode == MsrLib.FallbackMode.NoFallback)
                    {
                        transactionContext.FallbackMode = MsrLib.FallbackMode.Technical;
                    }

                    // The brand is looked up from the masked PAN held in PaymentState.
                    transactionContext.CardBrand = BinMap.GetBrand(transactionContext.PaymentState.PANMasked);

                    OnCardReadSwipeKeyedFinish(transactionContext);
                }
            }
            else
            {
                OnCardReadSwipeKeyedFinish(transactionContext);
            }
        }

        /// <summary>
        /// Payments move on to NonEmvSendCardReadEvent. Other request types raise a one-way
        /// CardRead event with NoFallback and return to Idle.
        /// </summary>
        private void OnCardReadSwipeKeyedFinish(UppTransactionContext transactionContext)
        {
            if (transactionContext.RequestType == UppRequestType.Payment)
            {
                StateMachine.SetStateInDispatch(UppStateId.NonEmvSendCardReadEvent);
            }
            else
            {
                MsrOperationEventFields fields = BuildSwipeEventFields(
                    MsrOperationType.CardRead,
                    MsrEventType.CardRead,
                    MsrEventNotificationType.OneWay,
                    MsrOperationResult.Success,
                    null,
                    null,
                    null,
                    MsrLib.FallbackMode.NoFallback,
                    transactionContext.CardData,
                    transactionContext.FormFactor);

                OnOperationEvent(fields);

                StateMachine.SetStateInDispatch(UppStateId.Idle);
            }
        }

        /// <summary>
        /// Only keyed entries are checked, and every other source passes. A ForceCardType from the
        /// new options takes precedence over the current one, and "gc" skips the check. Encrypted
        /// data is judged from Track3; otherwise account numbers shorter than 12 characters pass,
        /// and longer ones depend on the device's CARD_READ_MOD10 variable.
        /// </summary>
        private bool PassMod10Check(UppTransactionContext transactionContext, PaymentOptions newPaymentOptions)
        {
            bool retval = true;

            if (transactionContext.CardData.CardSource == UppCardSource.Keyed)
            {
                string ftentryType = string.Empty;

                if (newPaymentOptions != null && !string.IsNullOrEmpty(newPaymentOptions.ForceCardType))
                {
                    ftentryType = newPaymentOptions.ForceCardType;
                }
                else if (transactionContext.PaymentOptions != null && !string.IsNullOrEmpty(transactionContext.PaymentOptions.ForceCardType))
                {
                    ftentryType = transactionContext.PaymentOptions.ForceCardType;
                }

                // Skip the MOD-10 check if we're performing a Gift Card transaction
                if (!string.IsNullOrEmpty(ftentryType) && ftentryType == "gc")
                {
                    return retval;
                }

                // Needs at least 13 characters, so index 12 exists. A '1' there passes and any
                // other character fails; a shorter Track3 falls through to the device-variable
                // path.
                if (transactionContext.CardData.IsEncrypted && transactionContext.CardData.Track3 != null && transactionContext.CardData.Track3.Length >= 13)
                {
                    retval = (transactionContext.CardData.Track3[12] == '1');
                }
                else
                {
                    // MOD 10 check is only relevant for account numbers of 12 digits or longer
                    if (transactionContext.CardData.AccountNumber.Length < 12)
                    {
                        return retval;
                    }

                    // Only the value "F" fails. A failed variable read leaves the result true.
                    GetVariableResponse getResponse = ConfigurationManager.GetVariable(UppVariableId.CARD_READ_MOD10);
                    if (getResponse.Status == ResponseStatus.Success)
                    {
                        retval = (getResponse.Value != "F");
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Uses the same callback and UserData checks as the token handler. After a successful
        /// update, a passing MOD-10 check leads to SelectCardType; a failing one shows a card-read
        /// error and restarts at PaymentStartCardRead.
        /// </summary>
        private void OnSwipeKeyedCardReadEventComplete(MsrEventInternalCallbacks obj)
        {
            if (obj is not CardReadEventCallbacks callbacks)
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Card read event callback was null");
                
                AbortOperationInDispatch(
                    CreateFailureResult(
                        MsrOperationResult.DriverError,
                        "Card read callback failure"));
            }
            else if (callbacks.UserData is not UppTransactionContext operationState)
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Card read event failure: transactionContext was null");
                
                AbortOperationInDispatch(
                    CreateFailureResult(
                        MsrOperationResult.DriverError,
                        "Card read callback failure"));
            }
            else if (UpdateTransactionFromCardRead(operationState, callbacks))
            {
                if (PassMod10Check(operationState, callbacks.NewPaymentOptions))
                {
                    StateMachine.SetStateInDispatch(UppStateId.SelectCardType);
                }
                else
                {
                    LogMessage(MsrLogLevel.Warning, "Failed MOD-10 check, restarting card read");

                    DisplayMessageWithDelay(UppFormPrompts.CARD_READ_ERROR, "Card Read Error");

                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                }
            }
        }

        /// <summary>
        /// Sends the cashback-adjusted amount, treating a null Amount as 0, then picks the next
        /// state. The confirm form is shown for AlwaysVerify, or for VerifyIfCashback when cashback
        /// is above zero; otherwise debit goes to the PIN state and other types go to
        /// authorization. For example, a debit payment with VerifyIfCashback and zero cashback goes
        /// to requestPinState.
        /// </summary>
        private void OnNonEmvPaymentEnterStateConfirmAmount(
            UppTransactionContext transactionContext,
            UppStateId waitForConfirmAmountResponseState,
            UppStateId authorizePaymentState,
            UppStateId requestPinState = UppStateId.RequestPin)
        {
            SendCashbackAdjustedTransactionAmount(
                transactionContext.PaymentOptions.Amount ?? 0,
                transactionContext.CashbackAmount,
                transactionContext.PaymentOptions.CashbackAmount,
                ConfigurationManager.DefaultCurrencyExponent);

            // A payment type with no entry in CardInfos never shows the confirm form.
            if (ConfigurationManager.CardInfos.TryGetValue(transactionContext.PaymentType, out UppCardTypeInfo cardInfo) &&
                    (cardInfo.ConfirmAmount == UppCardTypeInfo.ConfirmAmountMode.AlwaysVerify ||
                     (cardInfo.ConfirmAmount == UppCardTypeInfo.ConfirmAmountMode.VerifyIfCashback &&
                        transactionContext.CashbackAmount > 0)))
            {
                DisplayConfirmAmountForm(transactionContext);

                StateMachine.SetStateInDispatch(waitForConfirmAmountResponseState);
            }
            else if (transactionContext.PaymentType == UppPaymentType.DEBIT)
            {
                StateMachine.SetStateInDispatch(requestPinState);
            }
            else
            {
                StateMachine.SetStateInDispatch(authorizePaymentState);
            }
        }
    }
}
