/*
 * Holds one card-reader event as a serializable object whose values cannot change after it is
 * built. The constructor copies the values it exposes from an MsrEventFields bag into readonly
 * fields, so later edits to the bag's fields do not reach the event. Reference values such as
 * arrays and chip data are shared with the bag, not cloned. When the bag leaves the cardholder
 * name or masked PAN null, the constructor derives them from track or chip data in a fixed
 * priority order. The other members are read-only accessors, plus string helpers that format
 * numbers, enums, chip data and device bytes as text and return null when the value is absent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using MsrLib.Enums;

namespace MsrLib
{
    /// <summary>
    /// A .NET-style event consisting of event-specific information.
    /// All fields will be filled in, although some may be empty and not all fields are valid for every 
    /// event type.
    /// </summary>
    [Serializable]
    public class MsrEventArgs : EventArgs
    {
        /// <summary>
        /// All of these fields are set only in the constructor. _nameOnCard and _panMasked may be
        /// replaced there by derived values before construction ends.
        /// </summary>
        private readonly string _magicCookie;
        private readonly string _merchantId;
        private readonly string _terminalId;
        private readonly MsrEventType _eventType;
        private readonly string _msrType;
        /// <summary>
        /// Raw tracks 1 and 2 are held as SecretString. This type hands out plain-string copies of
        /// them only through GetTrack1String and GetTrack2String.
        /// </summary>
        private readonly SecretString _track1;
        private readonly SecretString _track2;
        private readonly string _track3;
        private readonly string _track1Masked;
        private readonly string _track2Masked;
        private readonly bool _encrypted;
        private readonly string _encryptionMode;
        private readonly int? _track1PlaintextLength;
        private readonly int? _track2PlaintextLength;
        private readonly string _track1Encrypted;
        private readonly string _track2Encrypted;
        private readonly string _trackBothEncrypted;
        private readonly string _trackKsn;
        private readonly string _entryMode;
        private readonly string _avsZip;
        private readonly string _avsStreet;
        private readonly ChipData _chipData;
        private readonly decimal? _cashBackAmount;
        private readonly decimal? _tipAmount;
        private readonly string _msrDeviceId;
        /// <summary>
        /// The array is stored and later returned through MsrDeviceData by reference, so a holder
        /// that edits the array changes what this event reports.
        /// </summary>
        private readonly byte[] _heartbeatData;
        private readonly string _pinBlock;
        private readonly string _pinKsn;
        private readonly bool _chipMode;
        private readonly string _errorMessage;
        private readonly FallbackMode _fallbackReason;
        private readonly string _mac;
        private readonly string _macKey;
        private readonly string _posSeqNum;
        private readonly AccountType _accountType;
        private readonly string _issuerScriptResults;
        private readonly bool _followupRequired;
        private readonly string _hostControlData;
        /// <summary>
        /// Kept as the non-nullable enum. The Key property turns None into null.
        /// </summary>
        private readonly MsrDeviceKeys _key;
        private readonly SecuredString _inputData;
        private readonly KeyValuePair<string, SecuredString>[] _multipleInputData;
        private readonly bool? _signatureRequired;
        private readonly string _nameOnCard;
        private readonly string _panMasked;
        private readonly bool? _pinVerified;
        private readonly bool? _consumerDeviceVerified;
        private readonly ReferralType _referralType;
        private readonly bool? _isMerchantApproval;
        private readonly bool _isScaUpgradeResponse;
        private readonly string _tokenType;
        private readonly CvmRequiredSetting _cvmOption;
        private readonly bool _merchantChoiceRoutingPerformed;
        private readonly decimal? _transactionAmount;
        private readonly string _cardType;
        private readonly ISigCapData _sigCapData;

        /// <summary>
        /// Public way to reach the internal constructor. Passing null throws ArgumentNullException.
        /// </summary>
        public static MsrEventArgs Create(MsrEventFields f)
        {
            return new MsrEventArgs(f);
        }

        internal MsrEventArgs(MsrEventFields f)
        {
            if (f == null)
            {
                throw new ArgumentNullException("f");
            }
            _merchantId = f.MerchantId;
            _terminalId = f.TerminalId;
            _sigCapData = f.SigCapData;
            _magicCookie = f.MagicCookie;

            _eventType = f.EventType;
            _msrType = f.MsrType;
            _trackKsn = f.TrackKsn;

            _track1 = f.Track1;
            _track2 = f.Track2;
            _track3 = f.Track3;
            _track1Masked = f.Track1Masked;
            _track2Masked = f.Track2Masked;
            _encrypted = f.Encrypted;
            _encryptionMode = f.EncryptionMode;
            _track1PlaintextLength = f.Track1PlaintextLength;
            _track2PlaintextLength = f.Track2PlaintextLength;
            _track1Encrypted = f.Track1Encrypted;
            _track2Encrypted = f.Track2Encrypted;
            _trackBothEncrypted = f.TrackBothEncrypted;

            _avsStreet = f.AvsStreet;
            _avsZip = f.AvsZip;

            _entryMode = f.EntryMode;


            _pinKsn = f.PinKsn;
            _pinBlock = f.PinBlock;

            _transactionAmount = f.TransactionAmount;
            _chipData = f.ChipData;
            _cardType = f.CardType;
            _cashBackAmount = f.CashBackAmount;
            _heartbeatData = f.HeartbeatData;
            _msrDeviceId = f.MsrDeviceId;
            _errorMessage = f.ErrorMessage;
            _tipAmount = f.TipAmount;
            _fallbackReason = f.FallbackReason;
            _chipMode = f.ChipMode;
            _posSeqNum = f.PosSeqNum;
            _mac = f.Mac;
            _macKey = f.MacKey;
            _accountType = f.AccountType;
            _issuerScriptResults = f.IssuerScriptResults;
            _followupRequired = f.FollowupRequired;
            _hostControlData = f.HostControlData;
            _key = f.Key;
            _inputData = f.InputData;
            _multipleInputData = f.MultipleInputData;
            _signatureRequired = f.SignatureRequired;
            _nameOnCard = f.NameOnCard;
            _panMasked = f.PanMasked;
            _pinVerified = f.PinVerified;
            _consumerDeviceVerified = f.ConsumerDeviceVerified;
            _referralType = f.ReferralType;
            _isMerchantApproval = f.IsMerchantApproval;
            // These two are auto-properties with private setters, so, like the readonly fields,
            // only this constructor assigns them.
            BarcodeSymbology = f.BarcodeSymbology;
            FormFactor = f.FormFactor;
            _isScaUpgradeResponse = f.IsScaUpgradeResponse;
            _tokenType = f.TokenType;
            _cvmOption = f.CvmOption;
            _merchantChoiceRoutingPerformed = f.MerchantChoiceRoutingPerformed;

            // Name fallback order is raw Track1, then Track1Masked, then chip data. The first
            // non-null source is used even if extraction from it yields null, and later sources
            // are then not tried.
            if (_nameOnCard == null)
            {
                if (Track1 != null)
                {
                    _nameOnCard = MsrPaymentUtil.ExtractNameFromTrack1(Track1);
                } else if (Track1Masked != null) {
                    _nameOnCard = MsrPaymentUtil.ExtractNameFromTrack1(Track1Masked);
                } else if (ChipData != null)
                {
                    // Reads the chip element with tag 0x5F20 as a printable value. This runs only
                    // when neither track 1 form is present.
                    _nameOnCard = ChipData.GetPrintableValue(0x5F20);
                }
            }
            // PAN fallback order is Track2, Track2Masked, Track1, Track1Masked. A source qualifies
            // only if its separator ('=' for track 2, '^' for track 1) appears after position 0,
            // so a track that starts with the separator or lacks it is skipped. If no source
            // qualifies, _panMasked stays null and GetMaskedPan returns null.
            if (_panMasked == null)
            {
                if ((Track2 != null) && (Track2.IndexOf('=') > 0))
                {
                    // Every branch passes the same '0', 6, 4 arguments, so the stored value has
                    // one shape whichever source supplied it.
                    _panMasked = MsrPaymentUtil.GetMaskedPanFromTrack2(Track2, '0', 6, 4);
                }
                else if ((Track2Masked != null) && (Track2Masked.IndexOf('=') > 0))
                {
                    _panMasked = MsrPaymentUtil.GetMaskedPanFromTrack2(Track2Masked, '0', 6, 4);
                }
                else if ((Track1 != null) && (Track1.IndexOf('^') > 0))
                {
                    _panMasked = MsrPaymentUtil.GetMaskedPanFromTrack1(Track1, '0', 6, 4);
                }
                else if ((Track1Masked != null) && (Track1Masked.IndexOf('^') > 0))
                {
                    _panMasked = MsrPaymentUtil.GetMaskedPanFromTrack1(Track1Masked, '0', 6, 4);
                }
            }
        }

        /// <summary>
        /// Turns the fallback enum into the one-letter code returned by GetFallbackReasonString and
        /// FallbackCode: BrandNotPresent gives "B", Technical gives "T" and NoFallback gives null.
        /// Any other value throws, so a new enum member needs a case here.
        /// </summary>
        private static string MapFallbackMode(FallbackMode mode)
        {
            switch (mode)
            {
                case FallbackMode.BrandNotPresent:
                    return "B";
                case FallbackMode.Technical:
                    return "T";
                case FallbackMode.NoFallback:
                    return null;
                default:
                    throw new Exception("No mapping for fallback mode " + mode);
            }
        }

        public MsrEventType EventType => _eventType;

        public string MerchantId => _merchantId;

        public string TerminalId => _terminalId;

        public string EntryMode => _entryMode;

        /// <summary>
        /// Returns the same value as EntryMode.
        /// </summary>
        public string GetEntryModeString()
        {
            return _entryMode;
        }

        public string AvsZip => _avsZip;

        public string AvsStreet => _avsStreet;

        public string MagicCookie => _magicCookie;

        public string MsrType => _msrType;

        public string NameOnCard => _nameOnCard;

        /// <summary>
        /// Re-masks the stored PAN by keeping the first leading and last trailing characters and
        /// filling the middle with maskChar. For example, a 16-character PAN with first 6 and last
        /// 4 keeps 10 characters and puts 16 - 10 = 6 mask characters between them.
        /// </summary>
        public string GetMaskedPan(int first, int last, char maskChar)
        {
            string pan = _panMasked;
            if (string.IsNullOrEmpty(pan))
            {
                return pan;
            }
            // A PAN no longer than first + last is returned unchanged. For non-negative counts,
            // this guard also keeps Substring in range and makes the middle repeat count at least
            // 1.
            if (pan.Length <= (first + last))
            {
                return pan;
            }
            int firstCount = first;
            int lastCount = last;
            StringBuilder builder = new StringBuilder(pan.Length);
            if (firstCount > 0)
            {
                builder.Append(pan.Substring(0, firstCount));
            }
            builder.Append(maskChar, pan.Length - (firstCount + lastCount));
            if (lastCount > 0)
            {
                builder.Append(pan.Substring(pan.Length - lastCount, lastCount));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Prefers raw track 2 over the masked copy and returns null when neither is present. There
        /// is no fallback to track 1 or chip data.
        /// </summary>
        public string GetCardExpiration()
        {
            if (_track2 != null)
            {
                return MsrPaymentUtil.ExtractExpirationFromTrack2(_track2, false);
            }
            if (_track2Masked != null)
            {
                return MsrPaymentUtil.ExtractExpirationFromTrack2(_track2Masked);
            }
            return null;
        }

        public SecretString Track1 => _track1;

        public SecretString Track2 => _track2;

        public string Track3 => _track3;

        /// <summary>
        /// Returns a plain-string copy of the SecretString, or null when no raw track 1 was
        /// supplied.
        /// </summary>
        public string GetTrack1String()
        {
            if (_track1 != null)
            {
                return _track1.ToNativeString();
            }
            return null;
        }

        /// <summary>
        /// Same as GetTrack1String, for track 2.
        /// </summary>
        public string GetTrack2String()
        {
            if (_track2 != null)
            {
                return _track2.ToNativeString();
            }
            return null;
        }

        public string Track1Masked => _track1Masked;

        public string Track2Masked => _track2Masked;

        public bool Encrypted => _encrypted;

        public string EncryptionMode => _encryptionMode;

        public string GetEncryptionModeString()
        {
            return _encryptionMode;
        }

        public int? Track1PlaintextLength => _track1PlaintextLength;

        /// <summary>
        /// Formats with the invariant culture, so the text never picks up culture-specific
        /// formatting. For example, 37 becomes "37", and a missing length gives null rather than an
        /// empty string.
        /// </summary>
        public string GetTrack1PlaintextLengthString()
        {
            if (!Track1PlaintextLength.HasValue)
            {
                return null;
            }
            return Track1PlaintextLength.Value.ToString(CultureInfo.InvariantCulture);
        }

        public int? Track2PlaintextLength => _track2PlaintextLength;

        /// <summary>
        /// Uses the same null and invariant-culture rules as the track 1 version.
        /// </summary>
        public string GetTrack2PlaintextLengthString()
        {
            if (!Track2PlaintextLength.HasValue)
            {
                return null;
            }
            return Track2PlaintextLength.Value.ToString(CultureInfo.InvariantCulture);
        }

        public string Track1Encrypted => _track1Encrypted;

        public string Track2Encrypted => _track2Encrypted;

        public string TrackBothEncrypted => _trackBothEncrypted;

        public string TrackKsn => _trackKsn;

        public string PinKsn => _pinKsn;

        public string PinBlock => _pinBlock;

        public decimal? CashBackAmount => _cashBackAmount;

        public decimal? TipAmount => _tipAmount;

        public decimal? TransactionAmount => _transactionAmount;

        public ChipData ChipData => _chipData;


        /// <summary>
        /// Serializes only the elements that ShouldSendToFreeway accepts, then Base64-encodes the
        /// bytes. Returns null when there is no chip data, and the literal text "(null)" when
        /// serialization yields null.
        /// </summary>
        public string GetChipDataString()
        {
            if (_chipData == null)
            {
                return null;
            }
            var chipdata = _chipData.Serialize(ShouldSendToFreeway);
            return (chipdata == null ? "(null)" : Convert.ToBase64String(chipdata));
        }


        /// <summary>
        /// Static form for callers that hold a ChipData but no event. It applies the same element
        /// filter and returns null for null input.
        /// </summary>
        internal static string GetChipDataString(ChipData chipData)
        {
            if (chipData == null)
            {
                return null;
            }
            return Convert.ToBase64String(chipData.Serialize(MsrEventArgs.ShouldSendToFreeway));
        }

        /// <summary>
        /// Wraps the ChipTags tag test so it can be passed to Serialize as a per-element predicate.
        /// </summary>
        static private bool ShouldSendToFreeway(ChipDataElement cde)
        {
            return ChipTags.ShouldSendToFreeway(cde.TagId);
        }

        public string CardType => _cardType;

        public ISigCapData SigCapData => _sigCapData;

        public string MsrDeviceId => _msrDeviceId;

        public byte[] MsrDeviceData => _heartbeatData;

        /// <summary>
        /// Null and zero-length device data both give null. Otherwise the bytes are Base64-encoded,
        /// so 3 bytes become 4 characters.
        /// </summary>
        public string GetMsrDeviceDataString()
        {
            if ((_heartbeatData == null) || (_heartbeatData.Length == 0))
            {
                return null;
            }
            return Convert.ToBase64String(_heartbeatData);
        }

        public bool ChipMode => _chipMode;

        public string ErrorMessage => _errorMessage;

        /// <summary>
        /// Obsolete alias that returns the same code as GetFallbackReasonString and throws in the
        /// same cases.
        /// </summary>
        [Obsolete]
        public string FallbackCode
        {
            get { return GetFallbackReasonString(); }
        }

        public string GetFallbackReasonString()
        {
            return MapFallbackMode(FallbackReason);
        }

        public FallbackMode FallbackReason => _fallbackReason;

        public string Mac => _mac;

        public string MacKey => _macKey;

        public string PosSeqNum => _posSeqNum;

        public AccountType AccountType => _accountType;

        /// <summary>
        /// Returns a "traditional" string name for the account type.
        /// </summary>
        /// <returns>One of: "S"=Savings, "C"=Checking, or null.</returns>
        public string GetAccountTypeString()
        {
            // Account types with no case here fall through to their enum name, so the result is
            // not limited to "S", "C" or null.
            switch (AccountType)
            {
                case AccountType.Unspecified:
                    return null;
                case AccountType.Savings:
                    return "S";
                case AccountType.Checking:
                    return "C";
                default:
                    return AccountType.ToString();
            }
        }

        public string IssuerScriptResults => _issuerScriptResults;

        public bool FollowupRequired => _followupRequired;

        public string HostControlData => _hostControlData;

        /// <summary>
        /// Maps MsrDeviceKeys.None to null, so callers can test for an absent key with HasValue.
        /// </summary>
        public MsrDeviceKeys? Key
        {
            get { return (_key == MsrDeviceKeys.None) ? null : (MsrDeviceKeys?)_key; }
        }

        public SecuredString InputData => _inputData;

        public KeyValuePair<string, SecuredString>[] MultipleInputData => _multipleInputData;

        public bool? SignatureRequired => _signatureRequired;

        public bool? PinVerified => _pinVerified;

        public bool? ConsumerDeviceVerified => _consumerDeviceVerified;

        /// <summary>
        /// The obsolete attribute has its error flag set to true, so any code that references this
        /// property fails to compile. It returns the same value as ConsumerDeviceVerified.
        /// </summary>
        [Obsolete("Use ConsumerDeviceVerified instead", true)]
        public bool? ConsumerConsumerDeviceVerified => _consumerDeviceVerified;

        /// <summary>
        /// DefaultValue is only metadata for tools that read it. The property still returns
        /// whatever the constructor copied.
        /// </summary>
        [DefaultValue(ReferralType.None)]
        public ReferralType ReferralType => this._referralType;

        public bool? IsMerchantApproval => this._isMerchantApproval;

        public string BarcodeSymbology { get; private set; }

        public FormFactor FormFactor { get; private set; }

        public bool IsScaUpgradeResponse => this._isScaUpgradeResponse;

        public string TokenType => this._tokenType;

        public CvmRequiredSetting CvmOption => _cvmOption;
        public bool MerchantChoiceRoutingPerformed => _merchantChoiceRoutingPerformed;
    }
}
