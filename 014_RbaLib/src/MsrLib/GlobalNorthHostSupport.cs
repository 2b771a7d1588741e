using System;
using System.Globalization;
using MsrLib.Logging;

namespace MsrLib {
	/// <summary>
	/// Keeps the Interac sequence number (1–999) in lane storage across runs and reacts to host
	/// bank response codes 898 and 899.
	/// </summary>
	internal class GlobalNorthHostSupport : HostSupportInternal {
		private static readonly string	ConfigKey_interacSequenceNumber = "interacSequenceNumber";
		private uint					__interacSequenceNumber = 0;
		private readonly LocalStorageHelper _lsh;
		private bool _lastVisaChipWasFallback;
		private readonly MacCalculator _macCalculator;
		/// <summary>
		/// Set when the host returns 898, and cleared by the next non-898 authorization or the next
		/// key load.
		/// </summary>
		private bool _noKexIncrement;			// True if we shouldn't increment __interacSequenceNumber after a keyload

		public override MacCalculator MacCalculator {
			get { return _macCalculator; }
		}

		public GlobalNorthHostSupport(MsrLibKernelImpl kernel, IMsrLogger logger, LocalStorageHelper lsh) : base(kernel, logger) {
			if (lsh == null) {
				throw new ArgumentNullException("lsh");
			}
			this._lsh = lsh;
			// Loads the stored value before anything can increment it, so numbering continues from
			// the last run.
			SetInteracSeqNum(LoadInteracSequenceNumber());
			_macCalculator = new GlobaNorthEmvMacCalculator();
		}

		private uint LoadInteracSequenceNumber() {
			try {
				string str = _lsh.GetLaneConfigSetting(ConfigKey_interacSequenceNumber);
				if (str == null) {
					return 1u;
				}
				uint ret = uint.Parse(str);
				// Out-of-range stored values restart at 1, keeping the number within 1..999.
				if(ret == 0 || ret > 999) {
					ret = 1;
				}
				return ret;
			} catch (Exception ex) {
				LogMessage(MsrLogLevel.Warning, "Error fetching interac sequence number from local storage: {0}", ex);
				return 1u;
			}
		}

		public override void BeforeKeyExchange(PaymentState state, MsrOperationEventFields f) {
			f.TerminalId = state.TerminalId;
			base.BeforeKeyExchange(state, f);
		}

		public override void BeforeAuthorize(PaymentState state, MsrOperationEventFields f) {
			f.TerminalId = state.TerminalId;
			// For a Visa fallback swipe, HostControlData is "1" on the first fallback and "2" on a
			// repeat. A chip read resets the count.
			if((state.CardTypeFlags & CardTypeFlags.VisaFallbackMagic) != 0) {
				if(f.ChipMode) {
					_lastVisaChipWasFallback = false;
				} else {
					if(f.FallbackReason != 0) {
						f.HostControlData = _lastVisaChipWasFallback ? "2" : "1";
						_lastVisaChipWasFallback = true;
					}
				}
			}
			base.BeforeAuthorize(state, f);
		}

		private void IncrementInteracSequenceNumber() {
			this.__interacSequenceNumber++;
			// Rolls over from 999 to 1, never to 0. For example, 999 becomes 1.
			if(this.__interacSequenceNumber > 999) {
				this.__interacSequenceNumber = 1;
			}
			if (this.WillLog(MsrLogLevel.Debug3)) {
				this.LogMessage(MsrLogLevel.Debug3, "Interace sequence number incremented; new sequence number is {0} ({1})", InteracSeqNum, InteracSequenceNumber);
			}
		}

		public override HostSupportAction AfterBadAuthResponse(PaymentState bb, HostResponseData result) {
			return DoAfterAuthorize(bb, result, true);
		}


		private void SetNewSequenceNumber(string nsn) {
			// Takes the three digits just before the last character. For example, "0010010420"
			// gives "042", which is 42. The value is not range checked.
			uint newval = uint.Parse(nsn.Substring(nsn.Length - 4, 3));
			SetInteracSeqNum(newval);
		}

		private void Got898Response() {
			this.LogMessage(MsrLogLevel.Debug3, "Got 898 response, setting noKexIncrement");
			this._noKexIncrement = true;
		}

		public override HostSupportAction AfterAuthorize(PaymentState bb, HostResponseData result) {
			return DoAfterAuthorize(bb, result, false);
		}
		
