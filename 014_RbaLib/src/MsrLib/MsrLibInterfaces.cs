using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

using MsrLib.Logging;
using MsrLib.Util;

using static MsrLib.MsrDeviceKeys;
using static MsrLib.MsrEventType;

using static MsrLib.MsrErrors;
using static MsrLib.MsrOperationResult;

using static MsrLib.MsrLibKernelSettings;

namespace MsrLib {
    internal static class MsrErrors {

        /// <summary>
        /// 0x2000_0001 = 536870913, which fits in an int.
        /// </summary>
        public const int MsrDeviceNotAttached = 0x2000_0001;

    }

    /// <summary>
    /// Return is 20, not 1; persisted values depend on the explicit numbers.
    /// </summary>
    [Serializable]
    [Obsolete]
    public enum MsrTransactionMode : int
    {
        /// <summary>
        /// purchase transaction
        /// </summary>
        Purchase = 0,
        /// <summary>
        /// return transaction
        /// </summary>
        Return = 20,
    }

    public enum MsrEventNotificationType : int
    {
        Unknown = 0,
        OneWay = 1,
        ResponseRequired = 2,
        Informational = 3,
    }

    /// <summary>
    /// result for msr operation, provided by the run method to indicate what happened
    /// </summary>
    public enum MsrEventState : int
    {
        /// <summary>
        /// not applicable because no event records exist or no event handling
        /// </summary>
        NotHandled = 0,
        /// <summary>
        /// the waiting operation successfully processed the pass variety of the event
        /// </summary>
        Complete = 1,
        /// <summary>
        /// the event was aborted
        /// </summary>
        Aborted = 2,
        /// <summary>
        /// This event has been interrupted. Run() will return for subsequent events.
        /// </summary>
        Interrupted = -1,
        /// <summary>
        /// The event is waiting for its response (the state a new event starts in); the
        /// callbacks name this state after what they wait for.
        /// </summary>
        Waiting = 3,
        Idle = Waiting,
        Pending = Waiting,
        InProgress = Waiting,
        Ready = Waiting,
    }

    /// <summary>
    /// The context in which this validation takes place.
    /// </summary>
    [Serializable]
    public enum ValidationMode {
        None,
        FreewayMac,
        Automatic,
        // Other names 002 uses for the same modes.
        Disabled = None,
        Mac = FreewayMac,
    }

    /// <summary>
    /// Device Feature
    /// </summary>
    public enum MsrDeviceFeature : int
    {
        SigCap = 1,
        LineItemDisplay = 2,
        UnsolicitedReads = 3,
        CardRead = 4,
        NumericInput = 5,
        AlphaInput = 6,
        AlphaKeyboard = 7,
        ReferralEvent = 8,
        BarcodeScanner = 9,
        PinPad = 10,
    }

    /// <summary>
    /// Device feature status
    /// </summary>
    public enum MsrDeviceFeatureStatus : int
    {
        Unknown = 0,
        Supported = 1,
        NotSupported = 2,
    }

    /// <summary>
    /// driver event messages
    /// </summary>
    public enum MsrEventType : int
    {
        // The value of fields nobody has set.
        None = 0,
        Unknown = 0,

        /// <summary>
        /// card was unsolicitedly swiped
        /// </summary>
        UnsolicitedRead = 0x000002,
        /// <summary>
        /// Raised when a device needs keys; compare IMsrDeviceInstance.KeysRequired.
        /// </summary>
        KeysRequired = 0x000003,

        /// <summary>
        /// device is now idle and reset
        /// </summary>
        DeviceIdle = 0x000102,
        /// <summary>
        /// device removed, reboot, etc.
        /// </summary>
        DeviceRemoved = 0x000103,
        /// <summary>
        /// Event codes group by the second byte: 0x01 device, 0x02 payment, 0x03 signature, 0x04
        /// card, 0x05 input, 0x06 key exchange, 0x07 progress, 0x09 keys.
        /// </summary>
        OperationFailed = 0x000104,

        /// <summary>
        /// device detected a keypress
        /// </summary>
        KeyPressed = 0x000901,

        /// <summary>
        /// device is being authorized into the payment network
        /// </summary>
        Authorize = 0x000201,
        KeyExchange = 0x000202,
        /// <summary>
        /// device is complete, unit might very well be busy
        /// </summary>
        PaymentComplete = 0x000205,
        SaleComplete = PaymentComplete,
        /// <summary>
        /// device is completing referral event
        /// </summary>
        Referral = 0x000206,
        /// <summary>
        /// the chip card gave its transaction certificate after the payment
        /// </summary>
        ChipTransactionComplete = 0x000207,

        /// <summary>
        /// device has data to signature
        /// </summary>
        SignatureData = 0x000301,
        /// <summary>
        /// device has accepted/declined this signature
        /// </summary>
        VerifySignature = 0x000302,

        /// <summary>
        /// a card was read event
        /// </summary>
        CardRead = 0x000401,
        /// <summary>
        /// card bin array requested for a lookup, used in some EMV drivers
        /// </summary>
        BinmapLookupRequest = 0x000402,

        UserInput = 0x000501,
        /// <summary>
        /// host pressed a button from the UI, for non-SDK usage
        /// </summary>
        FormButton = 0x000502,
        /// <summary>
        /// host selected a particular line item, for non-SDK usage
        /// </summary>
        MenuItemSelected = 0x000503,

        KeyExchangeFailed   = 0x000602,
        KeyExchangeSuccess  = 0x000601,

        /// <summary>
        /// Pair with MsrProgressReportStep for the stage being reported.
        /// </summary>
        ProgressReport = 0x000700,

