using System;
using MsrLib;
using MsrLib.Logging;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;

namespace RbaLib.Upp
{
    /// <summary>
    /// The EMV steps between the card read and the end of the transaction: the track 2 equivalent
    /// ("33.02."), the authorization request ("33.03."), the host answer, the authorization
    /// confirmation ("33.05.") and the end of the chip transaction.
    /// </summary>
    internal partial class UppMsrDevice
    {
        /// <summary>
        /// The card data of a contact read: the tags are kept, the brand and form factor are set
        /// from the AID, and the flow waits for suspend step H (or sends the card read event when
        /// H is not a suspend step).
        /// </summary>
        private void ProcessEmvTrack2Equivalent(UppTransactionContext transactionContext, EmvTrack2Equivalent message)
        {
            if (message.Status != EmvHeader.EmvStatus.Success)
            {
                LogMessage(MsrLogLevel.Error, "Error received in EMV Track 2 Equivalent message: {0}", message.Status);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error in EMV Track 2 Equivalent message: {0}", message.Status));
                return;
            }

            transactionContext.CardData.EmvTags.Merge(message.EmvTags);
            UpdatePaymentLanguageFromTagData(transactionContext);

            if (ConfigurationManager.IsEncryptionEnabled && transactionContext.CardData.OnGuardEncryptionData == null)
            {
                if (!UpdateEmvEncryptionData(transactionContext))
                {
                    return;
                }
            }

            ChipDataElement aidTag;
            if (transactionContext.CardData.EmvTags.TryGetElement(ChipTags.DedicatedFileDFName, out aidTag))
            {
                transactionContext.CardBrand = _emvAidBrandMap.GetBrandForAid(aidTag.StringValue);
            }
            transactionContext.FormFactor = ChipDataHelper.GetFormFactor(new ChipData(transactionContext.CardData.EmvTags), transactionContext.CardBrand, true).FormFactor;

            StateMachine.SetStateInDispatch(UppStateId.WaitForEmvContactSuspendStepH);
        }

        /// <summary>
        /// The card asks for an online authorization: its tags (and the PIN block of tag 99, when
        /// no PIN is held yet) are kept and the authorization event goes to the host.
        /// </summary>
        private void ProcessEmvAuthorizationRequest(UppTransactionContext transactionContext, EmvAuthorizationRequest message)
        {
            if (message.Status != EmvHeader.EmvStatus.Success)
            {
                LogMessage(MsrLogLevel.Error, "Error received in EMV Authorization Request message: {0}", message.Status);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error in EMV Authorization Request message: {0}", message.Status));
                return;
            }

            transactionContext.CardData.EmvTags.Merge(message.EmvTags);

            if (ConfigurationManager.IsEncryptionEnabled && transactionContext.CardData.OnGuardEncryptionData == null)
            {
                if (!UpdateEmvEncryptionData(transactionContext))
                {
                    return;
                }
            }

            ChipDataElement encryptedPinBlock;
            if (!Utils.IsValidPinData(transactionContext.CardData.PinData) && transactionContext.CardData.EmvTags.TryGetElement(ChipTags.TransactionPersonalIdentificationNumberPINData, out encryptedPinBlock))
            {
                transactionContext.CardData.PinData = encryptedPinBlock.StringValue;
            }

            StateMachine.SetStateInDispatch(UppStateId.EmvSendHostAuthorizationRequest);
        }

        /// <summary>
        /// The host answered: a contact card gets the answer ("33.04."), a contactless or Quick
        /// Chip card has finished with the card already, so the transaction completes.
        /// </summary>
        private void ProcessEmvHostAuthorizationResponse(UppTransactionContext transactionContext, HostResponseData hostResponse)
        {
            if (transactionContext.CardData.CardSource == UppCardSource.EmvContact)
            {
                ProcessEmvContactHostAuthorizationResponse(transactionContext, hostResponse);
            }
            else
            {
                CompleteEmvTransactionOnHostAuthorization(transactionContext, hostResponse);
            }
        }

