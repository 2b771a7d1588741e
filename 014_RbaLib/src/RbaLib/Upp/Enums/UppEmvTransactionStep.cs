namespace RbaLib.Upp.Enums
{
    /// <summary>
    /// Step codes are not in processing order. Contactless variants use separate values, for
    /// example ContactlessOnlinePinEntry is 99.
    /// </summary>
    internal enum UppEmvTransactionStep
    {
        Unknown = 0,
        /// <summary>
        /// Unknown is 0, while NotStarted is 45. Do not treat these as equal.
        /// </summary>
        NotStarted = 45, // 0x0000002D
        PostPinCashBack = 48, // 0x00000030
        EmvStart = 65, // 0x00000041
        LanguageSelection = 66, // 0x00000042
        ApplicationSelection = 67, // 0x00000043
        /// <summary>
        /// This member is declared among the 60s but its value is 99. Compare steps by value, not
        /// by declaration order.
        /// </summary>
        ContactlessOnlinePinEntry = 99, // 0x00000063
        ApplicationConfirmation = 68, // 0x00000044
        FinalApplicationSelection = 69, // 0x00000045
        GetAmountApplicationSelection = 70, // 0x00000046
        SetTagsApplicationSelection = 71, // 0x00000047
        ReadApplicationData = 72, // 0x00000048
        SetPaymentType = 73, // 0x00000049
        GetCashbackAmount = 74, // 0x0000004A
        ReadApplicationDataAmountChanged = 75, // 0x0000004B
        AmountConfirmation = 76, // 0x0000004C
        AccountSelection = 77, // 0x0000004D
        OfflinePinEntry = 78, // 0x0000004E
        OnlinePinEntry = 79, // 0x0000004F
        LastTransactionDataRequest = 80, // 0x00000050
        TerminalActionAnalysis = 81, // 0x00000051
        OnlineAuthorizationResponse = 82, // 0x00000052
        /// <summary>
        /// The contactless counterpart of 82, placed in the 100s range at 114.
        /// </summary>
        ContactlessOnlineAuthorizationResponse = 114, // 0x00000072
        EmvStop = 83, // 0x00000053
        CompletionStatus = 85, // 0x00000055
        /// <summary>
        /// The contactless counterpart of CompletionStatus (85), at 117.
        /// </summary>
        ContactlessCompletionStatus = 117, // 0x00000075
        SendOnDemandForms = 86, // 0x00000056
        DeferredAuthorizationReplay = 87, // 0x00000057
        DynamicCurrencyConversion = 88, // 0x00000058
        QuickChipAuthorization = 89, // 0x00000059
        TerminalRiskManagement = 90, // 0x0000005A
    }
}
