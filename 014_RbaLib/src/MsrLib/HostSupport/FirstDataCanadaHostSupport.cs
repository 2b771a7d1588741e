/*
 * Adapts payment processing to a host that exchanges comma-separated control strings. Before a key
 * exchange or an Interac authorization it writes an FDCH:KQ or FDCH:TQ request into the event
 * fields, and after key loads or authorizations it parses FDCH:KP or FDCH:TP replies. It keeps a
 * six-digit transaction counter, a terminal-ID suffix and a key check value, loading them from
 * lane config storage at construction and writing them back as they change. It also owns this
 * host's MAC calculator, built with a reference back to this instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MsrLib;
using MsrLib.Logging;

namespace MsrLib.HostSupport
{
    /// <summary>
    /// Host-specific support for First Data Canada Interac transactions.
    /// </summary>
    internal class FirstDataCanadaHostSupport : HostSupportInternal
    {
        /// <summary>
        /// The counter runs from 1 to 999999 and wraps back to 1, matching the six digits of the D6
        /// format.
        /// </summary>
        private const int MinTransSeqnum = 1;
        private const int MaxTransSeqnum = 999999;

        /// <summary>
        /// Terminal-ID suffix, persisted under termid and embedded in InteracSequenceNumber; a KP
        /// reply must supply exactly two characters.
        /// </summary>
        private string _tidsuffix;
        /// <summary>The key check value of the currently-loaded transaction key.</summary>
        private string _keyCheck;

        //Used when building the TQ/KQ control data
        private string _deviceSerial;

        private readonly LocalStorageHelper _lsh;
        private readonly MacCalculator _macCalculator;

        private const string TransCounterFormatString = "D6";
        private const string ConfigKey_seqnum = "seqnum";
        private const string ConfigKey_termid = "termid";
        private const string ConfigKey_keyCheck = "keychk";

        public override MacCalculator MacCalculator
        {
            get
            {
                return _macCalculator;
            }
        }

        private int _trans_seqnum = MinTransSeqnum;

        public FirstDataCanadaHostSupport(MsrLibKernelImpl kernel, IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties props)
            : base(kernel, logger)
        {
            if (lsh == null)
            {
                throw new ArgumentNullException("lsh");
            }
            this._lsh = lsh;
            this._deviceSerial = props.AppSerialNumber2;
            // Only the three requested keys are handled; a key that storage does not return leaves
            // its field at its default.
            foreach (var kvp in _lsh.GetLaneConfigSettings(new[] { ConfigKey_seqnum, ConfigKey_termid, ConfigKey_keyCheck }))
            {
                switch (kvp.Key)
                {
                    case ConfigKey_seqnum:
                        // TryParse writes 0 on failure, so the range check also catches unparsable
                        // text: "abc" becomes 0, is below 1, and resets to 1 with an error logged.
                        if (!Int32.TryParse(kvp.Value, out _trans_seqnum)
                            || _trans_seqnum < MinTransSeqnum
                            || _trans_seqnum > MaxTransSeqnum)
                        {
                            logger.LogMessage(MsrLogLevel.Error, "Invalid sequence number '{0}', resetting", kvp.Value);
                            _trans_seqnum = MinTransSeqnum;
                        }
                        break;
                    case ConfigKey_termid:
                        _tidsuffix = kvp.Value;
                        break;
                    case ConfigKey_keyCheck:
                        _keyCheck = kvp.Value;
                        break;
                }
            }
            this._macCalculator = new FirstDataCanadaMacCalculator(this);
        }

        public override void BeforeKeyExchange(PaymentState state, MsrOperationEventFields f)
        {
            base.BeforeKeyExchange(state, f);
            // Replaces any control data the base set with the key request string carrying the
            // device serial.
            f.HostControlData = ControlData.CreateKeyReqControlData(_deviceSerial);
        }

        public override void BeforeAuthorize(PaymentState state, MsrOperationEventFields f)
        {
            // Only Interac authorizations get a new sequence number and a TQ control string; other
            // transactions go straight to the base.
            if (state.InteracMode)
            {
                // The counter is incremented and stored before the request is built, so the stored
                // value is the one this authorization uses: 41 becomes 42, 42 is saved, then sent.
                IncrementRrnoSeed();
                _lsh.StoreLaneConfigSetting(ConfigKey_seqnum, InteracSeqNum.ToString());
                // The same string is kept as reversal control data, so a reversal of this
                // authorization carries the same key check and serial.
                state.ReversalHostControlData = f.HostControlData = ControlData.CreateTransReqControlData(_keyCheck, _deviceSerial);
            }
            base.BeforeAuthorize(state, f);
        }

        private void IncrementRrnoSeed()
        {
            // 999999 increments to 1, not 0, keeping the counter inside its range.
            if (++_trans_seqnum > MaxTransSeqnum)
            {
                _trans_seqnum = MinTransSeqnum;
            }
            if (WillLog(MsrLogLevel.Debug3))
            {
                LogMessage(MsrLogLevel.Debug3, "RRNO sequence number incremented; new sequence number is {0} ({1})", InteracSeqNum, InteracSequenceNumber);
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
        /// Control data is parsed for MAC failures too; only an FDCH:TP reply whose fourth field is
        /// exactly "1" asks for new keys, and anything else, including empty data, yields no
        /// action.
        /// </summary>
        private HostSupportAction DoAfterAuthorize(PaymentState bb, HostResponseData result, bool macFail)
        {
            if (bb.InteracMode)
            {
                //the Host signals in the TP string when new keys must be requested.
                var hcd = ControlData.Parse(result.HostControlData);
                if (hcd.NewKeysNeeded)
                {
                    return HostSupportAction.RequestKeys;
                }
            }
            return HostSupportAction.None;
        }

        public override void AfterKeyLoad(PaymentState state, HostResponseData hrd, bool isKeyExchange)
        {
            // A key load without host control data leaves all stored state unchanged.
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

        private void AfterKeyExchange(PaymentState state, HostResponseData hrd)
        {
            var kp = ControlData.Parse(hrd.HostControlData);
            // All three fields are checked before any state changes, so a bad reply throws without
            // updating the suffix or key check.
            if (kp.TidSuffix == null || kp.TidSuffix.Length != 2)
            {
                throw new InvalidOperationException("Missing/invalid term ID in HCD");
            }
            if (kp.KeyCheck == null)
            {
                throw new InvalidOperationException("Missing Key Check in HCD");
            }
            if (kp.TraceNumber == null)
            {
                throw new InvalidOperationException("Missing Trace Number in HCD");
            }
            _tidsuffix = kp.TidSuffix;
            _keyCheck = kp.KeyCheck;
            // The host's trace number goes onto the PaymentState, but the local counter and its
            // stored seqnum are not changed; only termid and keychk are persisted.
            state.InteracSequenceNumber = kp.TraceNumber;
            _lsh.StoreLaneConfigSettings(new[] { new KeyValuePair<string, string>(ConfigKey_termid, _tidsuffix), new KeyValuePair<string, string>(ConfigKey_keyCheck, _keyCheck) });
        }

        private void AfterTransKeyLoad(PaymentState state, HostResponseData hrd)
        {
            var tp = ControlData.Parse(hrd.HostControlData);
            if (tp.KeyCheck == null)
            {
                throw new InvalidOperationException("Missing Key Index in HCD");
            }
            // A transaction key load updates and persists only the key check; the suffix and
            // counter stay as they are.
            _keyCheck = tp.KeyCheck;
            _lsh.StoreLaneConfigSetting(ConfigKey_keyCheck, _keyCheck);
        }

        public override string InteracSequenceNumber
        {
            get
            {
                // Four zeros, the suffix and the zero-padded counter: suffix "07" and counter 42
                // give "000007000042", where characters 6 to 11 are the counter.
                return "0000" + _tidsuffix + _trans_seqnum.ToString(TransCounterFormatString, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The current value of the transaction sequence number counter.</summary>
        public int InteracSeqNum
        {
            get
            {
                return _trans_seqnum;
            }
            set
            {
                SetInteracSeqNum(value);
            }
        }

        private void SetInteracSeqNum(int value)
        {
            // Assigns the counter as given and logs it; the next Interac BeforeAuthorize
            // increments this value and persists the result.
            _trans_seqnum = value;
            if (WillLog(MsrLogLevel.Debug3))
            {
                LogMessage(MsrLogLevel.Debug3, "Interac sequence number adjusted; new sequence number is {0} ({1})", InteracSeqNum, InteracSequenceNumber);
            }
        }

        /// <summary>
        /// Determines whether a follow-up message is needed
        /// </summary>
        public override bool IsFollowupRequired(PaymentState state, MsrOperationEventFields f) { return false; }


        public override object Ioctl(int code, object arg)
        {
            switch (code)
            {
                // Both pairs return the formatted sequence number; the second pair first sets the
                // counter when an int argument is given.
                case 131077:
                case 147460:
                    return this.InteracSequenceNumber;

                case 131078:
                case 163844:
                    // A non-int argument, including null, leaves the counter unchanged.
                    if (arg is int)
                    {
                        this.InteracSeqNum = (int)arg;
                    }
                    return this.InteracSequenceNumber;
            }
            // Unlisted codes go to the base implementation.
            return base.Ioctl(code, arg);
        }

        public override void OnBeforeMacCalculation(MsrOperationEventFields eventData, PaymentState bb)
        {
            // A Default account type becomes Checking on both the event fields and the payment
            // state, so the MAC processing code uses the checking form (002000, or 200020 for a
            // return).
            if (eventData.AccountType == AccountType.Default)
            {
                eventData.AccountType = bb.AccountType = AccountType.Checking;
            }
        }

        /// <summary>
        /// Parses and builds the host's comma-separated control strings, whose field 0 names the
        /// message type.
        /// </summary>
        protected internal class ControlData
        {
            public string KeyCheck;
            public string TidSuffix;
            public bool NewKeysNeeded;
            public string TraceNumber;

            private const int KQ_Field_DeviceSerialNumber = 2;

            private const int KP_Field_KeyIndex = 1;
            private const int KP_Field_TidSuffix = 2;
            private const int KP_Field_TraceNumber = 3;

            private const int TQ_Field_KeyIndex = 1;
            private const int TQ_Field_DeviceSerialNumber = 2;
            private const int TQ_Field_TraceNumber = 3;

            private const int TP_Field_KeyIndex = 1;
            private const int TP_Field_Unused2 = 2;
            private const int TP_Field_Unused3 = 3;
            private const int TP_Field_NewKeysNeeded = 4;

            private static readonly char[] comma_array = new char[] { ',' };

            private static void GetField(string[] bits, int index, ref string field)
            {
                // A missing or empty field leaves the target as it was, which for a new
                // ControlData is null.
                if (bits.Length > index && bits[index].Length > 0)
                {
                    field = bits[index];
                }
            }

            public static ControlData Parse(string s)
            {
                var cd = new ControlData();
                // Null or empty input gives every field null and NewKeysNeeded false, which
                // callers read as no data.
                if (String.IsNullOrEmpty(s))
                {
                    return cd;
                }
                // Example: "FDCH:KP,AB12,07,000007000001" gives KeyCheck "AB12", TidSuffix "07"
                // and TraceNumber "000007000001"; an unknown type in field 0 leaves the result
                // empty.
                var bits = s.Split(comma_array);
                switch (bits[0])
                {
                    case "FDCH:KP":
                        GetField(bits, KP_Field_KeyIndex, ref cd.KeyCheck);
                        GetField(bits, KP_Field_TidSuffix, ref cd.TidSuffix);
                        GetField(bits, KP_Field_TraceNumber, ref cd.TraceNumber);
                        break;
                    case "FDCH:TP":
                        GetField(bits, TP_Field_KeyIndex, ref cd.KeyCheck);
                        // Fields 2 and 3 are skipped; "FDCH:TP,AB12,,,1" sets KeyCheck to "AB12"
                        // and NewKeysNeeded to true.
                        if (bits.Length > TP_Field_NewKeysNeeded && bits[TP_Field_NewKeysNeeded] == "1")
                        {
                            cd.NewKeysNeeded = true;
                        }
                        break;
                }
                return cd;
            }

            public static string CreateKeyReqControlData(string deviceSerialNumber)
            {
                // Field 1 stays empty so the serial lands in field 2: serial "S1" gives
                // "FDCH:KQ,,S1".
                return "FDCH:KQ,," + deviceSerialNumber;
            }

            public static string CreateTransReqControlData(string keyIndex, string deviceSerialNumber)
            {
                // Key check in field 1 and serial in field 2; the trace-number field is not
                // written.
                return "FDCH:TQ," + keyIndex + "," + deviceSerialNumber;
            }
        }
    }
}