        ObserverStep = 0x000801,
        ObserverComplete = 0x000802,

        AppSlotSelected = 0x000A01,
        AuthorizeLater = 0x000A02,
        Cancel = 0x000A03,
        Fallback = 0x000A04,
        HostAuthorization = 0x000A05,
        HostReferral = 0x000A06,
        IccCardStateChange = 0x000A07,
        Input = 0x000A08,
        OperationComplete = 0x000A09,
        PaymentOperationComplete = 0x000A0A,
        ProgressReportEvent = 0x000A0B,
        ReceivedSigCapData = 0x000A0C,
        ReceivedWorkingKey = 0x000A0D,
        SigCapDataObjectAvailable = 0x000A0E,
        SignatureCapture = 0x000A0F,
        SignatureVerify = 0x000A10,
        TimedOut = 0x000A11,
        VerifySignatureNow = 0x000A12,
        Info = 0x000A13,
        BankcardApprovedEvent = 0x000A14,
        DeclineCardRead = 0x000A15,
        PaymentDeclined = 0x000A16,
    }

    /// <summary>
    /// MSR transport types
    /// </summary>
    public enum MsrDeviceTransport {
        /// <summary>
        /// Unspecified is 0, so a default value carries no transport.
        /// </summary>
        Unspecified = 0,
        USB = 1,
        BT = 2,
        TCP = 3,
        RS232 = 4

    }

    /// <summary>
    /// type of customer-defined symmetric session key for use
    /// </summary>
    public enum KeyManagementMode {
        Unspecified = 0,
        DUKPT = 1,
        Session = 2
    }

    /// <summary>
    /// operation type, used for 'new'-style operation management
    /// </summary>
    public enum MsrOperationType : int
    {
        Unknown = 0,
        Payment = 1,
        KeyExchange = 2,
        SigCap = 3,
        CardRead = 4,
        UserInput = 5,
        Display = 6,
        GetPayment = 7,
    }

    /// <summary>
    /// callback type to abort a named operation in the kernel
    /// not for host use
    /// </summary>
    public delegate void OperationAbortCallback(string message);

    /// <summary>
    /// callback type to process the hrd response data
    /// not for host use
    /// </summary>
    internal delegate void ProcessAuthResponseCallback(HostResponseData hrd);

    /// <summary>
    /// callback type to load keys
    /// </summary>
    internal delegate void LoadKeysCallback(HostResponseData hrd);

    /// <summary>
    /// enumeration variation on authorization outcome event succeeded or failed
    /// </summary>
    internal enum ReferralResult : int
    {
        /// <summary>
        /// Declined must stay 0, so a default value is read as a decline.
        /// </summary>
        Declined = 0,
        Approved = 1,
    }

    /// <summary>
    /// type of authorization event responses
    /// </summary>
    public enum ReferralType : int
    {
        None = 0,
        OnlineReferral = 1, 
        HostOffline = 2, 
        Online = OnlineReferral,
        Offline = HostOffline,
    }

    public delegate void SettingChangedCallback(Atom key, object newValue);

    /// <summary>
    /// This enumeration is for use in the remote signature verification event. 
    /// </summary>
    public enum SignatureVerificationResult : int
    {
        /// <summary>
        /// Unspecified is 0, so an unset result is neither Accept nor Decline.
        /// </summary>
        Unspecified = 0,
        Accept,
        Decline,
        Retry,
        SignatureVerified,
    }

    /// <summary>
    /// Values group in 256-wide blocks: 1 to 3 device, 257 onward payment, 513 onward read, 769
    /// signature, 1025 keys.
    /// </summary>
    public enum OldMsrEventType : int
    {
        Unknown = 0,
        Reset = 1,
        HeartbeatNeeded,
        DeviceRemoved,

        Authorize = 257,
        ChipBegin,
        InternalError,
        /// <summary>
        /// Set to 261 explicitly, so PaymentCancel is 262.
        /// </summary>
        PaymentComplete = 261,
        PaymentCancel,

        ReadOK = 513,
        /// <summary>
        /// Set to 515 explicitly, so ReadFail through ReadCryptFail take 516 to 520.
        /// </summary>
        ReadBad = 515,
        ReadFail,
        ReadButton,
        ReadCancel,
        ReadUnknown,
        ReadCryptFail,

        SignatureData = 769,

        KeysRequired = 1025
    }

    [Obsolete("Old v1.0 interface stuff")]
    public enum PaymentCancelReason : int
    {
        /// <summary>
        /// generic default value for a reason code, unexpected case in the adapter
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// user or pos interrupted the transaction
        /// </summary>
        UserCancel,
        /// <summary>
        /// we waited too long and the device was tired of waiting for the next step in the transaction
        /// </summary>
        Timeout,
        /// <summary>
        /// issuer, acquirer or the network sent an exception handling request with EMV postprocessing
        /// </summary>
        ChipDeclined,
        /// <summary>
        /// sc1 was waiting for something to happen with a card, but the use pulled out the card before that happened
        /// </summary>
        CardRemoved,
        /// <summary>
        /// network declined this card, it is no longer good
        /// </summary>
        CardBlocked,
        /// <summary>
        /// network declined this app on the chip, the merchant is not allowed to use that
        /// payment application
        /// </summary>
        AppBlocked,
        /// <summary>
        /// chip reader device communications problem with the card
        /// </summary>
        ChipProblem,

        MacMismatch,

        /// <summary>
        /// generic failure/problem case nodefined yet
        /// </summary>
        Unknown,

        /// <summary>
        /// pos/user rejected the signature
        /// </summary>
        SignatureReject
    }


}
