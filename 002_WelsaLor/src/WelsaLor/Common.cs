/*
 * Declares the shared vocabulary of the lane service: enums for request, transaction,
 * device-state, format and logging codes, and the interfaces through which requests, payment
 * processors, lanes, data channels and loggers are reached. Requests implement IRequestBase and
 * carry a lane id and RequestType; IRequestDispatcher takes a RequestBase and returns a
 * MessageBase, and IDispatchableLane exposes the per-lane Run…Transaction entry points.
 * ISusannaAgent is a session-bound service contract with ISusannaCallBacks as its callback side,
 * so device state, log lines and DCC data are pushed back to the client over the same session.
 * Many enums give each member a short wire code through EnumValue or XmlEnum, and several keep a
 * zero-valued unspecified member as the default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Xml.Linq;
using System.Xml.Serialization;
using Freeway.Clients.SoapWebReference;
using MsrLib;
using MsrLib.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using WelsaLor;
using WelsaLor.Certificate;
using WelsaLor.DataChannels;
using WelsaLor.Logging;
using WelsaLor.Meta;
using WelsaLor.PoiDrivers;
using WelsaLor.Util;
using FPFormat = WelsaLor.FormFormatType;
using FPPromptType = WelsaLor.FormPromptType;
using FreewayResponse=Freeway.Clients.SoapWebReference.ReplyMessage;

namespace WelsaLor
{
    /// <summary>
    /// Credentials needed to process payment.  Currently supports Freeway and EstPOS credentials.
    /// </summary>
    public interface IFreewayCredentials
    {
        string ClientId { get; set; }
        string StoreId { get; set; }
        string TerminalId { get; set; }
        string EsKey { get; set; }
    }

    /// <summary>
    /// Adds chain to a typed request; because TResponse is covariant (out), an
    /// IFormEntryCommon&lt;DerivedResponse&gt; can be passed where
    /// IFormEntryCommon&lt;ResponseBase&gt; is expected.
    /// </summary>
    public interface IFormEntryCommon<out TResponse> : IRequestBase<TResponse> where TResponse : ResponseBase
    {
        bool chain { get; }
    }

    /// <summary>
    /// none is set to -1 so that unspecified takes 0 and is what an uninitialized field or
    /// default(LaneEnumeratorType) holds; tcp and bt keep the fixed numbers 1 and 2.
    /// </summary>
    public enum LaneEnumeratorType
    {
        none = -1,

        unspecified = 0,

        tcp =1,

        bt =2
    }

    /// <summary>
    /// legacy is -1, so the next member, unspecified, falls to 0 and is the default; the rest count
    /// on implicitly, us being 1 and None 8.
    /// </summary>
    public enum ReceiptDataFormat
    {
        legacy = -1,

        [XmlIgnore]
        unspecified,

        us,

        gpehcan,

        uk,

        us_placeholder,

        europe,

        global1,

        global2,

        /// <summary>
        /// None (8) is a member apart from unspecified (0), so a zeroed field never reads as None.
        /// </summary>
        None
    }

    /// <summary>
    /// unspecified is the implicit 0 and has no EnumValue, so only the other members carry a text
    /// code; each code is its member name, with Auto the one member whose name is capitalized while
    /// its code is auto.
    /// </summary>
    public enum SignatureFormatType
    {
        [XmlIgnore]
        unspecified,

        [EnumValue("none")]
        none,

        [EnumValue("sde308200")]
        sde308200,

        [EnumValue("scd1")]
        scd1,

        [EnumValue("png")]
        png,

        [EnumValue("oldpoints")]
        oldpoints,

        [EnumValue("sigbin2")]
        sigbin2,

        [EnumValue("suppressed")]
        suppressed,

        [EnumValue("auto")]
        Auto,
    }

    public enum DonationPromptMethod
    {
        roundup,
        flatamount,
        flexible,
        definedchoice,
        other
    }

    /// <summary>
    /// Values are explicit and not in declaration order, so stored numbers read Retail as 100 and
    /// MOTO as 1; Retail has no XmlEnum, so XmlSerializer writes it under its member name Retail,
    /// while the others use their lower-case codes.
    /// </summary>
    public enum CommerceType
    {
        [XmlIgnore]
        unspecified = 0,

        [Description("Retail transaction")]
        Retail = 100,

        [XmlEnum("recurring")]
        [Description("Regular recurring payment")]
        Recurring = 2,

        [XmlEnum("internet")]
        [Description("E-Commerce transaction")]
        Internet = 7,

        [XmlEnum("reauthorize")]
        [Description("Reauthorize transaction")]
        Reauthorize = 8,

        [XmlEnum("install")]
        [XmlIgnore]
        [Description("Installment transaction")]
        Installment = 3,

        [XmlEnum("unscheduled")]
        [Description("Unscheduled transaction")]
        Unscheduled = 4,

        [XmlEnum("moto")]
        [Description("Mail-order/Telephone-order")]
        MOTO = 1,

        [XmlEnum("vbv")]
        [XmlIgnore]
        VerifiedByVisa = 5,

        [XmlEnum("vbv_attempted")]
        [XmlIgnore]
        VerifiedByVisaAttempted = 6,



        [XmlEnum("js")]
        [XmlIgnore]
        JSecure = 201,

        [XmlEnum("js_attempted")]
        [XmlIgnore]
        JSecureAttempted = 202,

        [XmlEnum("spa")]
        [XmlIgnore]
        SecureCode = 203,
    }

    /// <summary>
    /// Codes are strings and are matched as text, so a reply value must be exactly "100"; a number
    /// or a padded form does not match.
    /// </summary>
    public static class FreewayErrorCodes
    {
        public const string ACCEPT = "100";

        public const string INVALID_REQUEST_ID = "241";
    }

    /// <summary>
    /// Single-letter decision values; as string constants they compare by exact text, so the case
    /// of the letter matters.
    /// </summary>
    public static class DecisionCode
    {
        public const string Accept = "A";
        public const string Reject = "R";
        public const string Error = "E";
        public const string Failure = "F";
    }


    public enum FormSecurityMode
    {
        none,
        mask
    }
    public enum FormFormatType
    {
        [XmlIgnore]
        @default,

        custom,

        freeform,

        currency
    }

    public enum FormPromptType
    {
        [XmlIgnore]
        unspecified,

        custom
    }

    /// <summary>
    /// Each set member gets the same letter from XmlEnum and from EnumValue, so the XML form and
    /// the EnumValue form agree; unspecified carries neither.
    /// </summary>
    public enum PosRequestSafMode
    {
        [XmlIgnore]
        unspecified,

        [XmlEnum("Y")]
        [EnumValue("Y")]
        Yes,

        [XmlEnum("N")]
        [EnumValue("N")]
        No,

        [XmlEnum("F")]
        [EnumValue("F")]
        Forced,

        [XmlEnum("P")]
        [EnumValue("P")]
        PosStored
    }

    /// <summary>
    /// Authorize, ApproveOffline, PosStoreApproveOffline, Abort and KeyExchange return a
    /// PaymentProcessorResponseData and GetDccRate a DccRateResponseData; Followup and the three
    /// Update calls return nothing, so their effect shows only through later calls or the read-only
    /// properties.
    /// </summary>
    public interface AlsaNiaProcessor
    {
        PaymentProcessorResponseData Authorize(PaymentStateData psd, CardSwipeEvents e, bool allowSaf, bool forceOffline);
        PaymentProcessorResponseData ApproveOffline(PaymentReferralResult referralResult, bool forceOffline);
        PaymentProcessorResponseData PosStoreApproveOffline(PaymentReferralResult referralResult, bool useEmvChipApproval);
        PaymentProcessorResponseData Abort(string reversalReasonCode, string decisionCode, string errorCode, string errorMessage);
        void Followup();
        void UpdateFollowupSigCap(string signature);
        void UpdateFollowupMsrResults(MsrOperationEventArgs e, bool supportsOfflineChipApproval);
        void UpdateOfflineChipData(CardSwipeEvents e);
        PaymentProcessorResponseData FinalAuthorizationResult { get; }
        bool DidTransaction { get; }
        string LastTransactionId { get; }
        PaymentProcessorResponseData KeyExchange(PaymentStateData psd, CardSwipeEvents e);
        DccRateResponseData GetDccRate(PaymentStateData psd, CardSwipeEvents e);
        bool HasCredentialsForKeyExchange { get; }
    }

    /// <summary>
    /// Marked [Flags] but has no bits, only None = 0; Enum.HasFlag(None) is true for any value, so
    /// testing for None that way tells nothing.
    /// </summary>
    [Flags]
    [Serializable()]
    public enum TransactionOptions
    { None = 0 }

    /// <summary>
    /// None is the implicit 0, so a status that was never set reads as None rather than as Declined
    /// or Error.
    /// </summary>
    public enum DccElectionStatus
    {
        None,
        Accepted,
        Declined,
        Error,
        Canceled
    }

    public enum DccPromptStyle
    {
        Retail,
        Lodging
    }

    /// <summary>
    /// The data contract serializer sends these states by member name, so reordering members does
    /// not change what a client receives, while renaming one does; every member is marked
    /// EnumMember and so can cross the service boundary.
    /// </summary>
    [DataContract]
    public enum DeviceState
    {
        [EnumMember]
        Closed,

        [EnumMember]
        AwaitingSwipe,

        [EnumMember]
        Finished,

        [EnumMember]
        Error,

        [EnumMember]
        Approved,

        [EnumMember]
        Declined,

        [EnumMember]
        Processing,

        [EnumMember]
        AwaitingSignature,

        [EnumMember]
        DCCNotify,

        [EnumMember]
        ChipDecline,

        [EnumMember]
        BadRead,

        [EnumMember]
        TimeOut,

        [EnumMember]
        BadRequest,

        [EnumMember]
        InternalError,

        [EnumMember]
        OffLine,

        [EnumMember]
        BankErr,

        [EnumMember]
        UserCancel,

        [EnumMember]
        TokenAvailable,

        [EnumMember]
        TokenError,

        [EnumMember]
        ProcessorTimeOut,

        [EnumMember]
        DeviceBusy,

        /// <summary>
        /// The name is sent as written, so changing its spelling changes the value the other side
        /// receives.
        /// </summary>
        [EnumMember]
        Inaccessable,

        [EnumMember]
        LaneTimeout,

        [EnumMember]
        DCCDeclined,

        [EnumMember]
        NoP2PE,

        [EnumMember]
        RemoveCard,

        [EnumMember]
        NoDCC,

        [EnumMember]
        TestTokenAvailable,

        [EnumMember]
        Premature,

        [EnumMember]
        ErrorRetry,

        [EnumMember]
        NoDevice,

        [EnumMember]
        InaccessableRetry,

        [EnumMember]
        OfflineApproval,

        [EnumMember]
        VoiceAuthRequired,

        [EnumMember]
        OperatorCancel,

        [EnumMember]
        Completed,

        [EnumMember]
        AwaitingTip,

        [EnumMember]
        CardKeyed,

        [EnumMember]
        CardSwiped,

        [EnumMember]
        CardInserted,

        [EnumMember]
        CardRemoved,

        [EnumMember]
        CardTapped,

        [EnumMember]
        SelectCardTypePrompt,

        [EnumMember]
        LanguagePrompt,

        [EnumMember]
        CashbackPrompt,

        [EnumMember]
        PinEntryPrompt,

        [EnumMember]
        CaptureSignaturePrompt,

        [EnumMember]
        AwaitingAchAcceptance,

        [EnumMember]
        EanEntryPrompt,

        [EnumMember]
        CardSwipePrompt,

        [EnumMember]
        CardInsertPrompt,

        [EnumMember]
        CardTapPrompt,

        [EnumMember]
        CardTapOrInsertPrompt,

        [EnumMember]
        CardSwipeOrInsertPrompt,

        [EnumMember]
        CardTapOrSwipePrompt,

        [EnumMember]
        CardInsertTapOrSwipePrompt,

        [EnumMember]
        CardRemovePrompt,

        [EnumMember]
        UnknownAID,

        [EnumMember]
        CardBlocked,

        [EnumMember]
        WaitingForDevice,

        [EnumMember]
        TransactionCancelled,

        [EnumMember]
        TransactionVoided,

        [EnumMember]
        TransactionComplete,

        [EnumMember]
        CardNumberEntryPrompt,

        [EnumMember]
        EnterCardInfoPrompt,

        [EnumMember]
        EnterTransactionAmountPrompt,
    }

    /// <summary>
    /// Values rise with detail from Critical (1) to Debug4 (9); there is no 0 member, so
    /// default(LogLevel) is not a named level.
    /// </summary>
    [DataContract]
    public enum LogLevel
    {
        [EnumMember]
        Critical = 1,

        [EnumMember]
        Error = 2,

        [EnumMember]
        Warning = 3,

        [EnumMember]
        Information = 4,

        [EnumMember]
        Verbose = 5,

        [EnumMember]
        Debug1 = 6,

        [EnumMember]
        Debug2 = 7,

        [EnumMember]
        Debug3 = 8,

        [EnumMember]
        Debug4 = 9
    }

    /// <summary>
    /// The set members map to the one-letter XML codes A, C and X; Unspecified is the implicit 0
    /// and has no code.
    /// </summary>
    public enum LineDisplayMode
    {
        [XmlIgnore]
        Unspecified,

        [XmlEnum("A")]
        Append,

        [XmlEnum("C")]
        Clear,

        [XmlEnum("X")]
        Off
    }

    /// <summary>
    /// Serializable, so binary serialization stores the number; the implicit order (Unknown 0, Card
    /// 1, RequestId 2) must stay put for stored data to read back.
    /// </summary>
    [Serializable]
    public enum PaymentDataSource
    {
        [EnumValue("U")]
        Unknown,

        [EnumValue("C")]
        Card,

        [EnumValue("R")]
        RequestId
    }

    /// <summary>
    /// CreateErrorResponseObject lets generic handling build a failure reply of the request's own
    /// response type; covariance on TResponse lets a request typed to a derived response be treated
    /// as one typed to ResponseBase.
    /// </summary>
    public interface IRequestBase<out TResponse> : IRequestBase
        where TResponse : ResponseBase
    {
        TResponse CreateErrorResponseObject();
    }

    /// <summary>
    /// The non-generic base lets dispatch code read LaneId and RequestType without knowing the
    /// response type; LaneId is settable, so a request can be bound to a lane after it is built.
    /// </summary>
    public interface IRequestBase
    {
        int LaneId { get; set; }
        RequestType RequestType { get; }
    }

    /// <summary>
    /// Takes the concrete RequestBase, not the interface, and returns the MessageBase base type, so
    /// callers cast the result to the reply they expect.
    /// </summary>
    public interface IRequestDispatcher
    {
        MessageBase Dispatch(RequestBase request);
    }

    /// <summary>
    /// Comment, VoidReasonCode and ChipData are settable while UniqueIdentifier and Reversed are
    /// read-only; Reverse reports its outcome as a bool.
    /// </summary>
    public interface IReversalTracker
    {
        string UniqueIdentifier { get; }
        bool Reversed { get; }
        string Comment { get; set; }
        string VoidReasonCode { get; set; }
        string ChipData { get; set; }
        bool Reverse();
    }

    /// <summary>
    /// SessionMode.Required ties every call to one session, and CallbackContract gives the service
    /// a channel back to the client; one-way operations return at once with no reply or fault,
    /// while those with results wait for the service.
    /// </summary>
    [ServiceContract(Namespace = "http://pellaren.com/susanna/1.0/", SessionMode = SessionMode.Required, CallbackContract = typeof(ISusannaCallBacks))]
    public interface ISusannaAgent
    {
        [OperationContract]
        string GetTokenFromSusanna();

        [OperationContract]
        string GetTestTokenFromSusanna();

        [OperationContract(IsOneWay = true)]
        void Ping();

        /// <summary>
        /// IsInitiating = true is the WCF default, so any operation here, not only this one, may
        /// open the session.
        /// </summary>
        [OperationContract(IsOneWay = true, IsInitiating = true)]
        void InitiateConnection(bool x);

        [OperationContract(IsOneWay = true)]
        void ResetDevice(int laneID);

        [OperationContract]
        KeyValuePair<string, string>[] GetConfig();

        [OperationContract(IsOneWay = true)]
        void UseDCC(bool useDCC);

        [OperationContract(IsOneWay = true)]
        void ForceRBAFileWrite();

        [OperationContract(IsOneWay = true)]
        void BatchIgnoreDCC();

        [OperationContract(IsOneWay = true)]
        void HonorDCC();

        [OperationContract]
        string GetDeviceInfo();

        [OperationContract]
        string GetDeviceMapInfo();

        /// <summary>
        /// Unlike Ping, which is one-way and cannot report anything back, this call waits for a
        /// PingResult.
        /// </summary>
        [OperationContract]
        PingResult PingFreeway();

        [OperationContract]
        string GetDCCAndCapture(string result);
    }

    // One-way: the lanes call back from their own threads while the client's calls run, and a
    // callback waiting for its reply on the same net.tcp session can take the client's request instead (Mono).
    [ServiceContract(Namespace = "http://pellaren.com/susanna/1.0/")]
    public interface ISusannaCallBacks
    {
        /// <summary>
        /// Being one-way, the lane sending the state gets no reply or error back, and the client
        /// cannot refuse or acknowledge a state.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UpdateDeviceState(DeviceState state);

        [OperationContract(IsOneWay = true)]
        void WriteLogEntry(LogLevel level, string log);

        /// <summary>
        /// The parameter is typed object, so the value passed at run time must be a type the data
        /// contract serializer knows for the call to go out.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UpdateSignature(object blob);

        [OperationContract(IsOneWay = true)]
        void DisplayDCC(string[] whatever);

        /// <summary>
        /// Passes both the total and the running count, so the client can work out the share
        /// written, e.g. 512 of 2048 is a quarter.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void DisplayFileWriteProgress(int total, int written);

        [OperationContract(IsOneWay = true)]
        void UpdateDCCPrompt();

        [OperationContract(IsOneWay = true)]
        void DisplayOnDeviceSettings(string[] dccInfo);
    }

    /// <summary>
    /// Serializable, so the explicit numbers are what binary serialization stores.
    /// </summary>
    [Serializable]
    public enum TransactionType
    {
        [EnumValue("U")]
        Unknown = 0,

        /// <summary>
        /// Purchase carries two codes, P and S; every other member here has one.
        /// </summary>
        [EnumValue("P", "S")]
        Purchase = 1,

        /// <summary>
        /// _NegativeBase has no EnumValue; every member after it is above 100, so a comparison with
        /// it separates Unknown and Purchase from all the others.
        /// </summary>
        _NegativeBase = 100,

        [EnumValue("R")]
        Return = 101,

        [EnumValue("V")]
        Void = 102,

        [EnumValue("F")]
        FullVoid = 103,

        [EnumValue("W")]
        FollowUp = 104,

        [EnumValue("A")]
        Activate = 105,

        [EnumValue("L")]
        Reload = 106,

        [EnumValue("I")]
        Issue = 107,

        [EnumValue("C")]
        Cashout = 108,

        [EnumValue("Q")]
        Inquiry = 109,

        [EnumValue("D")]
        Deactivate = 110,

        [EnumValue("Y")]
        Payment = 111,

        [EnumValue("M")]
        Support = 112,

        [EnumValue("N")]
        NoShow = 113,

        [EnumValue("E")]
        DelayedCharges = 114,
    }

    /// <summary>
    /// Numbering starts at 1, so default(TransactionMode) is 0 and is not a member; None is the
    /// explicit 4.
    /// </summary>
    [Serializable]
    public enum TransactionMode
    {
        [EnumValue("A")]
        AuthOnly = 1,

        [EnumValue("C")]
        CaptureOnly = 2,

        [EnumValue("S")]
        SaleMode = 3,

        [EnumValue("N")]
        None = 4,
    }

    /// <summary>
    /// Transport is set to 1 and the rest count on implicitly to EndFlow at 20, so no member is 0;
    /// inserting a member shifts every number after it.
    /// </summary>
    [Serializable]
    public enum RequestType
    {
        Transport = 1,

        Transaction,

        FormEntry,

        DevInfo,

        LineDisplay,

        SigCap,

        ResetDevice,

        TermsAndConditions,

        SignOn,

        SignOff,

        BeginTrans,

        UpdateDisplay,

        EndTrans,

        BeginRead,

        AbortFlow,

        BeginPayment,

        CompleteReferral,

        CompleteSignature,

        WaitEvent,

        EndFlow
    }

    /// <summary>
    /// Each value joins category and rule bits from the upper half with a number in the low 16
    /// bits; the low number alone does not identify a member, since only the flag bits tell apart
    /// members that share it.
    /// </summary>
    public enum POSInternalRequestType
    {
        SpecialRequest = 0x00010000,
        AuthRequest = 0x00020000,
        CaptureRequest = 0x00040000,
        RefundRequest = 0x00080000,
        /// <summary>
        /// 0x00110000 includes the 0x00010000 bit of SpecialRequest, so a mask test for
        /// SpecialRequest also matches every database request, e.g. TruncateDatabase is 0x0011000A.
        /// </summary>
        DatabaseRequest = 0x00110000,
        RequiresRid = 0x00200000,
        RequiresCardNumber = 0x00400000,
        RequiresTokenType = 0x00800000,
        FreewayRequest = 0x01000000,
        RequiresInitialRequestFields = 0x02000000,
        NotAllowedOffline = 0x04000000,
        AlwayAcceptOffline = 0x08000000,
        /// <summary>
        /// The highest flag, 0x10000000; every value here stays below 0x80000000, so none of them
        /// is negative as an int.
        /// </summary>
        FreewayFollowupRequest = 0x10000000,

        /// <summary>
        /// Heartbeat's number is 0, so it equals SpecialRequest (0x00010000) and Enum.ToString on
        /// that value may return either name.
        /// </summary>
        Heartbeat = (SpecialRequest | 0x0000),
        Auth = (AuthRequest | 0x0001),
        Capture = (CaptureRequest | 0x0002 | AlwayAcceptOffline),
        /// <summary>
        /// Sale is 0x00020000 | 0x00040000 | 0x3 | 0x02000000 = 0x02060003, so it answers to both
        /// the auth and the capture masks.
        /// </summary>
        Sale = (AuthRequest | CaptureRequest | 0x0003 | RequiresInitialRequestFields),
        /// <summary>
        /// NoShow carries low number 0x22 like EodSettlement, but its flags make it 0x02260022
        /// against EodSettlement's 0x00010022.
        /// </summary>
        NoShow = (AuthRequest | CaptureRequest | 0x0022 | RequiresRid | RequiresInitialRequestFields),
        DelayedCharges = (AuthRequest | CaptureRequest | 0x0023 | RequiresRid | RequiresInitialRequestFields),
        Refund = (RefundRequest | 0x0004 | AlwayAcceptOffline),
        Void = (RefundRequest | 0x0005 | AlwayAcceptOffline),
        /// <summary>
        /// Cancel carries two category bits, giving 0x00090006, so it matches both the special and
        /// the refund masks.
        /// </summary>
        Cancel = (SpecialRequest | RefundRequest | 0x0006),
        QueryRequest = (SpecialRequest | 0x0007),
        GoOffline = (SpecialRequest | 0x0008),
        GoOnline = (SpecialRequest | 0x0009),
        TruncateDatabase = (DatabaseRequest | 0x0A),
        /// <summary>
        /// CreateToken stacks rule bits: it needs a token type and initial request fields and
        /// carries NotAllowedOffline.
        /// </summary>
        CreateToken = (SpecialRequest | 0x000B | RequiresTokenType | RequiresInitialRequestFields | NotAllowedOffline),
        UpdateToken = (SpecialRequest | 0x000C | RequiresCardNumber | NotAllowedOffline),
        Followup = (SpecialRequest | 0x000E | RequiresRid | RequiresInitialRequestFields),
        DccRateLookup = (SpecialRequest | 0x000F | RequiresInitialRequestFields),
        Signature = (SpecialRequest | 0x0010),
        ForceDeviceUpdate = (SpecialRequest | 0x0011),
        Special = (SpecialRequest | 0x21),
        EodSettlement = (SpecialRequest | 0x22),
        GetDcc = (SpecialRequest | 0x23),
        GetRequestInfoByTransactionId = (DatabaseRequest | 0x24),
        GetRequestInfoByMerchantReferenceCode = (DatabaseRequest | 0x25),
        GetRequestInfoByRequestId = (DatabaseRequest | 0x26),
        GetTransactionInfoByRequestId = (DatabaseRequest | 0x27),
        AddRequestToDatabase = (DatabaseRequest | 0x28),
        GetAllMatchingUserData = (DatabaseRequest | 0x29),
        ReplayOffline = (SpecialRequest | 0x2A),
        ReplayOfflineDeclines = (SpecialRequest | 0x2B),
        GetRequestInfoByFccRequestId = (DatabaseRequest | 0x2C),
        ForceOfflineReplay = (SpecialRequest | 0x2D),
        DatabasePurge = (SpecialRequest | 0x2E),
        Abort = (SpecialRequest | 0x0015),
        CardRead = (SpecialRequest | 0x0014),
        GetReplayStatus = (SpecialRequest | 0x0016),
        RefreshToken = (SpecialRequest | 0x0017 | RequiresCardNumber | NotAllowedOffline),
        Activate = (RefundRequest | 0x0018 | NotAllowedOffline),
        Reload = (RefundRequest | 0x0019 | NotAllowedOffline),
        Issue = (RefundRequest | 0x001A | NotAllowedOffline),
        Cashout = (AuthRequest | CaptureRequest | 0x001B | NotAllowedOffline),
        Inquiry = (AuthRequest | 0x001C | NotAllowedOffline),
        Deactivate = (AuthRequest | CaptureRequest | 0x001D | NotAllowedOffline),
        Payment  = (RefundRequest | 0x001E | NotAllowedOffline),
        SupportDeviceInfo = (SpecialRequest | 0x1F),
        SupportDeviceReset = (SpecialRequest | 0x20),
        /// <summary>
        /// FreewayFollowup has no low number at all: it is just its two flags, 0x11000000.
        /// </summary>
        FreewayFollowup = (FreewayRequest | FreewayFollowupRequest)
    }

    /// <summary>
    /// Members without explicit values count from Heartbeat at 0 to DelayedCharges at 35 in
    /// declaration order.
    /// </summary>
    [Serializable]
    public enum POSRequestType
    {
        [EnumValue("Heartbeat")]
        Heartbeat ,

        [EnumValue("Auth")]
        Auth,

        [EnumValue("Capture")]
        Capture,

        [EnumValue("Sale")]
        Sale,

        [EnumValue("Refund")]
        Refund,

        [EnumValue("Void")]
        Void,

        [EnumValue("Cancel")]
        Cancel,

        [EnumValue("QueryRequest")]
        QueryRequest,

        [EnumValue("GoOffline")]
        GoOffline,

        [EnumValue("GoOnline")]
        GoOnline,

        [EnumValue("TruncateDatabase")]
        TruncateDatabase,

        [EnumValue("CreateToken")]
        CreateToken,

        [EnumValue("UpdateToken")]
        UpdateToken,

        [EnumValue("EodSettlement")]
        EodSettlement,

        [EnumValue("Followup")]
        Followup,

        [EnumValue("DccRateLookup")]
        DccRateLookup,

        [EnumValue("Signature")]
        Signature,

        [EnumValue("ForceDeviceUpdate")]
        ForceDeviceUpdate,

        [EnumValue("ForceOfflineReplay")]
        ForceOfflineReplay,

        [EnumValue("FreewayFollowup")]
        FreewayFollowup,

        [EnumValue("CardRead")]
        CardRead,

        [EnumValue("Abort")]
        Abort,

        [EnumValue("GetReplayStatus")]
        GetReplayStatus,

        [EnumValue("RefreshToken")]
        RefreshToken,

        [EnumValue("Activate")]
        Activate,

        [EnumValue("Reload")]
        Reload,

        [EnumValue("Issue")]
        Issue,

        [EnumValue("Cashout")]
        Cashout,

        [EnumValue("Inquiry")]
        Inquiry,

        [EnumValue("Deactivate")]
        Deactivate,

        [EnumValue("Payment")]
        Payment,

        [EnumValue("SupportDeviceInfo")]
        SupportDeviceInfo,

        [EnumValue("SupportDeviceReset")]
        SupportDeviceReset,
        
        /// <summary>
        /// Internal has no EnumValue, unlike the members around it, so it has no code on that
        /// mapping.
        /// </summary>
        Internal,

        [EnumValue("NoShow")]
        NoShow,

        /// <summary>
        /// DelayedCharges is 35; Debit is written as DelayedCharges + 1 = 36 because, left implicit
        /// after the aliases, it would follow Tender and take FreewayFollowup + 1, which is
        /// CardRead's 20.
        /// </summary>
        [EnumValue("DelayedCharges")]
        DelayedCharges,

        // Names of the older POS request API, still set by the hotel (OPI, MI), PosiTouch and VSCA
        // front ends of the FCC server; each one is the request type it is equal to.
        [XmlIgnore] Authorization = Auth,
        /// <summary>
        /// Since each alias shares its target's number, Enum.ToString on that number may return the
        /// alias rather than the target, e.g. 1 may come back as Auth, Authorization or Authorize.
        /// </summary>
        [XmlIgnore] Authorize = Auth,
        [XmlIgnore] SingleShotAuthorization = Auth,
        [XmlIgnore] AuthCapture = Sale,
        [XmlIgnore] POSPurchase = Sale,
        [XmlIgnore] CollectionWithoutAuthorization = Sale,
        [XmlIgnore] Credit = Refund,
        [XmlIgnore] POSReturn = Refund,
        [XmlIgnore] ReturnWithoutAuthorization = Refund,
        [XmlIgnore] VOID = Void,
        [XmlIgnore] CARD_READ = CardRead,
        [XmlIgnore] ABORT_CARD_READ = Abort,
        [XmlIgnore] GetToken = CreateToken,
        [XmlIgnore] Token = CreateToken,
        [XmlIgnore] Settlement = EodSettlement,
        [XmlIgnore] GetLog = QueryRequest,
        [XmlIgnore] CardQuery = QueryRequest,
        [XmlIgnore] GetRequestInfo = Internal,
        [XmlIgnore] ReVerify = FreewayFollowup,
        [XmlIgnore] Tender = FreewayFollowup,

        /// <summary>
        /// A PosiTouch debit sale: run as a Sale, told apart where the media type is reported.
        /// </summary>
        [EnumValue("Debit")]
        Debit = DelayedCharges + 1
    }

    /// <summary>
    /// The two AuthorizePayment overloads differ in where the card data comes from: an operation
    /// with its event args, or a CardSwipeEvents; GetDCCInformation likewise comes with or without
    /// device data.
    /// </summary>
    public interface IAuthorizeProcessor
    {
        FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest ard, PaymentStateData psd, IMsrPaymentOperation op, MsrOperationEventArgs e, bool allowGen1ChipTc);
        FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest ard, PaymentStateData psd, CardSwipeEvents cse, bool allowGen1ChipTc);
        ReplyMessage GetDCCInformation(TransactionRequest ard, PaymentStateData psd, IMsrDeviceInstance dev, MsrOperationEventArgs e);
        ReplyMessage GetDCCInformation(TransactionRequest ard);
        void PerformFollowupRequest(FollowupData followupData, bool forceOffline);
        void ReverseAuthorization(PaymentStateData psd, MsrOperationEventArgs e);
        /// <summary>
        /// The credentials come in as the IFreewayCredentials interface, so any object that exposes
        /// the four id and key strings can be passed.
        /// </summary>
        HostResponseData RequestKeyExchange(IFreewayCredentials credentials, IMsrOperation op, MsrOperationEventArgs e, bool forceOffline);
        bool DidAuthorize { get; }
        void VoidFailedTransaction(string voidReason, string comment, string chipData);
    }

    /// <summary>
    /// Members take implicit values 0 to 25 in declaration order, so inserting one renumbers every
    /// member after it.
    /// </summary>
    public enum FspmsAuthorizationGcsField
    {
        PropertyId,
        TransactionType,
        SequenceNumber,
        FolioNumber,
        GuestName,
        RoomRate,
        CheckInDate,
        CheckOutDate,
        OriginDate,
        AuthorizationAmount,
        CurrencyIndicator,
        CreditCardNumber,
        ExpirationDate,
        Balance,
        AvsRequest,
        AvsStreetInformationLine1,
        AvsStreetInformationLine2,
        AvsCity,
        AvsState,
        AvsZipCode,
        ApprovalCode,
        FolioNumberOriginDate,
        TrackIndicator,
        TrackLength,
        TrackData,
        BinStatus
    }

    /// <summary>
    /// Each Run method takes a TransactionRequest and returns a TransactionResponse, so a
    /// dispatcher can pick one per request kind; the UI methods forward state, DCC data and log
    /// lines to the client.
    /// </summary>
    public interface IDispatchableLane
    {
        TransactionResponse RunDccInquiryOnlyTransaction(TransactionRequest request);
        TransactionResponse RunInquiryTransaction(TransactionRequest request);
        TransactionResponse RunCreateTokenOnlyTransaction(TransactionRequest request);
        TransactionResponse RunForceDeviceUpdateTransaction(TransactionRequest request);
        TransactionResponse RunCardTypeIsCheckTransaction(TransactionRequest request);
        TransactionResponse RunCardReadTransaction(TransactionRequest request);
        TransactionResponse RunGetSignatureTransaction(TransactionRequest request);
        TransactionResponse RunSupportDeviceInfoTransaction(TransactionRequest request);
        TransactionResponse RunSupportDeviceResetTransaction(TransactionRequest request);
        TransactionResponse RunPaymentFlowTransaction(TransactionRequest request);
        TransactionResponse RunDCCOnDeviceRequest(TransactionRequest request);

        IMsrDeviceInstance GetCurrentDevice();
        IMsrLogger GetLogger();

        int LaneId { get; }
        IMsrLogger Logger { get; set; }
        ConfigHelper Config { get; }

        /// <summary>
        /// The lane exposes its own lock object, so work on one lane can be serialized apart from
        /// other lanes.
        /// </summary>
        SusannaLaneLock Lock { get; }

        void UpdateUIDeviceState(DeviceState state);
        void UpdateUIDCC(string[] DCCInformation);

        /// <summary>
        /// Returns bool, so the caller learns whether the entry was written out.
        /// </summary>
        bool WriteUILogEntry(LogLevel logLevel, string message);
    }

    /// <summary>
    /// Exposes only getters, so consumers read these six strings but cannot change them through
    /// this interface.
    /// </summary>
    public interface IMarshaStateInfo
    {
        string CacheKey { get; }
        string DeviceId { get; }
        string MarshaCode { get; }
        string StoreId { get; }
        string TerminalId { get; }
        string WorkstationId { get; }
    }
}
namespace WelsaLor.Certificate
{
    /// <summary>
    /// SelfSigned is the implicit 0 and so the default mode.
    /// </summary>
    public enum CertOptionsMode
    {
        SelfSigned,
        Csr
    }

    /// <summary>
    /// Starts at 1, so default(CertSignatureAlgorithm) is 0 and names no algorithm.
    /// </summary>
    public enum CertSignatureAlgorithm
    {
        SHA256_RSA = 1,
        SHA512_RSA = 2
    }

    /// <summary>
    /// Implicit values 0 to 8 line up with the X.509 GeneralName tag numbers used by BouncyCastle's
    /// GeneralName, from otherName at 0 to registeredID at 8.
    /// </summary>
    public enum CertificateNameType
    {
        Other,
        EmailAddress,
        DnsName,
        X400Name,
        DirectoryName,
        EdiPartyName,
        Uri,
        IPAddress,
        RegisteredName
    }

    public interface ICertificateInfo
    {
        X509Certificate2 Certificate { get; }
    }
}
namespace WelsaLor.DataChannels
{
    /// <summary>
    /// Passes the closing channel as sender, so one handler can serve several channels.
    /// </summary>
    public delegate void ConnectionClosedCallback(IDataChannel sender);

    /// <summary>
    /// The received bytes are buffer[offset] up to buffer[offset + count - 1]; the rest of the
    /// buffer is not part of this delivery.
    /// </summary>
    public delegate void DataReceivedCallback(IDataChannel sender, byte[] buffer, int offset, int count);

    /// <summary>
    /// Reads follow the Begin/End pattern: each BeginRead must be finished by EndRead with its
    /// IAsyncResult, which returns the number of bytes read.
    /// </summary>
    public interface IDataChannel : IDisposable
    {
        void Close();
        bool IsClosed { get; }
        event ConnectionClosedCallback Closed;
        IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state);
        int EndRead(IAsyncResult asyncResult);
        void Write(byte[] buffer, int offset, int count);
        /// <summary>
        /// WriteEof is separate from Close, so the sending side can be ended with a call of its
        /// own.
        /// </summary>
        void WriteEof();
    }

    /// <summary>
    /// Adds a Stream view and a name for the remote end to the plain channel.
    /// </summary>
    public interface IStreamDataChannel : IDataChannel
    {
        string RemoteEndpointName { get; }
        Stream GetStream();
    }
}
namespace WelsaLor.GiftCardUtilities
{
    /// <summary>
    /// ShouldMaskCardNumber decides from the decision string and the reply, and MaskCardNumber
    /// turns an unmasked number into its masked text.
    /// </summary>
    public interface IGiftCardMasker
    {
        bool ShouldMaskCardNumber(IMsrLogger logger, string decision, ReplyMessage reply);
        string MaskCardNumber(string unmasked);
    }
}
namespace WelsaLor.Logging
{
    /// <summary>
    /// Auto is the implicit 0 and so the default mode.
    /// </summary>
    public enum CompressMode
    {
        Auto,
        Zip,
        GZip,
        BZip2,
        Compress
    }

    /// <summary>
    /// Values 0 to 13 and 255 match the operating-system byte of the gzip header; AutoDetect is -1,
    /// which does not fit that byte, so it cannot be written to a header as is.
    /// </summary>
    public enum GZipOS
    {
        AutoDetect = -1,
        FAT = 0,
        Amiga = 1,
        VMS = 2,
        Unix = 3,
        VM_CMS = 4,
        AtariTOS = 5,
        HPFS = 6,
        Macintosh = 7,
        ZSystem = 8,
        CPM = 9,
        TOPS20 = 10,
        NTFS = 11,
        QDOS = 12,
        AcornRISCOS = 13,
        Unknown = 255
    }

    /// <summary>
    /// A call with two string arguments binds to the (subname, message) overload, not the format
    /// one, e.g. LogMessage("x {0}", "y") logs "x {0}" under subname "x {0}" with message "y".
    /// </summary>
    public interface IConsoleLogger
    {
        void LogMessage(string subname, string message);
        void LogMessage(string format, params object[] args);
    }
}
