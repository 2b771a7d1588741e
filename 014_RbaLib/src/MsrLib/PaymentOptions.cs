using System;
using System.Collections;

namespace MsrLib {
	/// <summary>
	/// The parameters of a payment operation: the amounts, what kind of payment, how the card may
	/// be entered, what the device shows, which events the caller wants to answer, and the
	/// currency conversion (DCC) to apply.
	/// </summary>
	[Serializable]
	public class PaymentOptions {
		private PaymentMode _paymentMode;
		private decimal? _amount;
		private decimal _tenderAmount;
		private decimal? _cashbackAmount;
		private decimal? _totalDue;
		private string _forceCardType;
		private string _forcedEntryMode;
		private ValidationMode _validationMode;
		private ChipData _chipData;
		private string[] _displayLines;
		private LineDisplayMode _lineDisplayMode;
		private object _customFormParameters;
		private bool _clearLinesOnStart = true;
		private bool _disableCashback;
		private bool _disableUserCancel;
		private bool _enableCardReadEvent;
		private bool _enableReferralEvent;
		private bool _deferKeyExchange;
		private string _dccCurrencyCode;
		private int? _dccCurrencyScale;
		private decimal? _dccExchangeRate;
		private Hashtable _deviceSpecificData = new Hashtable();
		private string[] _supplementalMacData;

		public PaymentMode PaymentMode { get { return _paymentMode; } set { _paymentMode = value; } }

		/// <summary>
		/// The amount to charge; null when the card is read before the amount is known.
		/// </summary>
		public decimal? Amount { get { return _amount; } set { _amount = value; } }

		public decimal TenderAmount { get { return _tenderAmount; } set { _tenderAmount = value; } }

		public decimal? CashbackAmount { get { return _cashbackAmount; } set { _cashbackAmount = value; } }

		/// <summary>
		/// The whole amount due, when the tender covers only part of it.
		/// </summary>
		public decimal? TotalDue { get { return _totalDue; } set { _totalDue = value; } }

		/// <summary>
		/// A card type to use instead of the one the card reports.
		/// </summary>
		public string ForceCardType { get { return _forceCardType; } set { _forceCardType = value; } }

		/// <summary>
		/// The only entry mode allowed ("keyed", "swiped", "scanned"...); null allows every mode.
		/// </summary>
		public string ForcedEntryMode { get { return _forcedEntryMode; } set { _forcedEntryMode = value; } }

		public ValidationMode ValidationMode { get { return _validationMode; } set { _validationMode = value; } }

		/// <summary>
		/// EMV data elements the caller adds to the transaction.
		/// </summary>
		public ChipData ChipData { get { return _chipData; } set { _chipData = value; } }

		public string[] DisplayLines { get { return _displayLines; } set { _displayLines = value; } }

		public LineDisplayMode LineDisplayMode { get { return _lineDisplayMode; } set { _lineDisplayMode = value; } }

		public object CustomFormParameters { get { return _customFormParameters; } set { _customFormParameters = value; } }

		/// <summary>
		/// Clear the line display when the payment starts (the default).
		/// </summary>
		public bool ClearLinesOnStart { get { return _clearLinesOnStart; } set { _clearLinesOnStart = value; } }

		public bool DisableCashback { get { return _disableCashback; } set { _disableCashback = value; } }

		public bool DisableUserCancel { get { return _disableUserCancel; } set { _disableUserCancel = value; } }

		/// <summary>
		/// Raise a CardRead event, answered with UpdatePaymentOptions, before the payment goes on.
		/// </summary>
		public bool EnableCardReadEvent { get { return _enableCardReadEvent; } set { _enableCardReadEvent = value; } }

		public bool EnableReferralEvent { get { return _enableReferralEvent; } set { _enableReferralEvent = value; } }

		/// <summary>
		/// Do not start a key exchange the device asks for until the payment is over.
		/// </summary>
		public bool DeferKeyExchange { get { return _deferKeyExchange; } set { _deferKeyExchange = value; } }

		/// <summary>
		/// ISO 4217 numeric code of the cardholder's currency.
		/// </summary>
		public string DccCurrencyCode { get { return _dccCurrencyCode; } set { _dccCurrencyCode = value; } }

		/// <summary>
		/// Number of decimals of the cardholder's currency.
		/// </summary>
		public int? DccCurrencyScale { get { return _dccCurrencyScale; } set { _dccCurrencyScale = value; } }

		public decimal? DccExchangeRate { get { return _dccExchangeRate; } set { _dccExchangeRate = value; } }

		/// <summary>
		/// Settings for one kind of device, by name; a missing name reads as null.
		/// </summary>
		public Hashtable DeviceSpecificData { get { return _deviceSpecificData; } set { _deviceSpecificData = value; } }

		/// <summary>
		/// Extra values that go into the MAC of the request (ValidationMode FreewayMac).
		/// </summary>
		public string[] SupplementalMacData { get { return _supplementalMacData; } set { _supplementalMacData = value; } }

		/// <summary>
		/// A copy whose arrays and device data are its own, so changing one does not change the
		/// other. Chip data is read-only and is shared. The copy has the same runtime type.
		/// </summary>
		public PaymentOptions DeepClone() {
			PaymentOptions c = (PaymentOptions)MemberwiseClone();
			if (_displayLines != null)
				c._displayLines = (string[])_displayLines.Clone();
			if (_supplementalMacData != null)
				c._supplementalMacData = (string[])_supplementalMacData.Clone();
			if (_deviceSpecificData != null)
				c._deviceSpecificData = new Hashtable(_deviceSpecificData);
			Array parameters = _customFormParameters as Array;
			if (parameters != null)
				c._customFormParameters = parameters.Clone();
			return c;
		}
	}
}
