using System;

namespace MsrLib
{
	/// <summary>
	/// This is the interface point between a consumer and a HostSupportPlugin class instance.
	/// A HostSupportPlugin will create one of these in response to an ApplyHostResponse call.
	/// A consumer will set properties of one of these and MsrLib will use those properties to
	/// handle the ApplyHostRespnse response.
	/// 
	/// This object is suitable for marshaling to an MsrLib 4.x process in the event that the
	/// reader backend is MsrLib 3.x.
	/// </summary>
	[Serializable]
	public class HostResponseData
	{
		/// <summary>
		/// Magic Cookie for storing intermediate data.
		/// </summary>
		string _magicCookie;
		/// <summary>
		/// Freeway decision (Approve, Fail)
		/// </summary>
		string _decision;
		/// <summary>
		/// Reason Code for transaction outcome (000 - General Approval, 200-299 - Declined, 300-399 - Referral)
		/// </summary>
		string _reasonCode;
		/// <summary>
		/// Freeway-specific Processor Response Code.
		/// </summary>
		string _processorResponseCode;
		/// <summary>
		/// Freeway-generated message for the transaction response.
		/// </summary>
		string _message;
		/// <summary>
		/// Approval code for approved transaction.
		/// </summary>
		string _approvalCode;
		/// <summary>
		/// Date and time that the Freeway transaction was processed.
		/// </summary>
		DateTime _transactionDateTime;
		decimal _approvedAmount;
		/// <summary>
		/// Attached smart card data.
		/// </summary>
		ChipData _chipData;
		byte[] _msrControlReply;
		/// <summary>
		/// Set to true if the transaction was handled offline.
		/// </summary>
		bool _offline;
		/// <summary>
		/// MAC value for hybrid payment processing.
		/// </summary>
		string _mac;
		/// <summary>
		/// MAC key for hybrid payment processing.
		/// </summary>
		string _macKey;
		/// <summary>
		/// Any additional MAC data.
		/// </summary>
		string[] _supplementalMacData;
		/// <summary>
		/// Pin encryption key for hybrid payment processing.
		/// </summary>
		string _pinKey;
		/// <summary>
		/// Key used to encrypt PAN data.
		/// </summary>
		string _fieldKey;

		/// <summary>
		/// Follow-on host control data (typically only used in a key injection session).
		/// </summary>
		string _hostControlData;
		/// <summary>
		/// Signifies if the oportunity to sign the transaction receipt should be provided to the customer.
		/// By default transactions with amounts under $25.00 are automatically approved without a signature and skip the signature collection process.
		/// This value can be set to true withinthe _Host_Complete event to override this behavior and require a signature despite the transaction amount.
		/// </summary>
		bool _suppressSignaturePrompt;
		/// <summary>
		/// Allows developers to update the base message lines displayed during the ongoing transaction.
		/// </summary>
		string[] _displayLines;

		/// <summary>
		/// Enables referral auths.
		/// </summary>
		bool? _enableReferralEvent;

		/// <summary>
		/// Indicates whether or not the _authResult was explicitly set and is authoritative or must
		/// be calculated from the Decision and ReasonCode.
		/// </summary>
		bool _authResultSet;

		/// <summary>
		/// Contains result of transaction and further instructions to be provided to host.
		/// </summary>
		AuthorizationStatus _authResult;

		/// <summary>
		/// Maps the detailed status onto the smaller set reported to the host. Statuses not listed,
		/// including Online and OnlineDeclineBadMac, fall to the generic decline.
		/// </summary>
		internal HostAuthorizationStatus GetHostAuthorizationStatus()
        {
			switch (_authResult)
            {
				case AuthorizationStatus.Local:
				case AuthorizationStatus.LocalApproval:
					return HostAuthorizationStatus.NotAttempted;
				case AuthorizationStatus.Offline:
				case AuthorizationStatus.OfflineApproval:
				case AuthorizationStatus.OfflineChipApproval:
					return HostAuthorizationStatus.Offline;
				case AuthorizationStatus.OnlineApproval:
					return HostAuthorizationStatus.OnlineApproval;
				case AuthorizationStatus.OnlineReferral:
					return HostAuthorizationStatus.OnlineReferral;
				case AuthorizationStatus.OnlineDeclineInvalidPIN:
					return HostAuthorizationStatus.OnlineDeclineInvalidPIN;
				case AuthorizationStatus.OnlineDeclineTryContact:
					return HostAuthorizationStatus.OnlineDeclineTryContact;
				case AuthorizationStatus.OnlineDeclineTryElevateCVM:
					return HostAuthorizationStatus.OnlineDeclineTryElevateCVM;
				default:
					return HostAuthorizationStatus.OnlineDecline;
			}
        }