        /// <summary>
        /// The card's final word ("33.05.", tag 1003: A approved, D declined, E error). After a
        /// host answer it completes the transaction on that answer; before one it ends a partial
        /// refund's card read (the host then completes the refund) or is the card's own offline
        /// decision.
        /// </summary>
        private void ProcessEmvAuthorizationConfirmationMessage(UppTransactionContext transactionContext, EmvAuthorizationConfirmationResponse message)
        {
            if (transactionContext.CardData.CardSource == UppCardSource.EmvContactless)
            {
                OnContactlessAuthorizationConfirmation(transactionContext, message, transactionContext.HostResponseData == null);
                return;
            }

            if (transactionContext.CardData.CardSource == UppCardSource.EmvContactQuickChip)
            {
                QuickChipOnAuthorizationConfirmation(transactionContext, message);
                return;
            }

            if (message.Status != EmvHeader.EmvStatus.Success)
            {
                LogMessage(MsrLogLevel.Error, "Error received in EMV Authorization Confirmation message: {0}", message.Status);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error in EMV Authorization Confirmation message: {0}", message.Status));
                return;
            }

            transactionContext.CardData.EmvTags.Merge(message.EmvTags);

            if (ConfigurationManager.IsEncryptionEnabled && transactionContext.CardData.OnGuardEncryptionData == null)
            {
                if (!UpdateEmvEncryptionData(transactionContext))
                {
                    return;
                }
            }

            ChipDataElement confirmationCode;
            if (!message.EmvTags.TryGetElement(UppNonEmvTag.ConfirmationResponseCode, out confirmationCode))
            {
                LogMessage(MsrLogLevel.Critical, "FATAL: 1003 tag missing from 33.05 - probable firmware error. Aborting operation.");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, transactionContext.CardData, "Firmware error - required tag missing"));
                return;
            }