		/// <summary>
		/// macFail is true for bad-MAC responses. These still handle 898 but never advance or store
		/// the sequence number.
		/// </summary>
		private HostSupportAction DoAfterAuthorize(PaymentState bb, HostResponseData result, bool macFail) {
			// Increment Interac sequence number
			if(bb.InteracMode) {
				// Offline results leave the sequence number alone, since the host never saw it.
				if(result.IsOffline) {
					return HostSupportAction.None;
				}
				GlobalControlData gcd = GlobalControlData.Parse(result.HostControlData);
				// 898 asks for a key exchange, and the number is neither changed nor stored.
				if(gcd.BankResponseCode == "898") {
					Got898Response();
					return HostSupportAction.RequestKeys;
				} else {
					this._noKexIncrement = false;
					if(macFail) {
						return HostSupportAction.None;
					}
					// With no GPEH response code, the sequence number is not advanced.
					if(string.IsNullOrEmpty(gcd.BankResponseCode)) {
						return HostSupportAction.None;
					}
					bool retry = false;
					// 899 means the host sent the number to use, so it is adopted and the
					// transaction is retried.
					if(gcd.BankResponseCode == "899") {
						string nsn = gcd.NewSequenceNumber;
						this.SetNewSequenceNumber(nsn);
						retry = true;
					} else {
						IncrementInteracSequenceNumber();
					}

					// Stored after every change, so a restart resumes from this value.
					_lsh.StoreLaneConfigSetting(ConfigKey_interacSequenceNumber, this.InteracSeqNum.ToString());

					if(retry) {
						return HostSupportAction.RetryTransaction;
					}
				}
			}
			
			return HostSupportAction.None;
		}

		public override void AfterKeyLoad(PaymentState state, HostResponseData hrd, bool isKeyExchange) {
			if(_noKexIncrement) {
				LogMessage(MsrLogLevel.Debug3, "Not incrementing sequence number after key exchange because the last trans was 898");
				_noKexIncrement = false;
			}
		}

		/// <summary>Get the 15-digit Interac sequence number (as a string of ASCII decimal digits).</summary>
		public override string InteracSequenceNumber {
			get {
				// Produces ten characters: a fixed prefix, three zero-padded digits, and a
				// trailing 0. For example, 42 gives "0010010420".
				return string.Format(CultureInfo.InvariantCulture, "001001{0:000}0", InteracSeqNum);
			}
		}

		/// <summary>Get the 3-digit numeric representation of the next Interac sequence number.</summary>
		/// <remarks>
		/// <para>The Interac sequence number starts at 1, is incremented after every
		/// Interac transaction, and rolls from 999 back to 1.</para>
		/// <para>I have tried to keep track of the number of ways we have to represent the
		/// Interac sequence number.  Generally,</para> 
		/// <list type="number">
		/// <item>
		/// <description><see cref="InteracSequenceNumber"/> (an actual string, not an object reference) is at the highest abstraction level; generally,
		/// any code that has to deal with the value of the Interac sequence number will use
		/// this to get the 15-digit interac sequence number.</description>
		/// </item>
		/// <item>
		/// <description><see cref="InteracSeqNum"/> is an integer ranging from 1 to 999.</description>
		/// </item>
		/// </list>
		/// </remarks>
		public uint InteracSeqNum {
			get { return __interacSequenceNumber; }
			set { SetInteracSeqNum(value); }
		}

		private void SetInteracSeqNum(uint value) {
			this.__interacSequenceNumber = value;
			if (this.WillLog(MsrLogLevel.Debug3)) {
				this.LogMessage(MsrLogLevel.Debug3, "Interac sequence number adjusted; new sequence number is {0} ({1})", InteracSeqNum, InteracSequenceNumber);
			}
		}

		public override bool IsFollowupRequired(PaymentState state, MsrOperationEventFields f) {
			// Issuer script results need a follow-up only outside Interac mode.
			return f.IssuerScriptResults != null && !state.InteracMode;
		}

		/// <summary>
		/// Parses the host control data returned by the host.
		/// </summary>
		public class GlobalControlData {
			private static readonly char[] comma_array = new char[] { ',' };

			public static GlobalControlData Parse(string s) {
				GlobalControlData ret = new GlobalControlData();
				if (string.IsNullOrEmpty(s)) {
					return ret;
				}
				string[] sa = s.Split(comma_array);
				// Only the GPEH format is read. Any other format leaves both fields as empty
				// strings, never null.
				if(sa[0] == "GPEH") {
					if(sa.Length >= 2) {
						ret.BankResponseCode = sa[1];
					}
					if(sa.Length >= 3) {
						ret.NewSequenceNumber = sa[2];
					}
				}
				return ret;
			}

			public string BankResponseCode = "";

			public string NewSequenceNumber = "";
		}

		public override object Ioctl(int code, object arg) {
			switch (code) {
				// These codes return the current formatted number. The next pair sets it from a
				// string in that same format, then returns it.
				case 0x20005:
				case 0x24004:
					return this.InteracSequenceNumber;
				case 0x20006:
				case 0x28004:
					this.SetNewSequenceNumber((string) arg);
					return this.InteracSequenceNumber;
				default:
					return base.Ioctl(code, arg);
			}
		}
	}
}
