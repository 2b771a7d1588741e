using System;
using System.Collections.Generic;
using MsrLib.Enums;

namespace MsrLib
{
    [Serializable]
    public class MsrEventFields
    {
        public string MagicCookie;

        public string MerchantId;

        public string TerminalId;

        public MsrEventType EventType;

        public SecretString Track1;

        public SecretString Track2;

        public string Track3;

        public string Track1Masked;

        public string Track2Masked;

        /// <summary>
        /// The MsrEventArgs constructor does not copy Track3Masked, so the event never exposes it.
        /// </summary>
        public string Track3Masked;

        public bool Encrypted;

        public string EncryptionMode;
        /// <summary>
        /// Length of unencrypted track-1 data
        /// </summary>
        public int? Track1PlaintextLength;

        /// <summary>
        /// Length of unencrypted track-2 data
        /// </summary>
        public int? Track2PlaintextLength;

        /// <summary>
        /// Encrypted track data
        /// </summary>
        public string Track1Encrypted;

        /// <summary>
        /// Encrypted track data
        /// </summary>
        public string Track2Encrypted;

        /// <summary>
        /// Encrypted track data
        /// </summary>
        public string TrackBothEncrypted;

        public string TrackKsn;

        public string MsrType;

        public string EntryMode;

        public string AvsZip;

        public string AvsStreet;

        public string PinKsn;

        public string PinBlock;

        public decimal? TransactionAmount;

        public ChipData ChipData;

        public string CardType;

        public ISigCapData SigCapData;

        public decimal? CashBackAmount;

        public string MsrDeviceId;

        public byte[] HeartbeatData;

        public bool ChipMode;

        public string ErrorMessage;

        public decimal? TipAmount;

        /// <summary>
        /// Must be a value that MsrEventArgs.MapFallbackMode handles. Otherwise
        /// GetFallbackReasonString throws later.
        /// </summary>
        public FallbackMode FallbackReason;

        public string Mac;

        public string MacKey;

        public string PosSeqNum;

        public AccountType AccountType;

        public string IssuerScriptResults;

        public bool FollowupRequired;

        public string HostControlData;

        /// <summary>
        /// Leaving this as None makes MsrEventArgs.Key return null.
        /// </summary>
        public MsrDeviceKeys Key;

        public SecuredString InputData;

        public KeyValuePair<string, SecuredString>[] MultipleInputData;

        public bool? SignatureRequired;

        /// <summary>
        /// Indicates whether a PIN was verified using offline or online PIN entry.
        /// </summary>
        public bool? PinVerified;

        /// <summary>
        /// Held in clear text; generated independently of track data
        /// </summary>
        public string NameOnCard;

        /// <summary>
        /// Held in clear text; generated independently of track data
        /// </summary>
        public string PanMasked;

        /// <summary>
        /// Indicates whether a consumerDevice (phone) was verified using offline or online CVM.
        /// </summary>
        public bool? ConsumerDeviceVerified;

        public bool? IsMerchantApproval;

        public ReferralType ReferralType;

        public string BarcodeSymbology;

        public FormFactor FormFactor;

        public bool IsScaUpgradeResponse;

        public string TokenType;

        public CvmRequiredSetting CvmOption;

        public bool MerchantChoiceRoutingPerformed;
    }
}