		/// <summary>
		/// An explicitly set AuthorizationResult always wins; the legacy fields only recalculate
		/// the result until it has been set.
		/// </summary>
		void UpdateAuthResult()
		{
			if (this._authResultSet)
				return;
			// Always passes true for the 8A00 flag, so offline approvals from the legacy fields
			// become OfflineApproval, never OfflineChipApproval.
			_authResult = CalculateAuthorizationResult(this._offline, _decision, _reasonCode, true);
		}

		/// <summary>
		/// Gets a value indicating whether this instance has approved status.
		/// </summary>
		/// <value><c>true</c> if this instance is approved; otherwise, <c>false</c>.</value>
		public bool IsApproved { get { return _authResult.IsApproved(); } }

		/// <summary>
		/// Gets a value indicating whether this instance is an offline transaction.
		/// </summary>
		/// <value><c>true</c> if this instance is offline; otherwise, <c>false</c>.</value>
		public bool IsOffline { get { return !_authResult.IsFromHost(); } }

		/// <summary>
		/// Like IsApproved and IsOffline, this reads _authResult as stored. When nothing has been
		/// assigned, it is the enum's default value.
		/// </summary>
		public bool IsRequestingChipApproval { get { return _authResult.IsRequestingChipApproval(); } }

		/// <summary>
		/// Set to true to abort the transaction as an offline transaction.
		/// </summary>
		[Obsolete("Use AuthorizationResult instead",true)]
		public bool Offline
		{
			get { return _offline; }
			set {
				this._offline = value;
				// Each legacy setter recalculates the result at once, so setting Offline before
				// Decision has been set throws a NullReferenceException in the calculation.
				UpdateAuthResult();
			}
		}

		/// <summary>
		/// Magic Cookie for moving data to host processors.
		/// </summary>
		public string MagicCookie
		{
			get { return _magicCookie; }
			set { _magicCookie = value; }
		}

		/// <summary>
		/// Freemay Decision for the transaction, e.g. Approve, Failed, AVS.
		/// </summary>
		[Obsolete("Use AuthorizationResult instead", true)]
		public string Decision
		{
			get { return _decision; }
			set { 
				_decision = value;
				UpdateAuthResult();
			}
		}

		/// <summary>
		/// Reason for the Decision, e.g. 000.
		/// </summary>
		[Obsolete("Use AuthorizationResult instead", true)]
		public string ReasonCode {
			get { return _reasonCode; }
			set {
				_reasonCode = value;
				UpdateAuthResult();
			}
		}

		/// <summary>
		/// Freeway-specific processor response code.
		/// </summary>
		public string ProcessorResponseCode
		{
			get { return _processorResponseCode; }
			set { _processorResponseCode = value; }
		}

		/// <summary>
		/// Descriptive message for the transaction.
		/// </summary>
		public string Message
		{
			get { return _message; }
			set { _message = value; }
		}

		/// <summary>
		/// Approval code for the transaction.
		/// </summary>
		public string ApprovalCode
		{
			get { return _approvalCode; }
			set { _approvalCode = value; }
		}

		/// <summary>
		/// Date and time transaction was processed.
		/// </summary>
		public DateTime TransactionDateTime
		{
			get { return _transactionDateTime; }
			set { _transactionDateTime = value; }
		}

		/// <summary>
		/// Approved transaction amount.
		/// </summary>
		public decimal ApprovedAmount
		{
			get { return _approvedAmount; }
			set { _approvedAmount = value; }
		}

		/// <summary>
		/// Smart Card (chip card) Response.
		/// This should be set only by the host plugins and should not be used by a host.
		/// </summary>
		public ChipData ChipData
		{
			get { return _chipData; }
			set { _chipData = value; }
		}

		/// <summary>
		/// A byte array that will be passed back to the MSR through Msr_Control;
		/// </summary>
		public byte[] MsrControlReply
		{
			get { return _msrControlReply;  }
			set { _msrControlReply = value; }
		}

		/// <summary>
		/// MAC value yielded from the 'Calculate Mac' transaction.
		/// </summary>
		public string Mac {
			get { return _mac; }
			set { _mac = value; }
		}

		/// <summary>
		/// MAC key for a hybrid transaction.
		/// </summary>
		public string MacKey
		{
			get { return _macKey; }
			set { _macKey = value; }
		}

		/// <summary>
		/// Additional data for Mac yield.
		/// </summary>
		public string[] SupplementalMacData
		{
			get { return _supplementalMacData; }
			set { _supplementalMacData = value; }
		}

		/// <summary>
		/// PIN Encryption Key for hybrid Pin block generation.
		/// </summary>
		public string PinKey
		{
			get { return _pinKey; }
			set { _pinKey = value; }
		}

		/// <summary>
		/// Key used to encrypt PAN data.
		/// </summary>
		public string FieldKey
		{
			get { return _fieldKey; }
			set { _fieldKey = value; }
		}

