/*
 * Declares the button state values and the card data field names used when processing a card.
 */
using System.Xml.Serialization;
using System.ServiceModel;

namespace WelsaLor
{
    public enum ButtonState
    {
        /// <summary>
        /// -1 is a sentinel that means leave the button as it is. It sits outside the 0 to 4 range
        /// of actual states.
        /// </summary>
        nochange = -1,

        up = 0,

        down = 1,

        show = 2,

        hide = 3,

        none = 4,
    }

    public enum CardDataField
    {
        /// <summary>
        /// Members are numbered implicitly in declaration order. Unknown is therefore 0, the
        /// default of an unset field, and inserting a member shifts the value of every member after
        /// it.
        /// </summary>
        Unknown,

        cardType,

        pinBlock,

        pinKsn,

        avsStreet,

        avsZip,

        deviceCaps,

        cardPresent,

        emvData,

        encMode,

        entryMode,

        msrType,

        paymentDate,

        registerNumber,

        debitSequenceNumber,

        track1,

        track1e,

        track1len,

        track2,

        track2e,

        track2len,

        track3,

        tracke,

        trackKsn,

        freewayDecision,

        freewayResult,

        processorResult,

        processorMessage,

        magicCookie,

        msrControlData,

        approvalCode,

        approvedAmount,

        macValue,

        macKey,

        pinKey,

        fieldKey,

        hostControlData,

        accountType,

        fallbackReason,

        issuerScriptResults,

        languageCode,

        track1Masked,

        track2Masked,

        specialFunction,

        dccRate,

        dccCurrency,

        dccAmount,

        dccVerify,

        dccOption,

        serialNumber,

        dccHostData,

        nameOnCard,

        dccMarginType,

        issuerCode,

        scaUpgrade,

        tokenType,
    }
}
