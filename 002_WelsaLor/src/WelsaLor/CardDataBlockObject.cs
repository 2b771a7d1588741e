/*
 * Gives named string properties over one CardDataBlock, each getter and setter passing straight to
 * the block's indexer with a fixed CardDataField. Reads of an absent field return null, and writes
 * set the block's IsModified flag and, for null, remove the field. The block is shared by
 * reference, so other holders of it see every change, and serializing it through the CardDataBlock
 * property emits fields under their two-character keys.
 */
namespace WelsaLor
{
	public class CardDataBlockObject
	{
		/// <summary>
		/// Never replaced after construction; a null block makes every property access throw
		/// NullReferenceException.
		/// </summary>
		protected readonly CardDataBlock _cdb;

		/// <summary>
		/// Starts from an empty block, so every property reads null until set.
		/// </summary>
		public CardDataBlockObject() : this(new CardDataBlock()) { }

		/// <summary>
		/// The given block is wrapped, not copied; use the CardDataBlock copy constructor first
		/// when the caller's instance must stay untouched.
		/// </summary>
		public CardDataBlockObject(CardDataBlock cdb)
		{
			_cdb = cdb;
		}

		/// <summary>
		/// Returns the live block, the route to Serialize or SerializeMicros for the values set
		/// here.
		/// </summary>
		public CardDataBlock CardDataBlock
		{
			get { return _cdb; }
		}

		/// <summary>
		/// Stored under key CT; the block serializes it only when non-empty.
		/// </summary>
		public string CardType
		{
			get { return _cdb[CardDataField.cardType]; }
			set { _cdb[CardDataField.cardType] = value; }
		}

		/// <summary>
		/// Key TT; setting an empty string keeps the field in memory but leaves it out of
		/// serialized text.
		/// </summary>
		public string TokenType
		{
			get { return _cdb[CardDataField.tokenType]; }
			set { _cdb[CardDataField.tokenType] = value; }
		}

		/// <summary>
		/// Key PB; kept and returned as the exact string given, with no format check.
		/// </summary>
		public string PinBlock
		{
			get { return _cdb[CardDataField.pinBlock]; }
			set { _cdb[CardDataField.pinBlock] = value; }
		}

		public string PinKsn
		{
			get { return _cdb[CardDataField.pinKsn]; }
			set { _cdb[CardDataField.pinKsn] = value; }
		}

		public string AvsStreet
		{
			get { return _cdb[CardDataField.avsStreet]; }
			set { _cdb[CardDataField.avsStreet] = value; }
		}

		public string AvsZip
		{
			get { return _cdb[CardDataField.avsZip]; }
			set { _cdb[CardDataField.avsZip] = value; }
		}

		public string DeviceCaps
		{
			get { return _cdb[CardDataField.deviceCaps]; }
			set { _cdb[CardDataField.deviceCaps] = value; }
		}

		/// <summary>
		/// Key CP; a string like the other fields, so any flag value is passed through as text.
		/// </summary>
		public string CardPresent
		{
			get { return _cdb[CardDataField.cardPresent]; }
			set { _cdb[CardDataField.cardPresent] = value; }
		}

		/// <summary>
		/// Key ED; an '=' inside the value survives Parse, but a '|' would split it into a separate
		/// group.
		/// </summary>
		public string EmvData
		{
			get { return _cdb[CardDataField.emvData]; }
			set { _cdb[CardDataField.emvData] = value; }
		}

		public string EncMode
		{
			get { return _cdb[CardDataField.encMode]; }
			set { _cdb[CardDataField.encMode] = value; }
		}

		public string EntryMode
		{
			get { return _cdb[CardDataField.entryMode]; }
			set { _cdb[CardDataField.entryMode] = value; }
		}

		public string MsrType
		{
			get { return _cdb[CardDataField.msrType]; }
			set { _cdb[CardDataField.msrType] = value; }
		}
		
		/// <summary>
		/// No key in CardDataBlock's static map is registered for paymentDate, so Parse never fills
		/// it from text.
		/// </summary>
		public string PaymentDate
		{
			get { return _cdb[CardDataField.paymentDate]; }
			set { _cdb[CardDataField.paymentDate] = value; }
		}
		
		/// <summary>
		/// registerNumber likewise has no key in the static map, so Parse never fills it from text.
		/// </summary>
		public string RegisterNumber
		{
			get { return _cdb[CardDataField.registerNumber]; }
			set { _cdb[CardDataField.registerNumber] = value; }
		}
		
		public string DebitSequenceNumber
		{
			get { return _cdb[CardDataField.debitSequenceNumber]; }
			set { _cdb[CardDataField.debitSequenceNumber] = value; }
		}

		public string Track1
		{
			get { return _cdb[CardDataField.track1]; }
			set { _cdb[CardDataField.track1] = value; }
		}
		
		public string Track1e
		{
			get { return _cdb[CardDataField.track1e]; }
			set { _cdb[CardDataField.track1e] = value; }
		}
		
		/// <summary>
		/// Key L1; a length kept as text, so callers convert and check the number themselves.
		/// </summary>
		public string Track1len
		{
			get { return _cdb[CardDataField.track1len]; }
			set { _cdb[CardDataField.track1len] = value; }
		}

		public string Track2
		{
			get { return _cdb[CardDataField.track2]; }
			set { _cdb[CardDataField.track2] = value; }
		}

		public string Track2e
		{
			get { return _cdb[CardDataField.track2e]; }
			set { _cdb[CardDataField.track2e] = value; }
		}

		public string Track2len
		{
			get { return _cdb[CardDataField.track2len]; }
			set { _cdb[CardDataField.track2len] = value; }
		}

		public string Track3
		{
			get { return _cdb[CardDataField.track3]; }
			set { _cdb[CardDataField.track3] = value; }
		}

