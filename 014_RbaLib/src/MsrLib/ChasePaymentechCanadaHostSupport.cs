/*
 * Holds the Interac state for one lane with the Chase Paymentech Canada host: a sequence counter
 * (RRNO) with a prefix taken from the device serial, the PNS id and the key index. The constructor
 * loads these from lane config storage and falls back to counter 1. Before key exchange and
 * Interac authorization it attaches comma-separated request control data. After each Interac
 * authorization response it advances and stores the counter and reads the reply to decide whether
 * to request new keys. After a key load it records the current keys and stores the PNS id and key
 * index returned by the host.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using MsrLib.Logging;

namespace MsrLib
{
	///<summary>
	/// HostSupport for Chase Paymentech Canada host supporting interac using Triple-DES.
	///</summary>
	internal class ChasePaymentechCanadaHostSupport : HostSupportInternal
	{
		public ChasePaymentechCanadaHostSupport(MsrLibKernelImpl kernel, IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties props)
			: base(kernel, logger)
		{
			// Storage is used here and again after every Interac authorization and key load, so a
			// missing helper fails at construction rather than later.
			if (lsh == null) throw new System.ArgumentNullException("lsh");
			_lsh = lsh;
			// Stays false unless a stored rrno value loads, so a missing, unparsable or
			// out-of-range value makes the code below fall back to sequence number 1.
			bool interacSeqNumOk = false;
			_deviceSerial = props.AppSerialNumber2;
			foreach (var kvp in _lsh.GetLaneConfigSettings(ConfigKey_rrno, ConfigKey_pnsid, ConfigKey_keyIndex))
			{
				switch (kvp.Key)
				{
					case ConfigKey_rrno:
						interacSeqNumOk = LoadRrno(kvp.Value);
						break;
					case ConfigKey_pnsid:
						_pnsid = kvp.Value;
						break;
					case ConfigKey_keyIndex:
						_keyIndex = kvp.Value;
						break;
					default:
						// unrecognized
						break;
				}
			}
			if (!interacSeqNumOk)
			{
				LoadRrno("1");
			}
			_rrno_prefix = GetRrnoPrefix(props);
			_macCalculator = new ChasePaymentechMacCalculator(this);
		}

		/// <summary>
		/// Checks the serials in order and uses the first one whose last six characters parse as an
		/// integer, e.g. "ABC123456" gives tail "123456" and prefix "99123456"; if none qualifies
		/// the prefix is all zeros after "99".
		/// </summary>
		private string GetRrnoPrefix(MsrDeviceProperties props)
		{
			foreach (string sn in new[] { props.AppSerialNumber, props.AppSerialNumber2, props.UsbSerialNumber })
			{
				if (sn != null && sn.Length >= 6)
				{
					string tail = sn;
					tail = tail.Substring(tail.Length - 6, 6);
					int x;
					if (int.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out x))
						return "99" + tail;
				}
			}

			return "99000000";
		}

		private const string ConfigKey_rrno = "rrno";
		private const string ConfigKey_pnsid = "pnsid";
		private const string ConfigKey_keyIndex = "keyidx";

		private int _trans_seqnum;
		private string _rrno_prefix;
		private string _pnsid;
		private string _keyIndex;
		private readonly LocalStorageHelper _lsh;
		private readonly MacCalculator _macCalculator;
		string _deviceSerial;
		string _current_tpk;
		string _current_tak;

		private const string TransCounterFormatString = "D4";

		private const int MAX_RRNO_SEED = 9999;

		public override MacCalculator MacCalculator
		{
			get { return _macCalculator; }
		}

		/// <summary>
		/// NumberStyles.None accepts digits only, so "+5" or " 5" throw and are logged; values
		/// outside 1..9999, such as "0" or "10000", return false and leave the counter unchanged.
		/// </summary>
		private bool LoadRrno(string seqnum_str)
		{
			try
			{
				int seqnum = int.Parse(seqnum_str, NumberStyles.None, CultureInfo.InvariantCulture);
				if (seqnum >= 1 && seqnum <= MAX_RRNO_SEED)
				{
					SetInteracSeqNum(seqnum);
					return true;
				}
			}
			catch (System.Exception ex)
			{
				LogMessage(MsrLogLevel.Warning, "Error fetching RRNO sequence number from local storage: {0}", ex);
			}
			return false;
		}

		public override void BeforeKeyExchange(PaymentState state, MsrOperationEventFields f)
		{
			base.BeforeKeyExchange(state, f);
			f.HostControlData = ChaseControlData.CreateKeyReqControlData(_deviceSerial);
		}

		public override void BeforeAuthorize(PaymentState state, MsrOperationEventFields f)
		{
			if (state.InteracMode)
			{
				// The same request string is also kept in state.ReversalHostControlData, so a
				// reversal can carry the key index and serial that this request used.
				state.ReversalHostControlData = f.HostControlData = ChaseControlData.CreateTransReqControlData(_keyIndex, _deviceSerial);
			}
			// In request, MsrOperationEventFields and PaymentState should already have the RRNO
			base.BeforeAuthorize(state, f);
		}

		/// <summary>
		/// The counter wraps from 9999 back to 1 and never reaches 0, e.g. 9999 becomes 1 instead
		/// of 10000.
		/// </summary>
		void IncrementRrnoSeed()
		{
			if (++_trans_seqnum > MAX_RRNO_SEED)
			{
				_trans_seqnum = 1;
			}
			if (WillLog(MsrLogLevel.Debug3))
			{
				LogMessage(MsrLogLevel.Debug3, "RRNO sequence number incremented; new sequence number is {0} ({1})", this.InteracSeqNum, this.InteracSequenceNumber);
			}
		}

		public override HostSupportAction AfterBadAuthResponse(PaymentState bb, HostResponseData result)
		{
			return DoAfterAuthorize(bb, result, true);
		}

		public override HostSupportAction AfterAuthorize(PaymentState bb, HostResponseData result)
		{
			return DoAfterAuthorize(bb, result, false);
		}

		/// <summary>
		/// Good and bad MAC responses follow the same path. In Interac mode the counter advances
		/// and is stored after every response, so the next transaction gets a new number even when
		/// the keys must be fetched first.
		/// </summary>
		private HostSupportAction DoAfterAuthorize(PaymentState bb, HostResponseData result, bool macFail)
		{
			if (bb.InteracMode)
			{
				var cc_hcd = ChaseControlData.Parse(result.HostControlData);
				IncrementRrnoSeed();
				_lsh.StoreLaneConfigSetting(ConfigKey_rrno, this.InteracSeqNum.ToString());
				if (cc_hcd.NewKeysNeeded)
				{
					return HostSupportAction.RequestKeys;
				}
				else
				{
					return HostSupportAction.None;
				}
			}
			else
			{
				return HostSupportAction.None;
			}
		}

		public override void AfterKeyLoad(PaymentState state, HostResponseData hrd, bool isKeyExchange)
		{
			// The keys are recorded before the control data is checked, so AreKeysChanged compares
			// against the latest loaded keys even when a response carries no control data.
			_current_tak = state.MacKey;
			_current_tpk = state.PinKey;

			if (hrd.HostControlData != null)
			{
				if (isKeyExchange)
				{
					AfterKeyExchange(state, hrd);
				}
				else
				{
					AfterTransKeyLoad(state, hrd);
				}
			}
		}

		/// <summary>
		/// Both fields must be present; the method throws before storing anything, so storage never
		/// holds a PNS id paired with a stale key index.
		/// </summary>
		private void AfterKeyExchange(PaymentState state, HostResponseData hrd)
		{
			var parsedHcd = ChaseControlData.Parse(hrd.HostControlData);
			if (parsedHcd.PnsMidTid == null)
			{
				throw new System.InvalidOperationException("Missing PNS ID in HCD");
			}
			if (parsedHcd.KeyIndex == null)
			{
				throw new System.InvalidOperationException("Missing Key Index in HCD");
			}
			_pnsid = parsedHcd.PnsMidTid;
			_keyIndex = parsedHcd.KeyIndex;
			_lsh.StoreLaneConfigSettings(
				new KeyValuePair<string, string>(ConfigKey_pnsid, _pnsid),
				new KeyValuePair<string, string>(ConfigKey_keyIndex, _keyIndex)
				);
		}

		private void AfterTransKeyLoad(PaymentState state, HostResponseData hrd)
		{
			var parsedHcd = ChaseControlData.Parse(hrd.HostControlData);
			if (parsedHcd.KeyIndex == null)
			{
				throw new System.InvalidOperationException("Missing Key Index in HCD");
			}
			_keyIndex = parsedHcd.KeyIndex;
			_lsh.StoreLaneConfigSetting(ConfigKey_keyIndex, _keyIndex);
		}

		/// <summary>
		/// Prefix plus a four-digit counter, e.g. prefix "99123456" with counter 42 gives
		/// "991234560042".
		/// </summary>
		public override string InteracSequenceNumber
		{
			get { return this._rrno_prefix + _trans_seqnum.ToString(TransCounterFormatString, CultureInfo.InvariantCulture); }
		}

		public int InteracSeqNum
		{
			get { return _trans_seqnum; }
			set { SetInteracSeqNum(value); }
		}

		private void SetInteracSeqNum(int value)
		{
			_trans_seqnum = value;
			if (WillLog(MsrLogLevel.Debug3))
			{
				LogMessage(MsrLogLevel.Debug3, "Interac sequence number adjusted; new sequence number is {0} ({1})", this.InteracSeqNum, this.InteracSequenceNumber);
			}
		}

		/// <summary>
		/// A followup is required only when the device returned issuer script results and the
		/// transaction is not Interac.
		/// </summary>
		public override bool IsFollowupRequired(PaymentState state, MsrOperationEventFields f)
		{
			if (f.IssuerScriptResults != null)
			{
				return state.InteracMode ? false : true;
			}
			return false;
		}

		/// <summary>
		/// Two codes return the formatted sequence number. Two others first set the counter when
		/// arg is an int and then return the formatted value. Any other code goes to the base.
		/// </summary>
		public override object Ioctl(int code, object arg)
		{
			switch (code)
			{
				case 131077:
				case 147460:
					return this.InteracSequenceNumber;
				case 131078:
				case 163844:
					if (arg is int)
						this.InteracSeqNum = (int)arg;
					return this.InteracSequenceNumber;
				default:
					return base.Ioctl(code, arg);
			}
		}

		public override string GetMacTerminalId()
		{
			return _pnsid;
		}

		/// <summary>
		/// A null key in the result means the host sent none, and it counts as unchanged.
		/// </summary>
		public override bool AreKeysChanged(PaymentState state, HostResponseData result)
		{
			if (result.PinKey != null && result.PinKey != this._current_tpk)
				return true;
			if (result.MacKey != null && result.MacKey != this._current_tak)
				return true;
			return false;
		}

		public override void OnBeforeMacCalculation(MsrOperationEventFields eventData, PaymentState bb)
		{
			// "If for any reason, Account Indicator is not selected by the cardholder or is unknown, it must be coded as ‘2’ Savings."
			if (eventData.AccountType == AccountType.Default)
			{
				// Both the event fields and the payment state are set, so the MAC request block,
				// which reads bb.AccountType, encodes indicator '2'.
				eventData.AccountType = bb.AccountType = AccountType.Savings;
			}
		}

		/// <summary>
		/// Control data is a tag followed by positional comma-separated fields. Parse reads only KP
		/// and TP replies, and any other tag yields the defaults.
		/// </summary>
		public class ChaseControlData
		{
			public string PnsMidTid;
			public string KeyIndex;
			public bool NewKeysNeeded;
			public string HostTransRefNum = "";
			public string TraceNumber = "00000000";

			private const int KP_Field_KeyIndex = 1;
			private const int KP_Field_PnsMidTid = 2;

			private const int TQ_Field_KeyIndex = 1;
			private const int TQ_Field_DeviceSerialNumber = 2;

			private const int TP_Field_KeyIndex = 1;
			private const int TP_Field_HostTransRefNum = 2;
			private const int TP_Field_TraceNumber = 3;
			private const int TP_Field_NewKeysNeeded = 4;

			private static readonly char[] comma_array = new[] { ',' };

			/// <summary>
			/// A missing or empty position leaves the default in place, e.g. an absent trace number
			/// stays "00000000".
			/// </summary>
			private static void GetField(string[] bits, int index, ref string field)
			{
				if (bits.Length > index && bits[index].Length > 0)
				{
					field = bits[index];
				}
			}

			/// <summary>
			/// Example: "CPCH:TP,7,REF,12345678,1" gives KeyIndex "7", HostTransRefNum "REF",
			/// TraceNumber "12345678" and NewKeysNeeded true.
			/// </summary>
			public static ChaseControlData Parse(string s)
			{
				ChaseControlData ccd = new ChaseControlData();
				if (string.IsNullOrEmpty(s)) return ccd;
				var bits = s.Split(comma_array);
				switch (bits[0])
				{
					case "CPCH:KP":
						GetField(bits, KP_Field_KeyIndex, ref ccd.KeyIndex);
						GetField(bits, KP_Field_PnsMidTid, ref ccd.PnsMidTid);
						break;
					case "CPCH:TP":
						GetField(bits, TP_Field_KeyIndex, ref ccd.KeyIndex);
						GetField(bits, TP_Field_HostTransRefNum, ref ccd.HostTransRefNum);
						GetField(bits, TP_Field_TraceNumber, ref ccd.TraceNumber);
						// Only the exact text "1" sets the flag; "0", an empty field or a missing
						// field leave it false.
						if (bits.Length > TP_Field_NewKeysNeeded && bits[TP_Field_NewKeysNeeded] == "1")
						{
							ccd.NewKeysNeeded = true;
						}
						break;
				}
				return ccd;
			}

			public static string CreateKeyReqControlData(string deviceSerialNumber)
			{
				// The key index field is left empty, giving "CPCH:KQ,,<serial>", because the host
				// assigns the index in its KP reply.
				return "CPCH:KQ,," + deviceSerialNumber;
			}

			public static string CreateTransReqControlData(string keyIndex, string deviceSerialNumber)
			{
				return "CPCH:TQ," + keyIndex + "," + deviceSerialNumber;
			}
		}
	}
}
