/*
 * Carries every value for one MsrInputEventArgs as public mutable fields, which the caller fills
 * in and then passes to MsrInputEventArgs.Create. The private constructor there copies the fields
 * it uses into readonly fields. Later changes to this object therefore do not reach the event,
 * except through shared references such as ExtraData, State, ChipData or the HeartbeatData array.
 */
using System;
using System.Collections;

namespace MsrLib
{
    /// <summary>
    /// Holds all the event field values for a MsrInputEventArgs instance.
    /// </summary>
    [Serializable]
    [Obsolete("Use MsrEventFields or MsrOperationEventFields instead")]
    public class MsrInputEventFields
    {
        public String MagicCookie;
        public OldMsrEventType EventType;
        public ArraySegment<byte> RawData;
        public SecretString Track1;
        public SecretString Track2;
        public String Track3;
        public String Track1Masked;
        public String Track2Masked;
        public String Track3Masked;
        public bool Encrypted;
        public String EncryptionMode;
        public Int32? Track1PlaintextLength;
        public Int32? Track2PlaintextLength;
        public Int32? Track3PlaintextLength;
        public String Track1Encrypted;
        public String Track2Encrypted;
        public String Track3Encrypted;
        public String TrackBothEncrypted;
        public String Ksn;
        public String MsrType;
        public String EntryMode;
        public String AvsZip;
        public String AvsStreet;
        public String PinKsn;
        public String PinBlock;
        public Decimal? TransactionAmount;
        public ChipData ChipData;
        public String CardType;
        public bool ChipTried;
        public ISigCapData SigCapData;
        public Decimal? CashBackAmount;
        public String MsrDeviceId;
        public Byte[] HeartbeatData;
        public bool ChipMode;
        public bool IsInformational;
        public String ErrorMessage;
        public Decimal? TipAmount;
        public PaymentCancelReason PaymentCancelReason;
        /// <summary>
        /// GetFallbackReasonString on the event maps only NoFallback, BrandNotPresent and
        /// Technical; any other value makes it throw.
        /// </summary>
        public FallbackMode FallbackReason;
        /// <summary>
        /// GetMaskedPan and Language on the event return null when this is null.
        /// </summary>
        public PaymentState State;
        public String Mac;
        public String PosSeqNum;
        public AccountType AccountType;
        public String IssuerScriptResults;
        public bool FollowupRequired;
        public String HostControlData;
        public MsrEventInternalCallbacks EventCallbacks;
        /// <summary>
        /// Starts as an empty table, so the event's ExtraData is non-null unless a caller sets this
        /// field to null.
        /// </summary>
        public Hashtable ExtraData = new Hashtable();
    }
}