		/// <summary>
		/// Optional data.
		/// </summary>
		public string HostControlData
		{
			get { return _hostControlData; }
			set { _hostControlData = value; }
		}

		/// <summary>
		/// Utility property to set the ChipData directly from Base64
		/// </summary>
		public void SetChipData(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				_chipData = null;
				return;
			}
			// Throws FormatException on malformed Base64, and leaves the previous chip data in
			// place.
			_chipData = new ChipData(System.Convert.FromBase64String(s));
		}

		public void SetMsrControlReply(string s)
        {
			if (string.IsNullOrEmpty(s))
				this._msrControlReply = null;
			else
				this._msrControlReply = System.Convert.FromBase64String(s);
        }

		/// <summary>
		/// Signifies if the oportunity to sign the transaction receipt should be provided to the customer.
		/// By default transactions with amounts under $25.00 are automatically approved without a signature
		/// and skip the signature collection process.
		/// This value can be set to true within the _Host_Complete event to override this behavior and require
		/// a signature despite the transaction amount.
		/// This property is ignored if DcCapture, ContactlessCapture or EmvCardCapture events are not updated.
		/// </summary>
		public bool SuppressSignaturePrompt
		{
			get { return _suppressSignaturePrompt; }
			set { _suppressSignaturePrompt = value; }
		}

		public string[] NewDisplayLines
		{
			get { return _displayLines; }
			set { _displayLines = value; }
		}

		/// <summary>
		/// Contains result of transaction and further instructions to be provided to host.
		/// This value can be set to indicate that specific types of events should be provided to the
		/// host software once the attached reader has been returned to an idle state.
		/// If this value is omitted by the host plugin, the fallback value calculated by
		/// CalculateAuthorizationResult will be used when the host's response structure is consumed.
		/// </summary>
		public AuthorizationStatus AuthorizationResult
		{
			get { return _authResult; }
			set
			{
				_authResult = value;
				// From here on the legacy Decision, ReasonCode and Offline setters no longer
				// change the result.
				_authResultSet = true;
			}
		}

        public bool? EnableReferralEvent
        {
            get { return _enableReferralEvent; }
            set { this._enableReferralEvent = value; }
        }

        /// <summary>
        /// Sets the result through the public property, which marks it as authoritative.
        /// </summary>
        public void SetAuthorizationResultFromFreewayData(bool offline, string freewayDecision, string freewayReasonCode, bool force8a00approvals=true)
		{
			AuthorizationResult = CalculateAuthorizationResult(offline, freewayDecision, freewayReasonCode, force8a00approvals);
		}

		/// <summary>
		/// Calculates the authorization result from th eparts of a Freeway decision that were commonly misconstrued in MsrLib2.
		/// </summary>
		public static AuthorizationStatus CalculateAuthorizationResult(bool offline, string freewayDecision, string freewayReasonCode, bool force8a00approvals = true)
		{
			// freewayDecision must be non-null and non-empty, because its first character is read
			// without a check.
			if (offline)
			{
				// Only the first character is tested, so "Approve" and "A" are treated the same.
				if (freewayDecision[0] == 'A')
				{
					// A false flag marks the offline approval as coming from the chip, not from
					// the host.
					if (!force8a00approvals)
						return AuthorizationStatus.OfflineChipApproval;    // Chip card approval offline
					return AuthorizationStatus.OfflineApproval;    // Online (host) approval offline
				}
				return AuthorizationStatus.Offline;
			}
			// In online mode a failed decision is treated as offline, not as a decline.
			if (freewayDecision[0] == 'F')
				return AuthorizationStatus.Offline;    // Not authorized
			if (freewayDecision[0] == 'A')
				return AuthorizationStatus.OnlineApproval; // Approved
			// Otherwise it is a referral or a reject.
			if (freewayReasonCode == "201")
				return AuthorizationStatus.OnlineReferral;    // Follow on support referral
			// Reason codes are compared as exact strings, so "0201" or " 201" does not match.
			if (freewayReasonCode == "209")
				return AuthorizationStatus.OnlineDeclineInvalidPIN;    // Declined, host reports invalid PIN
			if (freewayReasonCode == "216")
				return AuthorizationStatus.OnlineDeclineTryContact;    // Declined, try contact chip
			if (freewayReasonCode == "217")
				return AuthorizationStatus.OnlineDeclineTryElevateCVM;    // Declined, elevated CVM required
			if (freewayReasonCode == "121")
				return AuthorizationStatus.OnlineDeclineBadMac;    // Declined, bad MAC

			// Any code not listed falls to Online, which GetHostAuthorizationStatus reports as
			// OnlineDecline.
			return AuthorizationStatus.Online;                    // Anything else is declined
		}
    }
}
