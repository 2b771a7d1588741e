/*
 * Builds the serialized card data block for a transaction from the MSR event, the payment state
 * and the device.
 */
using MsrLib;

namespace WelsaLor.Transactions.PaymentFlow
{
    internal static class PaymentFlowUtilities
    {
        /// <summary>
        /// A non-blank cardType argument wins. Otherwise the event's card type is used, and a chip
        /// transaction with no card type is labelled credit. Every other field comes from the event
        /// except three: languageCode from the payment state, dccMarginType from the argument ("1"
        /// when omitted), and serialNumber from the device adapter factory. The return value is
        /// CardDataBlock.Serialize's output.
        /// </summary>
        internal static string GetCardData(
          PaymentFlowTransactionContext transactionContext,
          MsrOperationEventArgs e,
          string cardType = "",
          string dccMarginType = "1")
        {
            CardDataBlock cardDataBlock = new CardDataBlock();
            if (!string.IsNullOrWhiteSpace(cardType))
                cardDataBlock[CardDataField.cardType] = cardType;
            else
                cardDataBlock[CardDataField.cardType] = e.CardType == null && e.ChipMode ? "credit" : e.CardType;
            cardDataBlock[CardDataField.encMode] = e.GetEncryptionModeString();
            cardDataBlock[CardDataField.msrType] = e.MsrType;
            cardDataBlock[CardDataField.accountType] = e.GetAccountTypeString();
            cardDataBlock[CardDataField.debitSequenceNumber] = e.PosSeqNum;
            cardDataBlock[CardDataField.encMode] = e.GetEncryptionModeString();
            cardDataBlock[CardDataField.entryMode] = e.GetEntryModeString();
            cardDataBlock[CardDataField.fallbackReason] = e.GetFallbackReasonString();
            cardDataBlock[CardDataField.hostControlData] = e.HostControlData;
            cardDataBlock[CardDataField.issuerScriptResults] = e.IssuerScriptResults;
            cardDataBlock[CardDataField.macValue] = e.Mac;
            cardDataBlock[CardDataField.macKey] = e.MacKey;
            cardDataBlock[CardDataField.msrControlData] = e.GetMsrDeviceDataString();
            cardDataBlock[CardDataField.track1e] = e.Track1Encrypted;
            cardDataBlock[CardDataField.track1len] = e.GetTrack1PlaintextLengthString();
            cardDataBlock[CardDataField.track2e] = e.Track2Encrypted;
            cardDataBlock[CardDataField.track2len] = e.GetTrack2PlaintextLengthString();
            cardDataBlock[CardDataField.track3] = e.Track3;
            cardDataBlock[CardDataField.tracke] = e.TrackBothEncrypted;
            cardDataBlock[CardDataField.trackKsn] = e.TrackKsn;
            PaymentState paymentState = transactionContext.PaymentOperation.PaymentState;
            cardDataBlock[CardDataField.languageCode] = paymentState.Language;
            cardDataBlock[CardDataField.pinBlock] = e.PinBlock;
            cardDataBlock[CardDataField.dccMarginType] = dccMarginType;
            cardDataBlock[CardDataField.serialNumber] = Atlas.MsrLibPal.MsrLibPalDeviceAdapterFactory.GetPoiDeviceIdentifier(transactionContext.Device);
            return cardDataBlock.Serialize();
        }
    }
}
