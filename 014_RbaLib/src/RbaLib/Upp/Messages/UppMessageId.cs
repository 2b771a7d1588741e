namespace RbaLib.Upp.Messages
{
    /// <summary>
    /// Identifies the kind of a parsed UPP message. The wire prefix ("23.", "33.02."...) is held by
    /// each message class; this id only names the message for the code that handles it.
    /// </summary>
    internal enum UppMessageId
    {
        Offline,
        SetSessionKey,
        SetPaymentType,
        UnitDataRequest,
        HealthStatus,
        CardStatus,
        HardReset,
        StatusMessage,
        ContactlessMode,
        MerchantDataReadWrite,
        DynamicManualEntryFlow,
        Signature,
        NumericInputRequest,
        CardReadRequest,
        FormEntryRequest,
        TermsAndConditionsRequest,
        AlphaInputRequest,
        SetVariableRequest,
        GetVariableRequest,
        PinEntry,
        Menu,
        Beep,
        ConfigurationWrite,
        ConfigurationRead,
        FileWrite,
        FindFile,
        DeleteFile,
        RetrieveFile,
        AudioPlay,
        MacCalculation,
        Print,
        EmvStartTransaction,
        EmvStatus,
        EmvTrack2Equivalent,
        EmvAuthorizationRequest,
        EmvAuthorizationResponse,
        EmvAuthorizationConfirmation,
        EmvSetTagData,
        EmvGetTagData,
        EmvExternalAidSelectionNotification,
        EmvExternalAidSelection,
        BarcodeReaderSetPower,
        BarcodeReaderGetPower,
        BarcodeReaderSetLightIllumination,
        BarcodeReaderStartScan,
        BarcodeReaderSetScanMode,
        BarcodeReaderGetScanMode,
        BarcodeReaderGetScanStatus,
        BarcodeReaderScanData
    }
}
