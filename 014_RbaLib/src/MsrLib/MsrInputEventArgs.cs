using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace MsrLib
{
    /// <summary>
    /// Immutable snapshot of one card-read event, built only through Create from a
    /// MsrInputEventFields bag. Interrupt is the one mutable member, so a handler can flag the
    /// event after it is raised.
    /// </summary>
    [Serializable]
    [Obsolete]
    public sealed class MsrInputEventArgs : EventArgs
    {
        private readonly string _magicCookie;
        private readonly OldMsrEventType _eventType;
        private readonly string _msrType;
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
        private readonly string _ksn;
        private readonly string _entryMode;
        private readonly string _avsZip;
        private readonly string _avsStreet;
        private readonly ChipData _chipData;
        private readonly decimal? _cashBackAmount;
        private readonly decimal? _tipAmount;
        private readonly string _msrDeviceId;
        private readonly byte[] _heartbeatData;
        private readonly string _pinBlock;
        private readonly string _pinKsn;
        private readonly bool _chipMode;
        private readonly bool _isInformational;
        private readonly string _errorMessage;
        private readonly PaymentCancelReason _paymentCancelReason;
        private readonly FallbackMode _fallbackReason;
        private readonly PaymentState _state;
        private readonly string _mac;
        private readonly string _posSeqNum;
        private readonly AccountType _accountType;
        private readonly string _issuerScriptResults;
        private readonly bool _followupRequired;
        private readonly string _hostControlData;
        private bool _interrupt;
        private readonly decimal? _transactionAmount;
        private readonly string _cardType;
        private readonly ISigCapData _sigCapData;

        /// <summary>
        /// Holds the same Hashtable instance as the fields bag, not a copy, so later changes to
        /// either are seen by both.
        /// </summary>
        public readonly Hashtable ExtraData;
        public readonly MsrEventInternalCallbacks EventCallbacks;
        public bool Interrupt
        {
            get { return _interrupt; }
            set { _interrupt = value; }
        }

        public static MsrInputEventArgs Create(MsrInputEventFields f)
        {
            return new MsrInputEventArgs(f);
        }

        /// <summary>
        /// Copies each field once, so changing the fields object afterwards does not alter the
        /// scalar values held here. Reference members such as ChipData, State and the heartbeat
        /// array are still shared with the fields object.
        /// </summary>
        private MsrInputEventArgs(MsrInputEventFields f)
        {
            if (f == null)
            {
                throw new ArgumentNullException("f");
            }

#pragma warning disable 612,618
#pragma warning disable 1591
            ExtraData = f.ExtraData;
            _sigCapData = f.SigCapData;
            _magicCookie = f.MagicCookie;
            _eventType = f.EventType;
            _msrType = f.MsrType;
            _ksn = f.Ksn;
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
            _isInformational = f.IsInformational;
            _errorMessage = f.ErrorMessage;
            _tipAmount = f.TipAmount;
            _paymentCancelReason = f.PaymentCancelReason;
            _fallbackReason = f.FallbackReason;
            _state = f.State;
            _chipMode = f.ChipMode;
            _posSeqNum = f.PosSeqNum;
            _mac = f.Mac;
            _accountType = f.AccountType;
            _issuerScriptResults = f.IssuerScriptResults;
            _followupRequired = f.FollowupRequired;
            _hostControlData = f.HostControlData;
            EventCallbacks = f.EventCallbacks;
#pragma warning restore 612,618
#pragma warning restore 1591
        }

        /// <summary>
        /// Maps the enum to the one-letter fallback code, or null when there was no fallback. Any
        /// other enum value throws, so adding a FallbackMode member needs a case here or
        /// GetFallbackReasonString will fail.
        /// </summary>
        private static String MapFallbackMode(FallbackMode mode)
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

        /// <summary>
        /// Is this event informational.
        /// Default is false.
        /// </summary>
        public bool IsInformational
        {
            get { return _isInformational; }
        }

        /// <summary>
        /// Returns the event type
        /// </summary>
        public OldMsrEventType EventType
        {
            get { return _eventType; }
        }

        /// <summary>
        /// Returns the payment cancel reason in case of a cancelled payment
        /// </summary>
        public PaymentCancelReason PaymentCancelReason
        {
            get { return _paymentCancelReason; }
        }

        /// <summary>
        /// Gets the entry mode
        /// </summary>
        public String EntryMode
        {
            get { return _entryMode; }
        }

        /// <summary>
        /// Returns the entry mode as a String.
        /// </summary>
        /// <returns></returns>
        public String GetEntryModeString()
        {
            return _entryMode;
        }

        /// <summary>
        /// AVS ZIP code
        /// </summary>
        public String AvsZip
        {
            get { return _avsZip; }
        }

        /// <summary>
        /// AVS Street address
        /// </summary>
        public String AvsStreet
        {
            get { return _avsStreet; }
        }

        /// <summary>
        /// Magic Cookie is generated by the MSR library
        /// </summary>
        public String MagicCookie
        {
            get { return _magicCookie; }
        }

        /// <summary>
        /// Type of MSR card read
        /// </summary>
        public String MsrType
        {
            get { return _msrType; }
        }

        public SecretString Track1
        {
            get { return _track1; }
        }

        public SecretString Track2
        {
            get { return _track2; }
        }

        /// <summary>
        /// Track 3 String. Returns null if empty.
        /// </summary>
        public String Track3
        {
            get { return _track3; }
        }

        public String GetTrack1String()
        {
            // Null track data stays null instead of becoming an empty string.
            return _track1 != null ? _track1.ToNativeString() : null;
        }

        public String GetTrack2String()
        {
            return _track2 != null ? _track2.ToNativeString() : null;
        }

        public String Track1Masked
        {
            get { return _track1Masked; }
        }

        public String Track2Masked
        {
            get { return _track2Masked; }
        }

        /// <summary>
        /// Returns if the track is encrypted or not (Track/Track1/track2)
        /// </summary>
        public bool Encrypted
        {
            get { return _encrypted; }
        }

        /// <summary>
        /// Returns the encryption mode.
        /// </summary>
        public String EncryptionMode
        {
            get { return _encryptionMode; }
        }

        /// <summary>
        /// Returns the encryption mode as a String.
        /// </summary>
        public String GetEncryptionModeString()
        {
            return _encryptionMode;
        }

        public int? Track1PlaintextLength
        {
            get { return _track1PlaintextLength; }
        }

        /// <summary>
        /// Returns the unencrypted Track1 data length as an invariant culture string.
        /// </summary>
        /// <returns></returns>
        public String GetTrack1PlaintextLengthString()
        {
            // A null length means the length is not known. It gives null here, not "0".
            if (Track1PlaintextLength == null)
            {
                return null;
            }

            // Invariant culture keeps the digits culture-neutral whatever the host locale is.
            return Track1PlaintextLength.Value.ToString(CultureInfo.InvariantCulture);
        }

        public int? Track2PlaintextLength
        {
            get { return _track2PlaintextLength; }
        }

        /// <summary>
        /// Returns the unencrypted Track2 data length as a string.
        /// </summary>
        /// <returns></returns>
        public String GetTrack2PlaintextLengthString()
        {
            if (Track2PlaintextLength == null)
            {
                return null;
            }

            return Track2PlaintextLength.Value.ToString(CultureInfo.InvariantCulture);
        }

        public String Track1Encrypted
        {
            get { return _track1Encrypted; }
        }

        public String Track2Encrypted
        {
            get { return _track2Encrypted; }
        }

        public String TrackBothEncrypted
        {
            get { return _trackBothEncrypted; }
        }

        /// <summary>
        /// The current MSR ksn
        /// </summary>
        public String Ksn
        {
            get { return _ksn; }
        }

        /// <summary>
        /// The pin ksn if a pin entry was performed
        /// </summary>
        public String PinKsn
        {
            get { return _pinKsn; }
        }

        /// <summary>
        /// The pin block
        /// </summary>
        public String PinBlock
        {
            get { return _pinBlock; }
        }

        /// <summary>
        /// Returns the cash back amount entered on the device.
        /// </summary>
        public decimal? CashBackAmount
        {
            get { return _cashBackAmount; }
        }

        /// <summary>
        /// Get the tip amount.
        /// </summary>
        public decimal? TipAmount
        {
            get { return _tipAmount; }
        }

        /// <summary>
        /// Get the transaction amount.
        /// </summary>
        public decimal? TransactionAmount
        {
            get { return _transactionAmount; }
        }

        /// <summary>
        /// Contains the parsed Chip Data. Is null if no ChipData was present
        /// </summary>
        public ChipData ChipData
        {
            get { return _chipData; }
        }

        public String GetChipDataString()
        {
            // Only chip elements that ChipTags allows for sending are serialized. The resulting
            // bytes are then Base64 encoded, and there is no chip data the result is null.
            return _chipData == null ? null : Convert.ToBase64String(_chipData.Serialize(ShouldSendToFreeway));
        }

        private static bool ShouldSendToFreeway(ChipDataElement cde)
        {
            return ChipTags.ShouldSendToFreeway(cde.TagId);
        }

        /// <summary>
        /// Returns Credit/Debit if present
        /// </summary>
        public String CardType
        {
            get { return _cardType; }
        }

        /// <summary>
        /// Contains the SigCap data
        /// </summary>
        public ISigCapData SigCapData
        {
            get { return _sigCapData; }
        }

        /// <summary>
        /// Returns the Id of the device
        /// </summary>
        public String MsrDeviceId
        {
            get { return _msrDeviceId; }
        }

        /// <summary>
        /// Return the MSR Device data
        /// </summary>
        public Byte[] MsrDeviceData
        {
            get { return _heartbeatData; }
        }

        /// <summary>
        /// Returns the MSR device data as a base64 string
        /// </summary>
        /// <returns></returns>
        public String GetMsrDeviceDataString()
        {
            // An empty array is treated like a missing one, so callers never get an empty Base64
            // string.
            if (_heartbeatData == null || _heartbeatData.Length == 0)
            {
                return null;
            }

            return Convert.ToBase64String(_heartbeatData);
        }

        /// <summary>
        /// Chip mode or not
        /// </summary>
        public bool ChipMode
        {
            get { return _chipMode; }
        }

        /// <summary>
        /// Error message if event is an ERROR event. Otherwise null
        /// </summary>
        public String ErrorMessage
        {
            get { return _errorMessage; }
        }

        /// <summary>
        /// Contains the fallback code.
        /// Use GetFallbackReasonString instead.
        /// </summary>
        [Obsolete]
        public String FallbackCode
        {
            // Delegates to GetFallbackReasonString, so it throws for the same unmapped fallback
            // modes.
            get { return GetFallbackReasonString(); }
        }

        /// <summary>
        /// Returns the fallback reason as a String
        /// -Returns either "B", "T" or null
        /// </summary>
        /// <returns></returns>
        public String GetFallbackReasonString()
        {
            return MapFallbackMode(FallbackReason);
        }

        /// <summary>
        /// Returns the fallback code as an object (enum)
        /// </summary>
        public FallbackMode FallbackReason
        {
            get { return _fallbackReason; }
        }

        /// <summary>
        /// Returns the PaymentState object
        /// </summary>
        public PaymentState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Returns the Mac.
        /// </summary>
        public String Mac
        {
            get { return _mac; }
        }

        /// <summary>
        /// Can return a POS send Sequence Number.
        /// </summary>
        public String PosSeqNum
        {
            get { return _posSeqNum; }
        }

        /// <summary>
        /// Returns a card account type
        /// </summary>
        public AccountType AccountType
        {
            get { return _accountType; }
        }

        /// <summary>
        /// Returns the account type as a string
        /// </summary>
        public String GetAccountTypeString()
        {
            // Savings and Checking map to one-letter codes and Unspecified maps to null. Any other
            // member falls back to its enum name, so a new account type comes out as a word rather
            // than a code.
            switch (_accountType)
            {
                case AccountType.Unspecified:
                    return null;
                case AccountType.Savings:
                    return "S";
                case AccountType.Checking:
                    return "C";
                default:
                    return _accountType.ToString();
            }
        }

        public String IssuerScriptResults
        {
            get { return _issuerScriptResults; }
        }

        public bool FollowupRequired
        {
            get { return _followupRequired; }
        }

        public String HostControlData
        {
            get { return _hostControlData; }
        }

        /// <summary>
        /// Keeps the first six and last four characters. A 16-digit PAN becomes 6 shown, 6 'X', 4
        /// shown.
        /// </summary>
        public string GetMaskedPan64()
        {
            return GetMaskedPan('X', 6, 4);
        }

        /// <summary>
        /// Keeps only the last four. A 16-digit PAN becomes 12 'X' followed by the last 4 digits.
        /// </summary>
        public string GetMaskedPanLast4()
        {
            return GetMaskedPan('X', 0, 4);
        }

        /// <summary>
        /// Returns a masked pan string.
        /// </summary>
        /// <param name="maskChar">What character to replace in place of the clear text value</param>
        /// <param name="prelen">Gets the character count to preserve in the output string, starting at index = 0</param>
        /// <param name="postlen">Gets the character count to preserve in the output string, just before the end of the string</param>
        /// <returns></returns>
        public string GetMaskedPan(char maskChar, int prelen, int postlen)
        {
            // The PAN comes from the payment state, so an event without a state can give no PAN at
            // all.
            if (_state == null)
            {
                return null; //no payment is in progress
            }

            SecretString pan = _state.PAN;

            StringBuilder sb;

            if (pan != null)
            {
                // When the PAN is shorter than the kept prefix plus suffix, it is returned
                // unmasked. For example, masking 6+4 of a 9-character value returns all 9
                // characters as they are.
                if (pan.Length < prelen + postlen)
                {
                    return pan.ToNativeString();
                }

                sb = new StringBuilder(pan.Length);

                if (prelen > 0)
                {
                    sb.Append(pan.Substring(0, prelen));
                }

                // Mask count is the length minus the kept characters, e.g. 19 - (6 + 4) = 9 mask
                // characters.
                sb.Append(maskChar, pan.Length - (prelen + postlen));

                if (postlen > 0)
                {
                    sb.Append(pan.Substring(pan.Length - postlen, postlen));
                }

                return sb.ToString();
            }

            // The clear PAN takes priority; the already masked PAN is used only when the clear one
            // is missing. The same masking is then applied on top of it.
            var panMasked = _state.PANMasked;

            if (panMasked != null)
            {
                if (panMasked.Length < prelen + postlen)
                {
                    return panMasked;
                }

                sb = new StringBuilder(panMasked.Length);

                if (prelen > 0)
                {
                    sb.Append(panMasked.Substring(0, prelen));
                }

                sb.Append(maskChar, panMasked.Length - (prelen + postlen));

                if (postlen > 0)
                {
                    sb.Append(panMasked.Substring(panMasked.Length - postlen, postlen));
                }

                return sb.ToString();
            }

            return null;
        }

        public String Language
        {
            get
            {
                return _state == null ? null : _state.Language;
            }
        }
    }
}