            if (confirmationCode.StringValue == "E")
            {
                OnEmvChipError(transactionContext);
                return;
            }
            if (confirmationCode.StringValue != "A" && confirmationCode.StringValue != "D")
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Unexpected confirmation response code: {0}", confirmationCode.StringValue);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, transactionContext.CardData, "Unknown response from device"));
                return;
            }

            HostResponseData hostResponse = transactionContext.ReferralResponseData ?? transactionContext.HostResponseData;
            if (hostResponse == null && transactionContext.CardData.RefundMode == UppRefundMode.Partial)
            {
                // The card has done its part of the refund; the host completes it.
                StateMachine.SetStateInDispatch(UppStateId.EmvSendHostAuthorizationRequest);
                return;
            }

            if (confirmationCode.StringValue == "D")
            {
                OnEmvChipDeclined(transactionContext);
                return;
            }

            if (hostResponse != null)
            {
                CompleteEmvTransactionOnHostAuthorization(transactionContext, hostResponse);
                return;
            }

            // Approved by the card without the host.
            transactionContext.OperationResult = MsrOperationResult.Success;
            var eventFields = OperationEventUtils.BuildEmvPaymentCompleteEvent(transactionContext.CardData.CardSource,
                                                                               GetCardTypeValue(transactionContext.PaymentType, Utils.IsValidPinData(transactionContext.CardData.PinData), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                                                                               transactionContext.PaymentOptions,
                                                                               transactionContext.CashbackAmount,
                                                                               transactionContext.FallbackMode,
                                                                               transactionContext.CardData,
                                                                               signatureRequired: false,
                                                                               sigCapData: null,
                                                                               formFactor: transactionContext.FormFactor,
                                                                               config: ConfigurationManager);
            OnOperationEvent(eventFields);
            CompleteEmvTransaction(transactionContext.CardData.CardSource,
                                   transactionContext.IsEmvCardInserted,
                                   UppStateId.WaitForEmvCardRemoval,
                                   UppStateId.DisplayPaymentResult);
        }

        /// <summary>The card declined: the failure is reported and the transaction ends.</summary>
        private void OnEmvChipDeclined(UppTransactionContext transactionContext)
        {
            LogMessage(MsrLogLevel.Debug1, "EMV card declined the transaction");
            EndEmvTransactionWithFailure(transactionContext, MsrOperationResult.ChipDecline);
        }

        /// <summary>The card or the kernel failed: the failure is reported and the transaction ends.</summary>
        private void OnEmvChipError(UppTransactionContext transactionContext)
        {
            LogMessage(MsrLogLevel.Error, "EMV card reported an error");
            EndEmvTransactionWithFailure(transactionContext, MsrOperationResult.ChipProblem);
        }

        private void EndEmvTransactionWithFailure(UppTransactionContext transactionContext, MsrOperationResult result)
        {
            transactionContext.OperationResult = result;
            var eventFields = OperationEventUtils.BuildEmvEventFields(MsrOperationType.Payment,
                                                                      MsrEventType.OperationFailed,
                                                                      MsrEventNotificationType.OneWay,
                                                                      result,
                                                                      transactionContext.CardData.CardSource,
                                                                      GetCardTypeValue(transactionContext.PaymentType, Utils.IsValidPinData(transactionContext.CardData.PinData), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                                                                      transactionContext.PaymentOptions,
                                                                      transactionContext.CashbackAmount,
                                                                      transactionContext.FallbackMode,
                                                                      transactionContext.CardData,
                                                                      transactionContext.FormFactor,
                                                                      ConfigurationManager);
            OnOperationEvent(eventFields);

            CompleteEmvTransaction(transactionContext.CardData.CardSource,
                                   transactionContext.IsEmvCardInserted,
                                   UppStateId.WaitForEmvCardRemoval,
                                   UppStateId.DisplayPaymentResult);
        }

        /// <summary>A refund the host completed: the completion is reported and the transaction ends.</summary>
        private void OnEmvChipRefundCompleted(UppTransactionContext transactionContext)
        {
            transactionContext.OperationResult = MsrOperationResult.Success;
            var eventFields = OperationEventUtils.BuildEmvPaymentCompleteEvent(transactionContext.CardData.CardSource,
                                                                               GetCardTypeValue(transactionContext.PaymentType, Utils.IsValidPinData(transactionContext.CardData.PinData), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
                                                                               transactionContext.PaymentOptions,
                                                                               transactionContext.CashbackAmount,
                                                                               transactionContext.FallbackMode,
                                                                               transactionContext.CardData,
                                                                               signatureRequired: false,
                                                                               sigCapData: null,
                                                                               formFactor: transactionContext.FormFactor,
                                                                               config: ConfigurationManager);
            OnOperationEvent(eventFields);

            CompleteEmvTransaction(transactionContext.CardData.CardSource,
                                   transactionContext.IsEmvCardInserted,
                                   UppStateId.WaitForEmvCardRemoval,
                                   UppStateId.DisplayPaymentResult);
        }

        /// <summary>
        /// Ends the chip transaction: a contact card still in the reader is waited for in
        /// <paramref name="cardRemovalState"/>, otherwise the flow goes on to
        /// <paramref name="nextState"/>.
        /// </summary>
        private void CompleteEmvTransaction(UppCardSource cardSource, bool isEmvCardInserted, UppStateId cardRemovalState, UppStateId nextState)
        {
            bool contactCard = cardSource == UppCardSource.EmvContact || cardSource == UppCardSource.EmvContactQuickChip;
            StateMachine.SetStateInDispatch(contactCard && isEmvCardInserted ? cardRemovalState : nextState);
        }

        /// <summary>
        /// Takes the OnGuard encrypted card data of a chip read (tag FF1F, asked of the device when
        /// the read did not carry it); false, with the operation aborted, when there is none.
        /// </summary>
        private bool UpdateEmvEncryptionData(UppTransactionContext transactionContext)
        {
            ChipDataElement encryptedTrack;
            if (!transactionContext.CardData.EmvTags.TryGetElement(UppNonEmvTag.EncryptedTrack2, out encryptedTrack))
            {
                EmvTagData requested = RequestEmvTags(UppNonEmvTag.EncryptedTrack2);
                transactionContext.CardData.EmvTags.Merge(requested);
                requested.TryGetElement(UppNonEmvTag.EncryptedTrack2, out encryptedTrack);
            }

            UppOnGuardEncryptedData encryptedData = encryptedTrack != null
                ? BuildOnGuardEncryptedData(encryptedTrack.StringValue, transactionContext.CardData.CardSource)
                : null;
            if (encryptedData == null)
            {
                LogMessage(MsrLogLevel.Error, "Encryption is enabled, but the device sent no encrypted card data");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.SredEncryptionError, transactionContext.CardData, "Missing encrypted card data"));
                return false;
            }

            transactionContext.CardData.OnGuardEncryptionData = encryptedData;
            return true;
        }

        /// <summary>Asks the device for tags of the running chip transaction ("33.10." tag data only).</summary>
        private EmvTagData RequestEmvTags(params int[] tags)
        {
            var response = CommManager.SendAndReceive<EmvGetTagDataResponse>(
                EmvGetTagDataRequest.Serialize(ConfigurationManager.DeviceEncoding, EmvGetTagDataRequest.CommandType.TagDataOnly, tags),
                EmvGetTagDataResponse.Filter,
                EmvGetTagDataResponse.Parse);

            if (response == null || response.Status != EmvHeader.EmvStatus.Success)
            {
                LogMessage(MsrLogLevel.Warning, "Could not read EMV tags from the device");
                return new EmvTagData();
            }
            return response.EmvTags;
        }

        /// <summary>
        /// The host has answered the EMV card read event: the payment options it gave are taken
        /// and the card read goes on.
        /// </summary>
        private void OnEmvCardReadEventComplete(MsrEventInternalCallbacks obj)
        {
            if (obj is not CardReadEventCallbacks callbacks)
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Card read event callback was null");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Card read callback failure"));
            }
            else if (callbacks.UserData is not UppTransactionContext transactionContext)
            {
                LogMessage(MsrLogLevel.Error, "ERROR: Card read event failure: transactionContext was null");
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Card read callback failure"));
            }
            else if (UpdateTransactionFromCardRead(transactionContext, callbacks))
            {
                StateMachine.SetStateInDispatch(UppStateId.EmvCompleteCardReadEvent);
            }
        }
    }
}
