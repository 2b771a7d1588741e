using System;
using System.Linq;

using static MsrLib.MsrOperationRunResult;
using static MsrLib.MsrOperationStatus;
using MsrLib.Util;
using MsrLib.Logging;

namespace MsrLib {
    /// <summary>
    /// Stages advance only forward: Setup, then Running, then Teardown, then Complete.
    /// </summary>
    internal enum MsrOperationStage : Byte
    {
        /// <summary>
        /// Initial setup is in progress. Callbacks and device commands are being sent as needed.
        /// </summary>
        Setup,

        /// <summary>
        /// Callback processing and device commands are being processed normally.
        /// </summary>
        Running,

        /// <summary>
        /// The operation is about to complete, and certain operations cannot be performed.
        /// </summary>
        Teardown,

        /// <summary>
        /// The operation is complete, device commands are not permitted and message sending
        /// only kicks off async message send, signaling once completed, but no event(s) posted to 
        /// host.
        /// </summary>
        Complete
    }

    /// <summary>
    /// InProgress must stay 0 so a default value means not yet finished.
    /// </summary>
    internal enum MsrOperationStatus
    {
        /// <summary>
        /// Not yet successful or failed.
        /// </summary>
        InProgress = 0,

        /// <summary>
        /// The operation has completed successfully.
        /// </summary>
        Success,

        /// <summary>
        /// The operation has completed but failed for some reason.
        /// </summary>
        Failure
    }

    /// <summary>
    /// Numbers are explicit and run without gaps from 0 to 37; new steps belong at the end so
    /// existing values keep their meaning.
    /// </summary>
    public enum MsrProgressReportStep : int
    {
        None = 0,
        CardPrompt = 1,
        CardKeyed = 2,
        CardSwiped = 3,
        CardInserted = 4,
        CardRemoved = 5,
        CardTapped = 6,
        SelectCardTypePrompt = 7,
        LanguagePrompt = 8,
        CashbackPrompt = 9,
        PinEntryPrompt = 10,
        CaptureSignaturePrompt = 11,
        BarcodePrompt = 12,
        BarcodeScanned = 13,
        FallbackSwipe = 14,
        FallbackChip = 15,
        SwipeError = 16,
        CardReadError = 17,
        ErrorReadingContactlessCard = 18,
        RemoveCard = 19,
        ReinsertCard = 20,
        RetryCardRead = 21,
        Processing = 22,
        WaitingForCardTap = 23,
        WaitingForCardChip = 24,
        WaitingForCardSwipe = 25,
        WaitingForCardTapChip = 26,
        WaitingForCardChipSwipe = 27,
        WaitingForCardTapSwipe = 28,
        WaitingForCardTapChipSwipe = 29,
        UnknownAid = 30,
        CardBlocked = 31,
        DeviceBusy = 32,
        WaitingForDevice = 33,
        Cancelled = 34,
        TransactionVoid = 35,
        Complete = 36,
        Authorizing = 37,
        ReaderReset = 38,
        UseChipReader = 39,
        PlugInCardReader = 40,
        InsertSwipeFailureLimitExceeded = 41,
        ChipError = 42,
        ContactlessChipError = 43,
        CodecFormatError = 44,
        CapkError = 45,
        ChipNotAccepted = 46,
        InputTimeout = 47,
        IncompatibleReader = 48,
        Aborting = 49,
        AppFamilyRetryTransaction = 50,
        CashbackInserted = 51,
        CashbackKeyedIn = 52,
        CashbackRemoved = 53,
        CashbackSwiped = 54,
        CashbackTapped = 55,
        InsertError = 56,
        InsertSwipeSelectionNeeded = 57,
        InsertTapSwipeSelectionNeeded = 58,
        MagSwipeSelectionNeeded = 59,
        MsrAppFamilyDebitError = 60,
        ProcessingRequest = 61,
        ReadyForInsert = 62,
        ReadyForSwipe = 63,
        ReadyForTap = 64,
        TapError = 65,
        TapInsertSelectionNeeded = 66,
        TapSwipeSelectionNeeded = 67,
        TransactionSelectionNeeded = 68,
        UnableToProcess = 69,
        WaitingForCardRemoval = 70,
        WaitingForCardTypeSelection = 71,
        WaitingForCashBackSelection = 72,
        WaitingForLanguageSelection = 73,
        WaitingForPinEntry = 74,
        WaitingForSignatureData = 75,
    }

    /// <summary>
    /// Serializable, so stored or sent values rely on these numbers staying unchanged.
    /// </summary>
    [Serializable]
    public enum PaymentMode : int
    {
        Unspecified     = 0,
        Purchase        = 1,
        Return          = 2,
        CardVerify      = 3,
        Cash            = 4,
        Credit          = Purchase,
        AVS             = 5,
        Debit           = 6,
        Generic         = 7,
        ManualEntry     = 8,
    }


    /// <summary>
    /// Payment state for driver.
    /// </summary>
    public enum PaymentStateField {
        // int starts
        _Reserved = 0,
        /// <summary>
        /// Non-EMV fields start at 0x10000 = 65536, so OriginalPaymentAmount = 65537 is the first
        /// one; fields below this use their own small codes.
        /// </summary>
        _NonEmvStart = 0x10000,

