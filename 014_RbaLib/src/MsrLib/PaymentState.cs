/*
 * Holds per-transaction payment data as a dictionary from integer field IDs to boxed values.
 * Storing null removes the entry, so an absent field and a null field read the same. IDs come
 * either from PaymentStateField members cast to int or from the process-wide atom table through
 * RegisterNamedField. The string indexer resolves a name against that table first and then falls
 * back to parsing it as a PaymentStateField member. The enum indexer, GetValue and every typed
 * property funnel into the int indexer, while the IDictionary members mostly expose the underlying
 * dictionary through explicit interface implementations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace MsrLib
{
    /// <summary>
    /// <see cref="PaymentState"/> is for storing additional <see cref="IMsrDevice"/> states using a string type key.
    /// We use this to store internal states for a state.
    /// i.e. entry mode, track 2, pin key, mac key, field key.
    /// Note some of these states always exist for all <see cref="IMsrDevice"/>, and we use <see cref="IMsrDevice.BasePaymentState"/>
    /// in these cases.<para/>
    /// A <see cref="IMsrDevice"/> can also use this to store more custom <see cref="IMsrDevice"/> state,
    /// and any POS applications can add additional custom informations on it.
    /// </summary>
    public sealed class PaymentState : IDictionary<int, object>
    {
        /// <summary>
        /// Only non-null values are ever stored here: the indexer setter and all the Add paths
        /// remove the key instead of storing null. As a result, Count, ContainsKey and enumeration
        /// see only fields that hold a value.
        /// </summary>
        private Dictionary<int, object> _fields = new Dictionary<int, object>();

        /// <summary>
        /// Static, so every PaymentState in the process resolves a registered name to the same ID.
        /// </summary>
        private static readonly AtomTable _registeredAtomTable = new AtomTable(0x30000, 0x10000);
        /// <summary>
        /// The atom table that contains values for <see cref="RegisterNamedField(string)"/>
        /// </summary>
        public static AtomTable RegisteredAtomTable
        {
            get
            {
                return _registeredAtomTable;
            }
        }

        /// <summary>
        /// Registers the specified field as a named field. The value returned may be safely used as a persistable value.
        /// The returned value is opaque and dependent on the state of the process, and should not be used across application boundaries.
        /// </summary>
        /// <returns>The named field's ID.</returns>
        /// <exception cref="Exception"/>
        public static int RegisterNamedField(string key)
        {
            // A null atom means no ID was produced, and it is turned into an exception rather than
            // returned as a usable ID.
            var atom = RegisteredAtomTable.AddAtom(key);

            if (atom.IsNull)
                throw new Exception("Unable to register named field (perhaps the table is full?)");
            
            return atom.Value;
        }

        /// <summary>
        /// Unregister the value associated with the specified ID as a named field.
        /// </summary>
        public static bool UnregisterNamedField(int fieldId)
        {
            // Only the shared table changes; values already stored under this ID in existing
            // PaymentState objects are not removed.
            return RegisteredAtomTable.DeleteAtom(new Atom(fieldId));
        }

        /// <summary>
        /// Access keys as strings. If the key is not already a named field, parses the value as an enumeration from <see cref="PaymentStateField"/>
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public object this[string key]
        {
            get
            {
                // Registered names take priority, so a name that is both registered and a
                // PaymentStateField member uses the registered ID.
                var atom = RegisteredAtomTable.FindAtom(key);

                if (!atom.IsNull)
                    return this[atom.Value];
                
                try
                {
                    // Parsing ignores case, so "track2" and "TRACK2" both select
                    // PaymentStateField.Track2. Enum.Parse also accepts numeric text, so "5"
                    // selects field ID 5.
                    PaymentStateField field = (PaymentStateField)Enum.Parse(typeof(PaymentStateField), key, true);

                    return this[field];
                }
                catch
                {
                    // An unknown name reads as null, the same as a known field with no value, so
                    // this getter does not throw for a bad key.
                    return null;
                }
            }
            set
            {
                var atom = RegisteredAtomTable.FindAtom(key);

                if (!atom.IsNull)
                {
                    this[atom.Value] = value;
                    return;
                }
                
                try
                {
                    PaymentStateField field = (PaymentStateField)Enum.Parse(typeof(PaymentStateField), key, true);
                    this[field] = value;
                }
                catch
                {
                    // Unlike the getter, the setter rejects unknown names, so a misspelt name
                    // cannot create a stray entry.
                    throw new KeyNotFoundException($"No registered field or {nameof(PaymentStateField)} member with the name '{key}' could be found!");
                }
            }
        }

        /// <summary>
        /// Direct fields access. Untouched value is null.
        /// </summary>
        public object this[int key]
        {
            get
            {
                object value;
                // TryGetValue leaves value null when the key is missing, so a missing field reads
                // as null without throwing.
                _fields.TryGetValue(key, out value);
                return value;
            }
            set
            {
                // Assigning null deletes the entry, so a later read returns null and Count drops
                // by one if the key was present.
                if (value == null)
                    _fields.Remove(key);
                else
                    _fields[key] = value;
            }
        }

        /// <summary>
        /// Direct fields access. Untouched value is null.
        /// </summary>
        public object this[PaymentStateField key]
        {
            get
            {
                // Enum members share the int key space, so this[PaymentStateField.X] and
                // this[(int)PaymentStateField.X] address the same entry.
                return this[(int)key];
            }
            set
            {
                this[(int)key] = value;
            }
        }

        #region IDictionary and conveniences

        public T GetValue<T>(PaymentStateField key)
        {
            // Absent fields yield default(T): false for Boolean, zero for numeric types, and null
            // for reference and nullable types.
            return GetValue<T>(key, default(T));
        }

        public T GetValue<T>(PaymentStateField key, T nullValue)
        {
            object value = this[key];
            if (value == null)
                return nullValue;

            // This cast unboxes, so the stored object must be exactly T or, for a nullable T, its
            // underlying type. A Decimal field set to a boxed int through the int indexer would
            // throw InvalidCastException here.
            return (T)value;
        }

        public CardEntryMode CardEntryMode
        {
            get
            {
                // An absent field reads as CardEntryMode.Unspecified; the setter stores the boxed
                // enum, which this getter unboxes back.
                return GetValue<CardEntryMode>(PaymentStateField.CardEntryMode, CardEntryMode.Unspecified);
            }
            set
            {
                this[PaymentStateField.CardEntryMode] = value;
            }
        }

        public String TerminalId
        {
            get
            {
                // String properties use a plain cast: a missing field returns null, and a
                // non-string object stored under the same ID throws InvalidCastException.
                return (String)this[PaymentStateField.TerminalId];
            }
            set
            {
                this[PaymentStateField.TerminalId] = value;
            }
        }

        public String MerchantId
        {
            get
            {
                return (String)this[PaymentStateField.MerchantId];
            }
            set
            {
                this[PaymentStateField.MerchantId] = value;
            }
        }

        public FallbackMode FallbackReason
        {
            get
            {
                // An absent field reads as NoFallback. Explicitly setting NoFallback still stores
                // an entry, which the IDictionary ContainsKey can tell apart from an absent one.
                return GetValue<FallbackMode>(PaymentStateField.FallbackReason, FallbackMode.NoFallback);
            }
            set
            {
                this[PaymentStateField.FallbackReason] = value;
            }
        }

        public Decimal OriginalPaymentAmount
        {
            get
            {
                // An absent field reads as zero, whereas FinalPaymentAmount below reads as null
                // when absent.
                return GetValue<Decimal>(PaymentStateField.OriginalPaymentAmount, Decimal.Zero);
            }
            set
            {
                this[PaymentStateField.OriginalPaymentAmount] = value;
            }
        }

        public Decimal? FinalPaymentAmount
        {
            get
            {
                // The default is null here, because default(Decimal?) is null. A boxed Decimal
                // written by the setter unboxes to Decimal? without error, and setting null
                // removes the field.
                return GetValue<Decimal?>(PaymentStateField.FinalPaymentAmount);
            }
            set
            {
                this[PaymentStateField.FinalPaymentAmount] = value;
            }
        }

        public String MacValue
        {
            get
            {
                return (String)this[PaymentStateField.MacValue];
            }
            set
            {
                this[PaymentStateField.MacValue] = value;
            }
        }

        public String MacKey
        {
            get
            {
                return (String)this[PaymentStateField.MacKey];
            }
            set
            {
                this[PaymentStateField.MacKey] = value;
            }
        }

        public String PinKey
        {
            get
            {
                return (String)this[PaymentStateField.PinKey];
            }
            set
            {
                this[PaymentStateField.PinKey] = value;
            }
        }

        public String FieldKey
        {
            get
            {
                return (String)this[PaymentStateField.FieldKey];
            }
            set
            {
                this[PaymentStateField.FieldKey] = value;
            }
        }

        public String HostControlData
        {
            get
            {
                return (String)this[PaymentStateField.HostControlData];
            }
            set
            {
                this[PaymentStateField.HostControlData] = value;
            }
        }

        public String ReversalHostControlData
        {
            get
            {
                return (String)this[PaymentStateField.ReversalHostControlData];
            }
            set
            {
                this[PaymentStateField.ReversalHostControlData] = value;
            }
        }

        public String InteracSequenceNumber
        {
            get
            {
                return (String)this[PaymentStateField.InteracSequenceNumber];
            }
            set
            {
                this[PaymentStateField.InteracSequenceNumber] = value;
            }
        }

        public String ApprovalCode
        {
            get
            {
                return (String)this[PaymentStateField.ApprovalCode];
            }
            set
            {
                this[PaymentStateField.ApprovalCode] = value;
            }
        }

        public String IsoResponseCode
        {
            get
            {
                return (String)this[PaymentStateField.IsoResponseCode];
            }
            set
            {
                this[PaymentStateField.IsoResponseCode] = value;
            }
        }

		public PaymentMode PaymentMode
        {
            get
            {
                return GetValue<PaymentMode>(PaymentStateField.PaymentMode, MsrLib.PaymentMode.Unspecified);
			}
            set
            {
                this[PaymentStateField.PaymentMode] = value;
            }
        }

        public SecretString Track2
        {
            get
            {
                // A missing field reads as null, and Clear checks for that null before calling
                // SecretString.Clear.
                return (SecretString)this[PaymentStateField.Track2];
            }
            set
            {
                this[PaymentStateField.Track2] = value;
            }
        }

        public SecretString PAN
        {
            get
            {
                return (SecretString)this[PaymentStateField.PAN];
            }
            set
            {
                this[PaymentStateField.PAN] = value;
            }
        }

        public Decimal ApprovedAmount
        {
            get
            {
                return GetValue<Decimal>(PaymentStateField.ApprovedAmount, Decimal.Zero);
            }
            set
            {
                this[PaymentStateField.ApprovedAmount] = value;
            }
        }

        public Boolean InteracMode
        {
            get
            {
                // GetValue is called with no default, so an absent flag reads as false; the same
                // holds for KeysChanged and NewKeysPending.
                return GetValue<Boolean>(PaymentStateField.InteracMode);
            }
            set
            {
                this[PaymentStateField.InteracMode] = value;
            }
        }

        public Boolean KeysChanged
        {
            get
            {
                return GetValue<Boolean>(PaymentStateField.KeysChanged);
            }
            set
            {
                this[PaymentStateField.KeysChanged] = value;
            }
        }

        public String FreewayCardType
        {
            get
            {
                return (String)this[PaymentStateField.FreewayCardType];
            }
            set
            {
                this[PaymentStateField.FreewayCardType] = value;
            }
        }

        public AccountType AccountType
        {
            get
            {
                // T is inferred from the default argument, here AccountType.
                return GetValue(PaymentStateField.AccountType, AccountType.Unspecified);
            }
            set
            {
                this[PaymentStateField.AccountType] = value;
            }
        }

        public CardTypeFlags CardTypeFlags
        {
            get
            {
                // An absent field reads as CardTypeFlags.None.
                return GetValue(PaymentStateField.CardTypeFlags, CardTypeFlags.None);
            }
            set
            {
                this[PaymentStateField.CardTypeFlags] = value;
            }
        }

        public String TACDefault
        {
            get
            {
                return (String)this[PaymentStateField.TACDefault];
            }
            set
            {
                this[PaymentStateField.TACDefault] = value;
            }
        }

        public String TACDenial
        {
            get
            {
                return (String)this[PaymentStateField.TACDenial];
            }
            set
            {
                this[PaymentStateField.TACDenial] = value;
            }
        }

        public String TACOnline
        {
            get
            {
                return (String)this[PaymentStateField.TACOnline];
            }
            set
            {
                this[PaymentStateField.TACOnline] = value;
            }
        }

        public String UnpredictableNumber
        {
            get
            {
                return (String)this[PaymentStateField.UnpredictableNumber];
            }
            set
            {
                this[PaymentStateField.UnpredictableNumber] = value;
            }
        }

        public String PANMasked
        {
            get
            {
                return (String)this[PaymentStateField.PANMasked];
            }
            set
            {
                this[PaymentStateField.PANMasked] = value;
            }
        }

        public String Language
        {
            get
            {
                return (string)this[PaymentStateField.Language];
            }
            set
            {
                this[PaymentStateField.Language] = value;
            }
        }

        public byte[] Track2SredMac
        {
            get
            {
                // The cast returns the stored array reference itself, so changing its bytes
                // changes the stored value.
                return (byte[])this[PaymentStateField.Track2SredMac];
            }
            set
            {
                this[PaymentStateField.Track2SredMac] = value;
            }
        }

        public Byte[] PanSredMac
        {
            get
            {
                return (Byte[])this[PaymentStateField.PanSredMac];
            }
            set
            {
                this[PaymentStateField.PanSredMac] = value;
            }
        }

        public AuthorizationStatus AuthorizationStatus
        {
            get
            {
                // An absent field reads as AuthorizationStatus.Local;
                // AuthorizationStatusExtensions supplies the flag tests for the result.
                return GetValue(PaymentStateField.AuthorizationStatus, AuthorizationStatus.Local);
            }
            set
            {
                this[PaymentStateField.AuthorizationStatus] = value;
            }
        }

        public HostAuthorizationStatus HostAuthorizationStatus
        {
            get
            {
                // An absent field reads as HostAuthorizationStatus.NotAttempted.
                return GetValue(PaymentStateField.HostAuthorizationStatus, HostAuthorizationStatus.NotAttempted);
            }
            set
            {
                this[PaymentStateField.HostAuthorizationStatus] = value;
            }
        }

        /// <summary>
        /// If this value is true, it means the terminal may ask EMV host for keys again; if false the terminal may not ask EMV host for keys.
        /// </summary>
        public Boolean NewKeysPending
        {
            get
            {
                return GetValue<Boolean>(PaymentStateField.NewKeysPending);
            }
            set
            {
                this[PaymentStateField.NewKeysPending] = value;
            }
        }

        public Boolean? OnlinePin
        {
            get
            {
                // T is inferred as Boolean from the false default, so this getter returns false,
                // never null, when the field is absent. Assigning null removes the field.
                return GetValue(PaymentStateField.OnlinePin, false);
            }
            set
            {
                this[PaymentStateField.OnlinePin] = value;
            }
        }

        public Boolean QuickChipProcessing
        {
            get
            {
                // An absent field reads as false, as it does for CashBackTransaction below.
                return GetValue(PaymentStateField.QuickChipProcessing, false);
            }
            set
            {
                this[PaymentStateField.QuickChipProcessing] = value;
            }
        }
        public Boolean CashBackTransaction
        {
            get
            {
                return GetValue(PaymentStateField.CashBackTransaction, false);
            }
            set
            {
                this[PaymentStateField.CashBackTransaction] = value;
            }
        }

        void IDictionary<int, object>.Add(int key, object value)
        {
            // Calls go through the private Add so that null removes the entry. Unlike the indexer,
            // a non-null value for an existing key makes Dictionary.Add throw ArgumentException.
            Add(key, value);
        }

        private void Add(int key, object value)
        {
            if (value == null)
                _fields.Remove(key);
            else
                _fields.Add(key, value);
        }



        bool IDictionary<int, object>.ContainsKey(int key)
        {
            // Returns true only for fields holding a value, because null is never stored.
            return _fields.ContainsKey(key);
        }

        ICollection<int> IDictionary<int, object>.Keys
        {
            // Returns the dictionary's own key collection rather than a snapshot.
            get { return _fields.Keys; }
        }

        bool IDictionary<int, object>.Remove(int key)
        {
            return Remove(key);
        }

        private bool Remove(int key)
        {
            // Returns false when the key was absent.
            return _fields.Remove(key);
        }

        bool IDictionary<int, object>.TryGetValue(int key, out object value)
        {
            return TryGetValue(key, out value);
        }

        private bool TryGetValue(int key, out object value)
        {
            return _fields.TryGetValue(key, out value);
        }

        ICollection<object> IDictionary<int, object>.Values
        {
            get { return _fields.Values; }
        }

        void ICollection<KeyValuePair<int, object>>.Add(KeyValuePair<int, object> item)
        {
            // Applies the same rule as the int indexer: a null value removes the key, and a
            // duplicate non-null key throws.
            if (item.Value == null)
            {
                Remove(item.Key);
                return;
            }
            _fields.Add(item.Key, item.Value);
        }

        /// <summary>
        /// Clears and resets the state back.
        /// </summary>
        public void Clear()
        {
            // Clean memory
            if (Track2 != null)
            {
                // Track2 and PAN are SecretString objects; each gets its own Clear call before
                // _fields.Clear drops the reference to it.
                Track2.Clear();
            }
            if (PAN != null)
            {
                PAN.Clear();
            }

            // Afterwards every typed property falls back to its default. Names registered in the
            // shared atom table are not affected.
            _fields.Clear();
        }

        bool ICollection<KeyValuePair<int, object>>.Contains(KeyValuePair<int, object> item)
        {
            // Matches only when both the key and the value are equal, using the value's default
            // equality.
            return _fields.Contains(item);
        }

        void ICollection<KeyValuePair<int, object>>.CopyTo(KeyValuePair<int, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<int, object>>)_fields).CopyTo(array, arrayIndex);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public int Count
        {
            // Counts only fields with non-null values.
            get { return _fields.Count; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsReadOnly
        {
            // Always writable.
            get { return false; }
        }

        bool ICollection<KeyValuePair<int, object>>.Remove(KeyValuePair<int, object> item)
        {
            return ((ICollection<KeyValuePair<int, object>>)_fields).Remove(item);
        }

        public IEnumerator<KeyValuePair<int, object>> GetEnumerator()
        {
            // Enumerates the underlying dictionary directly, yielding only non-null fields keyed
            // by their int ID.
            return _fields.GetEnumerator();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Returns the same enumerator as the generic GetEnumerator.
            return _fields.GetEnumerator();
        }
        #endregion
    }
}