		public string Tracke
		{
			get { return _cdb[CardDataField.tracke]; }
			set { _cdb[CardDataField.tracke] = value; }
		}

		public string TrackKsn
		{
			get { return _cdb[CardDataField.trackKsn]; }
			set { _cdb[CardDataField.trackKsn] = value; }
		}

		public string FreewayDecision
		{
			get { return _cdb[CardDataField.freewayDecision]; }
			set { _cdb[CardDataField.freewayDecision] = value; }
		}

		public string FreewayResult
		{
			get { return _cdb[CardDataField.freewayResult]; }
			set { _cdb[CardDataField.freewayResult] = value; }
		}

		public string ProcessorResult
		{
			get { return _cdb[CardDataField.processorResult]; }
			set { _cdb[CardDataField.processorResult] = value; }
		}

		public string ProcessorMessage
		{
			get { return _cdb[CardDataField.processorMessage]; }
			set { _cdb[CardDataField.processorMessage] = value; }
		}

		public string MagicCookie
		{
			get { return _cdb[CardDataField.magicCookie]; }
			set { _cdb[CardDataField.magicCookie] = value; }
		}

		public string MsrControlData
		{
			get { return _cdb[CardDataField.msrControlData]; }
			set { _cdb[CardDataField.msrControlData] = value; }
		}

		public string ApprovalCode
		{
			get { return _cdb[CardDataField.approvalCode]; }
			set { _cdb[CardDataField.approvalCode] = value; }
		}
		
		/// <summary>
		/// Key AA; the amount is a string, so its formatting is whatever the setter received.
		/// </summary>
		public string ApprovedAmount
		{
			get { return _cdb[CardDataField.approvedAmount]; }
			set { _cdb[CardDataField.approvedAmount] = value; }
		}

		public string MacValue
		{
			get { return _cdb[CardDataField.macValue]; }
			set { _cdb[CardDataField.macValue] = value; }
		}
		
		public string MacKey
		{
			get { return _cdb[CardDataField.macKey]; }
			set { _cdb[CardDataField.macKey] = value; }
		}

		public string PinKey
		{
			get { return _cdb[CardDataField.pinKey]; }
			set { _cdb[CardDataField.pinKey] = value; }
		}

		public string FieldKey
		{
			get { return _cdb[CardDataField.fieldKey]; }
			set { _cdb[CardDataField.fieldKey] = value; }
		}

		public string HostControlData
		{
			get { return _cdb[CardDataField.hostControlData]; }
			set { _cdb[CardDataField.hostControlData] = value; }
		}

		public string AccountType
		{
			get { return _cdb[CardDataField.accountType]; }
			set { _cdb[CardDataField.accountType] = value; }
		}

		public string FallbackReason
		{
			get { return _cdb[CardDataField.fallbackReason]; }
			set { _cdb[CardDataField.fallbackReason] = value; }
		}

		public string IssuerScriptResults
		{
			get { return _cdb[CardDataField.issuerScriptResults]; }
			set { _cdb[CardDataField.issuerScriptResults] = value; }
		}
		
		public string LanguageCode
		{
			get { return _cdb[CardDataField.languageCode]; }
			set { _cdb[CardDataField.languageCode] = value; }
		}

		public string Track1Masked
		{
			get { return _cdb[CardDataField.track1Masked]; }
			set { _cdb[CardDataField.track1Masked] = value; }
		}

		public string Track2Masked
		{
			get { return _cdb[CardDataField.track2Masked]; }
			set { _cdb[CardDataField.track2Masked] = value; }
		}

		/// <summary>
		/// Serialized under the key "~~", the only registered key that is not made of letters or
		/// digits.
		/// </summary>
		public string SpecialFunction
		{
			get { return _cdb[CardDataField.specialFunction]; }
			set { _cdb[CardDataField.specialFunction] = value; }
		}

		public string DccRate
		{
			get { return _cdb[CardDataField.dccRate]; }
			set { _cdb[CardDataField.dccRate] = value; }
		}

		public string DccCurrency
		{
			get { return _cdb[CardDataField.dccCurrency]; }
			set { _cdb[CardDataField.dccCurrency] = value; }
		}

		public string DccAmount
		{
			get { return _cdb[CardDataField.dccAmount]; }
			set { _cdb[CardDataField.dccAmount] = value; }
		}

		public string DccVerify
		{
			get { return _cdb[CardDataField.dccVerify]; }
			set { _cdb[CardDataField.dccVerify] = value; }
		}

		public string DccOption
		{
			get { return _cdb[CardDataField.dccOption]; }
			set { _cdb[CardDataField.dccOption] = value; }
		}
		/// <summary>
		/// Key HD; one of the Dcc fields, alongside the keys DR, FC, FA, DV, DO and DM.
		/// </summary>
		public string DccHostData
		{
			get { return _cdb[CardDataField.dccHostData]; }
			set { _cdb[CardDataField.dccHostData] = value; }
		}

		public string SerialNumber
		{
			get { return _cdb[CardDataField.serialNumber]; }
			set { _cdb[CardDataField.serialNumber] = value; }
		}
		
		public string NameOnCard
		{
			get { return _cdb[CardDataField.nameOnCard]; }
			set { _cdb[CardDataField.nameOnCard] = value; }
		}

		public string DccMarginType
		{
			get { return _cdb[CardDataField.dccMarginType]; }
			set { _cdb[CardDataField.dccMarginType] = value; }
		}

		/// <summary>
		/// Key SU; like every property here, assigning null removes the field rather than storing
		/// null.
		/// </summary>
		public string ScaUpgrade
		{
			get { return _cdb[CardDataField.scaUpgrade]; }
			set { _cdb[CardDataField.scaUpgrade] = value; }
		}
	}
}