        /// <summary>
        /// Whole cents, e.g. 12.34 is 1234.
        /// </summary>
        OriginalPaymentAmount = 65537,   // positive number, total amount being charged as int in cents
        CardEntryMode = 65538,   // cardholder entry mode; this is a string, check driver.localized globals CM_CH...
        FallbackReason = 65539,  // if fallback swipe, fallback reason
        MacValue = 65540,  // host mac
        MacKey = 65541,  // key for mac calculation
        PinKey = 65542,  // pin encryption key
        FieldKey = 65543,  // pan encrypt key sent from host
        HostControlData = 65544,  // blob of opaque info sent from host relevant to EMV/SRED track data enc
        InteracSequenceNumber = 65545,  // card info
        PaymentMode = 65546,  // inquiry/purchase/return/verify... used by payOpOpen
        /// <summary>
        /// Can differ from OriginalPaymentAmount, e.g. 1000 charged with 500 cash back.
        /// </summary>
        ApprovedAmount = 65547,  // positive number in cents, may not match the original to support
        // cash backs or debit offsets or the like
        InteracMode = 65548,
        KeysChanged = 65549,  // whether new emv keys were sent from host at xact start
        FreewayCardType = 65550,  // emv, swipe, ICC or unknown
        AccountType = 65551,  // what type of account card had FreewayCardType_t
        CardTypeFlags = 65552,  // From terminal configs.h,

        /// <summary>
        /// 0 = offline, 1 = referral, 2 = online.
        /// </summary>
        AuthorizationStatus = 65553,  // status of the original authorize: 0=offline,  1=referral,  2=online
        HostAuthorizationStatus = 65554,  // returned host status for the hae key
        NewKeysPending = 65555,  // Do we have pending keys?
        OnlinePin = 65556,  // Was the pin entered online?
        QuickChipProcessing = 65557,  // Are we using quickchip processing,
        CashBackTransaction = 65558,  // Set by app.

        ReversalHostControlData = 65559,  // blob of opaque info sent from host for reversal

        /// <summary>
        /// These three values lie in the AppDefined range, 131072 to 196608.
        /// </summary>
        TACDefault = 171789,    //  Saved from the hae response.
        TACDenial = 171790,     //  Saved from the hae response.
        TACOnline = 171791,     //  Saved from the hae response.

        /// <summary>
        /// 196695 = RegisteredStart 196608 + 87, and 87 is the value of Track2 (0x57); PANMasked is
        /// likewise 196608 + 0x5A.
        /// </summary>
        Track2Masked = 196695,  // masked track two
        PANMasked = 196698,  // same for pan

        /// <summary>
        /// 262231 = RegisteredMax 262144 + 0x57, and PanSredMac = 262144 + 0x5A.
        /// </summary>
        Track2SredMac = 262231, // serverside mac for track two, to match with SRED card reads
        PanSredMac = 262234, // pan mac

        FinalPaymentAmount = 0x9F02,
        IsoResponseCode = 0x8A,
        MerchantId = 0x9F16,
        TerminalId = 0x9F1C,

        ApprovalCode = 0x89,
        Track2 = 0x57,
        PAN = 0x5A,

        UnpredictableNumber = 0x9f37,
        Language = 0x5f2d,

        // Starts for the two escape hatches for driver and app
        AppDefined = 131072,
        /// <summary>
        /// AppDefined spans 0x20000 to 0x30000; AppDefinedMax equals RegisteredStart, so the two
        /// ranges touch.
        /// </summary>
        AppDefinedMax = 196608,

        RegisteredStart = 196608,
        RegisteredMax = 262144,
    }

    /// <summary>
    /// Specifies the method or format that the adapter wished to use for the user input form.
    /// </summary>
    public enum UserInputMode : int {
        Unspecified = 0,
        CustomForm,
        Numeric,
        Alphanumeric,
        SingleKey,
        TermsAndConditions,
        SignedTermsAndConditions,
        Menu,
        Alpha,
        ButtonOnly,
        Custom,
        Escape,
        Normal,
        SignatureOrString,
        SignatureOrStringNoClear,
    }

    public enum UserInputPrompt : int {
        Unspecified = 0,
        Custom,
        Tip,
        Cashback,
        CustomPrompt,
    }

    public enum UserInputFormat : int {
        Default = 0,
        Custom,
        Freeform,
        Currency,
        Money,
    }

    public enum LineDisplayMode : int{
        Unspecified = 0,
        Fixed,
        Scrolling,
        Flow,
        ProtectedLines,
    }
    public enum LineItemDisplayMode : int{
        Unspecified = 0,
        AddItems,
        ResetItems,
    }
    public enum SecurityMode : int{
        None = 0,
        Masked,
    }

    /// <summary>
    /// Function keys start at 101, so they never clash with the command keys 1 to 5.
    /// </summary>
    public enum MsrDeviceKeys : int{
        None = 0,
        Enter = 1,
        Clear,
        Yes,
        No,
        Cancel,

        F1 = 101,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,

        // The key reported with captured signature data.
        SigCap = 201,
    }

}
