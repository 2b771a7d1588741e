/*
 * Brings an attached payment terminal into a usable state, and reads and writes its settings over
 * a text protocol whose messages begin with a numeric header such as "61.". Replies are picked out
 * by a prefix test or a parser passed to SendMessageWaitReply or SendWaitAndParseMessage.
 * PreInitialize retries an offline request until a deadline. Initialize then sets the device
 * clock, reads fixed unit data, health stats, key status and many configuration values, and writes
 * two settings, storing the results in fields shared with the rest of the partial class.
 * LoadConfigSettings reads card-type, AID and chime configuration. The remaining helpers build
 * display-line, tender-amount, payment-type and transaction-mode commands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Logging;
using MsrLib.Rba;

namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IRbaDevice
    {
        #region Query device info/status

        // Reports fields separated by 1D
        public string GetFixedUnitData()
        {
            // Caches the payload of the first successful unit-data request in _fixedUnitData, so
            // later calls return it without talking to the device. A null reply goes to
            // ThrowLastError instead of being stored.
            if (_fixedUnitData == null)
            {
                string data = GetUnitData();
                if (data == null)
                {
                    ThrowLastError("GetUnitData");
                }
                _fixedUnitData = data;
            }
            return _fixedUnitData;
        }
        string GetUnitData()
        {
            const string MSG_HDR = "07.";
            // Sends the bare "07." header and accepts only a reply starting with "07.". A reply
            // holding just the header is treated like no reply and yields null. Otherwise the
            // header is stripped, so "07.abc" returns "abc".
            string reply = SendMessageWaitReply(MSG_HDR, DefaultTimeout,
                    s => (s.StartsWith(MSG_HDR)));
            if (reply != null && reply.Length > MSG_HDR.Length)
            {
                return reply.Substring(MSG_HDR.Length);
            }
            return null;
        }

        private string GetHealthStats()
        {
            const string MSG_HDR = "08.";
            // Sends "08.0" and returns the whole matching reply, header included; Initialize
            // strips the "08." itself before splitting the fields.
            return SendMessageWaitReply(MSG_HDR + '0', DefaultTimeout,
                    s => (s.StartsWith(MSG_HDR)));
        }
        #endregion

        #region Operation Management

        private bool SetOnline()
        {
            // When Initialize has flagged the device to emulate transaction mode, going online is
            // replaced by entering advertising mode, and that send result is returned instead.
            if (_fakeTransOnly)
            {
                // This is a bit of a hack, but since the 22.2 & 27.2 responses were originally designed for
                // the 750x, it makes sense to try and re-use it.
                return EnterAdvertisingMode();
            }
            const string MSG_HDR = "01.";
            const byte FIELD_CNT = 8;
            char[] fields = new char[FIELD_CNT];
            // Fills eight '0' characters, so the message sent is "01.00000000". Success only means
            // that some reply starting with "01." arrived before DefaultTimeout; its content is
            // not checked.
            for (int i = 0; i < FIELD_CNT; ++i )
            {
                fields[i] = '0';
            }

            string msg = MSG_HDR + new string(fields);
            return SendMessageWaitReply(msg, DefaultTimeout,
                s => (s.StartsWith(MSG_HDR))) != null;
        }

        public bool HardReset(bool clearDisplay)
        {
            // Both flags are changed before the message is sent, so they stay set even if the send
            // fails. No reply is awaited; the result is only whether "10.1" (clear display) or
            // "10.0" was sent.
            _state_saved = false;
            _ignoreOneReset = true;
            LogMessage(MsrLogLevel.Debug3, "Setting _ignoreOneReset = true");

            const string MSG_HDR = "10.";
            const int MSG_LEN = 4;
            StringBuilder sb = new StringBuilder(MSG_HDR, MSG_LEN);
            sb.Append(clearDisplay ? '1' : '0');
            return SendMessage(sb.ToString());
        }

        // Resets state/gets device online
        private bool ExitTransactionState()
        {
            // Each GotoIdleState overload funnels into the two-argument version, which calls
            // SetOperationComplete and returns true.
            return GotoIdleState(true, true);
        }
        // this is a convenience
        // resets state but does not put device online
        private bool GotoIdleState()
        {
            return GotoIdleState(true);
        }
        // this one is a convenience
        // resets state but does not put device online
        private bool GotoIdleState(bool honorOnDemandMode)
        {
            return GotoIdleState(honorOnDemandMode, true);
        }
        // resets state but does not put device online
        private bool GotoIdleState(bool honorOnDemandMode, bool restoreState)
        {
            SetOperationComplete();
            return true;
        }
        #endregion
        // advertising/screen mode management
        #region Advertising (and Screen) Mode

        public bool EnterAdvertisingMode()
        {
            const string MSG_HRD = "30.";
            // Sends only the "30." header with no count; this is also the path SetOnline takes for
            // devices emulating transaction mode.
            return SendMessage(MSG_HRD);
        }
        public bool EnterAdvertisingMode(int numAds)
        {
            const string MSG_HRD = "30.";
            string msg;
            // A zero or negative count sends the bare header. Otherwise the count is appended in
            // decimal, so 3 gives "30.3".
            if (numAds <= 0)
            {
                msg = MSG_HRD;
            }
            else
            {
                msg = MSG_HRD + numAds.ToString();
            }
            return SendMessage(msg);
        }

        #endregion

        private bool ParseApplicationIdMessage(string message, out string[] appid)
        {
            const string MSG_HDR = "22.";
            // Serves as the parser for GetApplicationId. The text after "22." is split on the
            // field separator, so "22.Name<FS>Version" yields {"Name","Version"}, which Initialize
            // reads as elements 0 and 1. Any other reply is rejected with a null array.
            if (message.StartsWith(MSG_HDR))
            {
                appid = message.Substring(MSG_HDR.Length).Split(FS_array);
                return true;
            }
            appid = null;
            return false;
        }
        private string[] GetApplicationId(int timeout)
        {
            string[] appid;
            // The boolean from the send-and-parse call is discarded; callers detect failure by a
            // null array.
            SendWaitAndParseMessage<string[]>("22.", timeout, ParseApplicationIdMessage, out appid);
            return appid;
        }

        WriteConfigResult WriteConfigSetting(RbaConfigParam paramId, string value, int timeoutMs)
        {
            // Capacity 5 covers the three-character "60." header plus the two separators between
            // group, index and value.
            if (value == null)
                throw new ArgumentNullException("value");
            if (paramId.GroupId == null || paramId.IndexId == null)
                throw new ArgumentException("paramId contains a null GroupId or IndexId!", "paramId");
            StringBuilder sb = new StringBuilder(5 + paramId.GroupId.Length
                        + paramId.IndexId.Length + value.Length);
            sb.Append("60.");
            sb.Append(paramId.GroupId);
            sb.Append(RbaField_Separator);
            sb.Append(paramId.IndexId);
            sb.Append(RbaField_Separator);
            sb.Append(value);
            // Each incoming line is checked by a new WriteConfigReplyMatcher that carries this
            // parameter and value, so the reply is matched against this particular write.
            TryParseFunc<WriteConfigResult> parser = (string s, out WriteConfigResult lineResult) =>
                {
                    return new WriteConfigReplyMatcher { owner = this, paramId = paramId, value = value }.TryParseReply(s, out lineResult);
                };
            WriteConfigResult result;
            // A false result from the send-and-parse call, from a send failure or from no matching
            // reply within timeoutMs, is reported as CommError rather than as a device status.
            if (!SendWaitAndParseMessage(sb.ToString(), timeoutMs, parser, out result))
            {
                result = WriteConfigResult.CommError;
            }
            return result;
        }

        static bool Is61Response(string s)
        {
            // This prefix test only checks the header, so any "61." reply ends the wait, whether
            // its status is good or not.
            return s.StartsWith("61.");
        }

        internal string[] GetConfigSettings(RbaConfigParam[] paramIds, int timeoutMs, bool throwOnError = true)
        {
            StringBuilder message = new StringBuilder("61.");
            // All parameters go out in one message. Each group and index pair is joined by the
            // field separator, with the list separator between pairs; two params give
            // "61.G1<sep>I1<list>G2<sep>I2".
            for (int i = 0; i < paramIds.Length; ++i)
            {
                if (i > 0)
                    message.Append(RbaField_ListSeparator);
                var paramId = paramIds[i];
                message.Append(paramId.GroupId).Append(RbaField_Separator).Append(paramId.IndexId);
            }
            string reply = SendMessageWaitReply(message.ToString(), timeoutMs, Is61Response);
            if (reply == null)
                ThrowLastError("GetConfigSettings");
            // The character right after "61." is the status, and only '2' is accepted. Any other
            // status throws or, with throwOnError false, is logged and returns an empty array.
            char status = reply[3];
            if (status != '2')
            {
                if (throwOnError)
                    throw new MsrLib.MsrFailureException("Get Configuration request returned status " + status);
                log.LogMessage(MsrLogLevel.Debug3, "Get Configuration request returned status " + status);
                return new string[0];
            }
            // The reply is split on the field separator into one entry per parameter. Each entry
            // is split on the group separator and its third piece (index 2) is kept, so the
            // returned array lines up with paramIds by position.
            string[] rawparams = reply.Split(FS_array);
            for (int i = 0; i < rawparams.Length; ++i)
            {
                string[] param = rawparams[i].Split(GS_array);
                rawparams[i] = param[2];
            }
            return rawparams;
        }

        private string GetConfigSetting(RbaConfigParam paramId, int timeoutMs)
        {
            if (paramId.GroupId == null || paramId.IndexId == null)
                throw new ArgumentException("paramId contains a null GroupId or IndexId!", "paramId");
            // Capacity 4 covers "61." plus the one separator between group and index.
            StringBuilder sb = new StringBuilder(4 + paramId.GroupId.Length + paramId.IndexId.Length);
            sb.Append("61.");
            sb.Append(paramId.GroupId);
            sb.Append(RbaField_Separator);
            sb.Append(paramId.IndexId);
            // Get the value for the selected paramId and parameter.
            TryParseFunc<string> parser = (string s, out string value) =>
                {
                    // The parser accepts only "61." replies whose character at index 3 is '2' and
                    // whose text after four characters splits on the group separator into at least
                    // three pieces; the third piece is the value. Any other reply leaves value
                    // null and keeps waiting.
                    value = null;
                    if (s.StartsWith("61."))
                    {
                        if (s[3] == '2')
                        {
                            string[] param = s.Substring(4).Split(GS_array);
                            if (param.Length >= 3)
                            {
                                value = param[2];
                                return true;
                            }
                        }
                    }
                    return false;
                };
            string result;
            // The boolean from SendWaitAndParseMessage is ignored, so a failure or timeout
            // surfaces as a null result, which ReadSetting turns into its default.
            SendWaitAndParseMessage(sb.ToString(), timeoutMs, parser, out result);
            return result;
        }

        // Gets a variable value from the RBA device.
        // Returns null if the variable could not be read.
        internal string GetVariable(string varId, int timeoutMs)
        {
            if (varId == null)
                throw new ArgumentNullException("varId");
            // The ID must be exactly six characters and follows "29.00", so "ABCDEF" becomes
            // "29.00ABCDEF", eleven characters in all.
            if (varId.Length != 6)
                throw new ArgumentException("Variable IDs must be exactly 6 characters long!", "varId");
            StringBuilder sb = new StringBuilder(9);
            sb.Append("29.00");
            sb.Append(varId);
            // Extract the variable value in response to the 29.0 message.
            // The current value of the desired variable.
            // COMMAND:  29.0 + [variable_id]
            // FORMAT:   29.0 + [variable_id] + 'GS' + [variable_value]
            TryParseFunc<string> parser = (string s, out string value) =>
                {
                    const string MSG_HDR = "29.0";
                    value = null;
                    if (s.StartsWith(MSG_HDR))
                    {
                        // After the "29.0" header is removed, the text is split on the group
                        // separator and the second piece is taken as the value. A reply without a
                        // group separator is rejected and leaves value null.
                        string[] parts = s.Substring(MSG_HDR.Length).Split(GS_array);
                        if (parts.Length > 1)
                        {
                            value = parts[1];
                            return true;
                        }
                    }
                    return false;
                };
            string val;
            SendWaitAndParseMessage(sb.ToString(), timeoutMs, parser, out val);
            // Null here means no matching reply arrived within timeoutMs or the send failed;
            // Initialize treats that as fatal for the key status variable.
            return val;
        }

        private void SetVariableCommon(StringBuilder sb, bool sendResponse, string varid)
        {
            sb.Append("28.");
            // Writes "28.", then '1' when a reply is wanted or '9' otherwise, then '0', then the
            // ID left-padded with zeros to six characters. With sendResponse true and "123" this
            // gives "28.10000123"; both callers reject IDs longer than six before this runs.
            sb.Append(sendResponse ? '1' : '9');
            sb.Append('0');
            if (varid.Length < 6)
            {
                sb.Append('0', 6 - varid.Length);
            }
            sb.Append(varid);
        }

        private bool SetVariable(bool sendResponse, string varid, string value)
        {
            if (varid.Length > 6)
                throw new System.InvalidOperationException("variable IDs must not exceed 6 characters");
            // A null value is sent as empty rather than rejected, so only the header and variable
            // ID are written.
            if (value == null)
                value = string.Empty;
            StringBuilder sb = new StringBuilder(UNIT_DATA_BATTERY_LEVEL + value.Length);
            SetVariableCommon(sb, sendResponse, varid);
            sb.Append(value);
            // With a reply requested, any "28." reply ends the wait, but only one starting with
            // "28.2" counts as success; an empty or missing reply returns false. Without a reply,
            // success only means the message was sent.
            if (sendResponse)
            {
                string response = SendMessageWaitReply(sb.ToString(), DefaultTimeout,
                        s => (s.StartsWith("28.")));
                if (string.IsNullOrEmpty(response))
                    return false;
                return (response.StartsWith("28.2"));
            }
            return SendMessage(sb.ToString());
        }

        private bool SetVariable(bool sendResponse, string varid, IFormatProvider fmt, string format, params object[] args)
        {
            if (varid.Length > 6)
                throw new System.InvalidOperationException("variable IDs must not exceed 6 characters");
            StringBuilder sb = new StringBuilder(UNIT_DATA_BATTERY_LEVEL + format.Length);
            SetVariableCommon(sb, sendResponse, varid);
            // The value is formatted with the given provider straight into the message. This
            // overload never waits for a reply, whatever sendResponse is, and returns the
            // SendMessage result.
            sb.AppendFormat(fmt, format, args);
            return SendMessage(sb.ToString());
        }

        private static bool Is34Response(string msg)
        {
            return msg.StartsWith("34.");
        }

        private string Send34Message(string arg)
        {
            // composite operation
            const string MSG_HRD = "34.";
            // Returns the reply with its "34." header removed, or null when no "34." reply arrives
            // within DefaultTimeout.
            string cmd = MSG_HRD + arg;
            string res = SendMessageWaitReply(cmd, DefaultTimeout, Is34Response);
            if (res == null)
            {
                return null;
            }
            if (!res.StartsWith(MSG_HRD))
            {
                return null;
            }
            return res.Substring(MSG_HRD.Length);
        }

        /// <summary>
        /// This method gets called by Initialize, each time it is called.
        /// Plugins should override this and bullet-proof the connection, if and as necessary.
        /// For instance, maybe put the device in BOOT mode, or ensure that it's online, or etc.
        /// Throws an exception of performing this step fails.
        /// If there are no needed actions, just use the default implementation.
        /// </summary>
        public override void PreInitialize()
        {
            log.LogMessage(MsrLogLevel.Debug1, "Trying to attach to RBA device: {0}", DevicePath);
            // The deadline is tested as a difference from TickCount. With the default unchecked
            // int arithmetic this stays correct when TickCount wraps past Int32.MaxValue.
            int stop_after = System.Environment.TickCount + InitialTimeout;
            bool is_online = false;
            while (!is_online && stop_after - System.Environment.TickCount > 0)
            {
                // The loop ends as soon as SetOffline returns true; only timeouts and invalid
                // responses lead to another attempt.
                is_online = SetOffline();
                if (!is_online)
                {
                    // Keep retrying on a timeout or an invalid response; any other error ends the attempt.
                    if (LastError != (int)ErrorCode.Timeout &&
                        LastError != (int)ErrorCode.InvalidResponse)
                        break;
                }
            }
            // Reaching this point with is_online false means either the deadline passed or a
            // non-retryable error stopped the loop; both report the last error code through
            // ThrowLastError.
            if (!is_online)
            {
                log.LogMessage(MsrLogLevel.Error, "PreInitialize(): Device did not respond to initial 'Offline' request (00.0000)");
                ThrowLastError("SetOffline");
            }
        }

        private string ReadSetting(string paramDesc, RbaConfigParam paramId, string defaultValue)
        {
            // A null from GetConfigSetting, whether from a timeout, a send failure or a non-'2'
            // status, is replaced by defaultValue after a warning. With a null default the caller
            // gets null back.
            string ret = GetConfigSetting(paramId, DefaultTimeout);
            if (ret == null)
            {
                string logMessage = (defaultValue != null) ? "Error reading {0} setting ({1}), using '{2}'" : "Error reading {0} setting ({1})";
                log.LogMessage(MsrLogLevel.Warning, logMessage, paramDesc, paramId, defaultValue);
                return defaultValue;
            }
            return ret;
        }

        private void SetCurrentDateTime()
        {
            // The five-second look-ahead catches midnight falling while the variables are written.
            // At 23:59:57, adding 5 seconds reaches the next day, so the three-write sequence is
            // used.
            DateTime dt = DateTime.Now;
            // Theoretically, its possible to get the date only once a day and then continually do Set Variable for LocalTime.  That seems unnecessary especially 
            // when MMddyy and yyMMdd are very close to each other.
            if (dt.Date != dt.AddSeconds(5d).Date)
            {
                // Work around for bug on 7x24 where LocalClock is not getting set with just one SetVariable for LocalTime which contains time only.
                // Setting Date and then setting time fixes the issue.
                SetVariable(RequiresSetVariableResponse, RbaVar_LocalTime, "000000");
                SetVariable(RequiresSetVariableResponse, RbaVar_LocalDate, dt.ToString("MMddyy"));
                // Date and time both come from the single dt snapshot, so they agree even if the
                // clock moves on between writes.
                SetVariable(RequiresSetVariableResponse, RbaVar_LocalTime, dt.ToString("HHmmss"));
            }
            else
            {
                // This is for everything else where just updating the var gives me the result I am looking for.
                SetVariable(RequiresSetVariableResponse, RbaVar_LocalTime, dt.ToString("HHmmss"));
                // Outside the midnight window, time is written before date; the results of these
                // SetVariable calls are not checked.
                SetVariable(RequiresSetVariableResponse, RbaVar_LocalDate, dt.ToString("MMddyy"));
            }
        }

        /// <summary>
        /// Developer can use this to configure device.
        /// </summary>
        /// <param name="laneOpen"></param>
        public override void Initialize(bool laneOpen)
        {
            log.LogMessage(MsrLogLevel.Debug1, "Performing main initialization of RBA device; laneOpen = {0}", laneOpen);

            // Set time and date
            SetCurrentDateTime();

            // The fixed unit data is split on the field separator and read by position: index 8 is
            // the version string and index 1 the product code. Fewer than nine fields would throw
            // IndexOutOfRangeException.
            string[] fixedunitdata = GetFixedUnitData().Split(FS_array);
            string rbaver = fixedunitdata[8];
            // The compat flags depend on the version string and _requiresSlowFileWrite;
            // SetTransactionMode later tests them.
            _compatFlags = GetCompatFlags(rbaver, _requiresSlowFileWrite);
            log.LogMessage(MsrLogLevel.Verbose, "RBA version: {0} Compat flags: {1}", rbaver, _compatFlags);

            rbacfg_default_language = GetConfigSetting(RbaConfig_DefaultLanguage, DefaultTimeout);
            // The default language read from the device is copied into both the default and the
            // current language variables. A failed read passes null, which SetVariable sends as an
            // empty value.
            SetVariable(RequiresSetVariableResponse, RbaVar_DefaultLanguage, rbacfg_default_language);
            SetVariable(RequiresSetVariableResponse, RbaVar_CurrentLanguage, rbacfg_default_language);

            // The ordinal comparison orders strings by character codes from the left, so "2010"
            // against "1900" is decided by '2' > '1'.
            _quickChipCapable = System.StringComparer.Ordinal.Compare(rbaver, "1900") >= 0;

            string productCode = fixedunitdata[1];
            // Only this exact, case-sensitive product code turns on _fakeTransOnly, which
            // SetOnline checks.
            if (productCode == "iUC285")
            {
                _fakeTransOnly = true;
                log.LogMessage(MsrLogLevel.Verbose, "Device is {0}, will emulate transaction mode", productCode);
            }
            string health_stats_data = GetHealthStats();
            if (health_stats_data == null)
            {
                ThrowLastError("GetHealthStats");
                return;
            }
            // The "08." header is stripped before splitting, so field indexes such as
            // HealthStats_PenStatus_Idx count from the first data field.
            health_stats_data = health_stats_data.Substring("08.".Length);
            string[] fields = health_stats_data.Split(FS_array);
            // Any pen status other than the unsupported marker, including an unexpected value,
            // marks the device as signature-capable.
            if (fields[HealthStats_PenStatus_Idx] != HealthStatus_PenStatus_Unsupported)
            {
                // This is sigcap-capable device
                log.LogMessage(MsrLogLevel.Verbose, "Device appears to be sigcap-enabled.");
                _sigcapEnabled = true;
            }

            // Reset to false here; the key-status loop below turns it back on only for a KSN_0 or
            // KCV_M0 line.
            _hasPinKey = false;

            // Fetch term-pin KSN & KCV for EFT-P networks
            string msrconfig_keyid = GetVariable(RbaVar_SmidStatus, DefaultTimeout);
            if (msrconfig_keyid == null)
                ThrowLastError("GetVariable(RbaVar_SmidStatus)");
            log.LogMessage(MsrLogLevel.Debug3, "SMID status: {0}", msrconfig_keyid);
            int smidmask = 0;
            // Each newline-separated line is tested against the prefixes in order and the first
            // match decides, so one line takes at most one branch.
            foreach (string line in msrconfig_keyid.Split('\n'))
            {
                if (line.StartsWith("KSN_4", StringComparison.OrdinalIgnoreCase))
                {
                    _hasOnguardKey = true;
                }
                else if (line.StartsWith("KSN_0", StringComparison.OrdinalIgnoreCase))
                {
                    _hasPinKey = true;
                }
                else if (line.StartsWith("KSN_1", StringComparison.OrdinalIgnoreCase))
                {
                    _hasAmexPinKey = true;
                }
                else if (StartsWith(line, "KCV_M") && line.Length > 5)
                {
                    // The character after "KCV_M" becomes a bit index: "KCV_M1" gives idx 1 and
                    // sets bit value 2 in smidmask, while idx 0 also counts as a PIN key.
                    int idx = line[5] - '0';
                    smidmask |= (1 << idx);
                    if (idx == 0)
                    {
                        _hasPinKey = true;
                    }
                }
            }
            if (!_hasOnguardKey)
            {
                log.LogMessage(MsrLogLevel.Warning, "Attached device does not have an OnGuard key injected");
            }
            // Bits 0 and 1 must both be set, meaning the status included both a KCV_M0 and a
            // KCV_M1 line.
            if ((smidmask & 3) == 3)
            {
                log.LogMessage(MsrLogLevel.Information, "Attached device has master keys");
                _have_interac_keys = true;
            }

            string msrconfig_save_state_on_20x = ReadSetting("SaveStateOn20x", RbaConfig_SaveStateOn20x, "0");
            if (msrconfig_save_state_on_20x == null)
                ThrowLastError("ReadSetting(SaveStateOn20x)");
            // Only the exact string "1" enables this; "0", any other value and the default all
            // leave it false.
            rbacfg_SaveStateOn20x = (msrconfig_save_state_on_20x == "1");
            log.LogMessage(MsrLogLevel.Debug3, "Save state on 20.x: {0} ({1})", msrconfig_save_state_on_20x, rbacfg_SaveStateOn20x);

            string msrconfig_AuthCompleteFormTimer = ReadSetting("AuthCompleteFormTimer", RbaConfig_AuthCompleteFormTimer, "25");
            if (msrconfig_AuthCompleteFormTimer == null)
                ThrowLastError("ReadSetting(AuthCompleteFormTimer)");
            // Int32.Parse throws FormatException if the device returns a non-numeric value; a
            // failed read parses the default "25".
            rbacfg_AuthCompleteFormTimer = Int32.Parse(msrconfig_AuthCompleteFormTimer);

            string msrconfig_AlternateOnDemandMode = ReadSetting("AlternateOnDemandMode", RbaConfig_AlternateOnDemandMode, "0");
            if (msrconfig_AlternateOnDemandMode == null)
                ThrowLastError("ReadSetting(AlternateOnDemandMode)");
            rbacfg_AlternateOnDemandMode = (msrconfig_AlternateOnDemandMode == "1");
            log.LogMessage(MsrLogLevel.Debug3, "Alternate on-demand mode: {0} ({1})", msrconfig_AlternateOnDemandMode, rbacfg_AlternateOnDemandMode);

            string rbacfg_post_transaction_behavior_str = ReadSetting("PostTransactionBehavior", RbaConfig_PostTransactionBehavior, "0");
            if (rbacfg_post_transaction_behavior_str == null)
                ThrowLastError("ReadSetting(PostTransactionBehavior)");
            int ptb_val = Int32.Parse(rbacfg_post_transaction_behavior_str);
            // The parsed number is cast to PostTransactionBehavior without a range check, so a
            // number with no named member is stored as it is.
            rbacfg_PostTransactionBehavior = (PostTransactionBehavior)ptb_val;
            log.LogMessage(MsrLogLevel.Debug3, "Post-transaction behavior: {0} ({1})", rbacfg_post_transaction_behavior_str, rbacfg_PostTransactionBehavior);

            string msrconfig_SpinTheBin = ReadSetting("SpinTheBinMode", RbaConfig_SpinTheBin, "0");
            if (msrconfig_SpinTheBin == null)
                ThrowLastError(@"ReadSetting(SpinTheBinMode)");
            // Any value other than "0" counts as enabled here, unlike the settings above that need
            // exactly "1".
            rbacfg_spinTheBinEnabled = msrconfig_SpinTheBin != "0";
            log.LogMessage(MsrLogLevel.Debug3, "Spin-The-BIN mode: {0} (Enabled = {1})", msrconfig_SpinTheBin, rbacfg_spinTheBinEnabled);

            // Turn on support for issuing PIN entry from 20.30
            WriteConfigResult result = WriteConfigSetting(RbaConfig_Version23xReply, "1", DefaultTimeout);
            // Both writes must report Success. Any other WriteConfigResult, including CommError,
            // is logged and goes to ThrowLastError, so Initialize stops before later settings are
            // read.
            if (result != WriteConfigResult.Success)
            {
                log.LogMessage(MsrLogLevel.Error, "Initialize(): WriteConfigSetting(Version23xReply) failed: {0}!", result);
                ThrowLastError("WriteConfigSetting(Version23xReply)");
            }

            result = WriteConfigSetting(RbaConfig_ResetResponse, "1", DefaultTimeout);
            if (result != WriteConfigResult.Success)
            {
                log.LogMessage(MsrLogLevel.Error, "Initialize(): WriteConfigSetting(RbaConfig_ResetResponse) failed: {0}!", result);
                ThrowLastError("WriteConfigSetting(RbaConfig_ResetResponse)");
            }

            string kludgeconfig = ReadSetting("EnableKludges", RbaConfig_EnableKludges, "0");
            // Trimming first means a whitespace-only value leaves _kludges as it was; otherwise
            // the number is parsed and cast to the KludgeOptions flags.
            kludgeconfig = kludgeconfig.Trim();
            if (kludgeconfig.Length > 0)
            {
                _kludges = (KludgeOptions)Int32.Parse(kludgeconfig);
            }
            log.LogMessage(MsrLogLevel.Information, "Initialize(): Enabled kludges: {0}", _kludges);

            // See if clear PANs are allowed, get the keyid (someday supporting expiration?  if
            // we wanted to, we could do it ourselves...)
            keyId = GetConfigSetting(RbaConfig_TransArmorKeyId, DefaultTimeout);
            // GetConfigSetting has no default, unlike ReadSetting, so a failed read of this key ID
            // ends initialization.
            if (keyId == null)
            {
                log.LogMessage(MsrLogLevel.Error, "Initialize(): GetVariable(TransArmorKeyId) failed or timed out!");
                ThrowLastError("GetVariable(TransArmorKeyId)");
            }
            log.LogMessage(MsrLogLevel.Information, "key ID is {0}", keyId);

            // Sanity check
            string[] appname = GetApplicationId(DefaultTimeout);
            // The reply must hold at least two fields, because the name and version are read as
            // elements 0 and 1 below.
            if (appname == null)
            {
                log.LogMessage(MsrLogLevel.Error, "Initialize(): Application ID Request failed or timed out!");
                ThrowLastError("GetApplicationId");
            }
            log.LogMessage(MsrLogLevel.Information, "Application ID: Name={0} Version={1}", appname[0], appname[1]);

            // Turn on contactless
            _clessMode = ReadSetting("ContactlessMode", RbaConfig_ContactlessMode, "0");
            // This way (a), I remember the original state to be restored afterward, and (b), I can use the non-null
            // value to indicate the need to restore it...
            if (_clessMode == string.Empty || _clessMode == "0")
                _clessMode = null;
            // _restoreClessMode is set only when _clessMode kept a value other than empty or "0".
            if (_clessMode != null)
                _restoreClessMode = true;

            // Check if we're in a Canadian debit region and have Interac enabled - if so, we need to add that
            // prompt (and the different type of mechanism used) to our lists.  Note that this should only
            // be done if the TerminalCountry is Canada, not merely "non-US" - other providers do support counties
            // other than the US, but Interac is the ONLY one we support other than the US.
            if (ReadSetting("TerminalCountry", RbaConfig_TerminalCountry, "0") == "1" &&
                ReadSetting("InteracEnabled", RbaConfig_InteracEnabled, "0") == "1")
            {
                // Reached only when both settings read as exactly "1". The && skips the second
                // read when the country setting is not "1".
                rbacfg_interac_enabled = true;
                log.LogMessage(MsrLogLevel.Verbose, "Interac (Canadian debit) enabled");
            }

            _restorePrompts.Add("311");

            // In older devices, there was a problem with setting this to the defaults, and so we left the EMV settings
            // default.  Now that the CXB3550501 devices and later have it and support it properly, we can select
            // the tags from EMV settings in our AuthorizationRequests and it's basically required...
            string emvcfg_emv_enabled = ReadSetting("EmvEnabled", RbaConfig_EmvEnabled, "");
            log.LogMessage(MsrLogLevel.Information, "EMV transactions supported: {0}", emvcfg_emv_enabled);
            // With a default of "", a failed read leaves EMV disabled, since only the exact "1"
            // enables it.
            _emvEnabled = (emvcfg_emv_enabled == "1");

            SetupInteracSupport();

            // Set lane open and restore original prompts
            SetLaneOpen(laneOpen);
            UndoTemporaryChanges();

            // Set only if every call above returned without throwing, including the lane and
            // prompt restore steps.
            _initialized = true;
        }

        private void CheckNonCreditEnabled()
        {
            rbacfg_non_credit_enabled = false;
            
            // Starts at 'A' when a PIN key is present and at 'E' otherwise, skipping 'B' and 'F'.
            // 'G' passes the switch but is excluded below, so with a PIN key 'A', 'C', 'D', 'E'
            // and 'H' are checked, and without one only 'E' and 'H'.
            for (char c = (_hasPinKey ? 'A' : 'E'); c <= 'H'; c++)
            {
                switch (c)
                {
                    case 'B':   continue;
                    case 'F':   continue;
                }
                // Only the first character of each GetCardsDatConfig result is tested against '1'.
                if (c != 'G' && GetCardsDatConfig(c)[0] == '1')
                {
                    // 'E' sets rbacfg_gc_enabled and, falling into the else below, also counts as
                    // non-credit. 'H' only copies _hasAmexPinKey into
                    // rbacfg_use_alternate_amex_pin.
                    if (c == 'E')
                    {
                        rbacfg_gc_enabled = true;
                    }
                    if (c == 'H')
                    {
                        rbacfg_use_alternate_amex_pin = _hasAmexPinKey;
                    }
                    else
                    {
                        rbacfg_non_credit_enabled = true;
                    }
                }
            }
        }

        void LoadConfigSettings()
        {
            string binmap = ReadSetting("CardTypeMap", RbaConfig_CardTypeMap, "");
            binmap = binmap.Trim();
            log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): Card type map: {0}", binmap);
            // The trimmed map string, empty after a failed read, is handed to RbaBinMap.
            // CheckNonCreditEnabled then runs using the key flags Initialize set.
            _binMap = new RbaBinMap(binmap);
            CheckNonCreditEnabled();
            LogMessage(MsrLogLevel.Verbose, "Non-credit card type enabled? {0}", rbacfg_non_credit_enabled.ToString());
            LogMessage(MsrLogLevel.Verbose, "GC enabled? {0}", rbacfg_gc_enabled.ToString());
            LogMessage(MsrLogLevel.Verbose, "Amex alternate PIN enabled? {0}", rbacfg_use_alternate_amex_pin.ToString());

            string online_pin_as_debit = ReadSetting("EmvOnlinePinAsDebit", RbaConfig_EmvOnlinePinAsDebit, "");
            // An empty result, from a failed read or an empty setting, leaves
            // rbacfg_online_pin_as_debit as it was; otherwise only "1" enables it.
            if (!String.IsNullOrEmpty(online_pin_as_debit))
            {
                rbacfg_online_pin_as_debit = (online_pin_as_debit == "1");
                log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): EMV Online PIN as Debit = {0}", rbacfg_online_pin_as_debit);
            }

            rbacfg_debit_type_aids = ReadSetting("EmvDebitAidList", RbaConfig_EmvDebitAidList, "");
            log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): Debit-type AIDs = {0}", rbacfg_debit_type_aids);

            rbacfg_quickchip_aids = ReadSetting("EmvQuickChipAidList", RbaConfig_EmvQuickChipAidList, "");
            // A single space is treated like an empty list; in both cases the field becomes null.
            if (!String.IsNullOrEmpty(rbacfg_quickchip_aids) && rbacfg_quickchip_aids != " ")
            {
                log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): QuickChip-allowed AIDs = {0}", rbacfg_quickchip_aids);
            }
            else
            {
                rbacfg_quickchip_aids = null;
                log.LogMessage(MsrLogLevel.Information, "LoadConfigSettings(): No QuickChip-allowed AIDs.  Disabling QuickChip.");
            }

            // Each of these three readers resets or refills its own field or collection.
            ReadAidAutoSelectionConfig();
            ReadMultiSensoryChimeConfigurations();
            ReadEmvAidConfigurations();
        }

        private void ReadAidAutoSelectionConfig()
        {
            // First determine if AID auto selection is enabled
            _externalAidSelector = null;
            // The selector was cleared just above, so every early return below leaves external
            // selection off.
            string externalAidSelectionSetting = ReadSetting("AllowExternalAidSelection", RbaConfig_AllowExternaAidSelection, String.Empty);
            if (externalAidSelectionSetting != "1")
            {
                log.LogMessage(MsrLogLevel.Information, "External AID selection is not enabled");
                return;
            }
            log.LogMessage(MsrLogLevel.Information, "External AID selection is enabled, retrieving AID Auto Selection List");
            string aidAutoSelectionConfig = ReadSetting("AidAutoSelectionList", RbaConfig_AidAutoSelectionList, String.Empty);
            if (aidAutoSelectionConfig == String.Empty)
            {
                log.LogMessage(MsrLogLevel.Information, "Could not retrieve AID Auto Selection List configuration");
                return;
            }
            // The value must contain exactly one ':', which splits it into a version and a
            // ';'-separated entry list. "01:A;B;" gives version "01" and entries "A" and "B", and
            // the empty piece after the last ';' is dropped.
            string[] f = aidAutoSelectionConfig.Split(':');
            if (f.Length == 2)
            {
                var version = f[0] ?? String.Empty;
                List<string> aidEntries = new List<string>();
                f = f[1].Split(';');
                foreach (string e in f)
                {
                    if (e != String.Empty)
                    {
                        aidEntries.Add(e);
                    }
                }
                if (aidEntries.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("AID Auto Selection List Version {0}: {1} entries", version, aidEntries.Count);
                    foreach (string s in aidEntries)
                    {
                        sb.AppendLine().Append(s);
                    }
                    log.LogMessage(MsrLogLevel.Information, sb.ToString());
                    // The selector is created only when at least one non-empty entry was found.
                    _externalAidSelector = new ExternalAidSelector(version, aidEntries);
                }
                else
                {
                    log.LogMessage(MsrLogLevel.Information, "Warning: AID Auto Selection List does not contain any entries. AID auto selection is disabled.");
                }
            }
            else
            {
                log.LogMessage(MsrLogLevel.Information, "Error: Malformed AID Auto Selection configuration. AID auto selection is disabled.");
            }
        }

        private void ReadMultiSensoryChimeConfigurations()
        {
            // First clear the current configuration
            _multiSensoryChimeConfiguration.Clear();

            // The map was cleared just above, so an empty or whitespace-only setting leaves no
            // entries, and brands missing from a new setting lose their earlier ones.
            string configStr = ReadSetting("MultiChimeSettings", RbaConfig_MultiSensoryChimeSettings, String.Empty).Trim();
            if (configStr == String.Empty)
            {
                log.LogMessage(MsrLogLevel.Information, "Multi-chime support is disabled");
                return;
            }
            // Entries are ';'-separated "brand,time" pairs, such as "V,1500;M,2000". A fragment
            // that doesn't split into exactly two parts on ',' is logged and skipped.
            string[] configFragments = configStr.Split(';');
            foreach (string configFragment in configFragments)
            {
                string[] f = configFragment.Split(',');
                if (f.Length == 2)
                {
                    CardBrand brand;
                    string formId;

                    switch(f[0])
                    {
                        case "V":
                            brand = CardBrand.Visa;
                            formId = VisaMultiSensoryForm;
                            break;
                        case "M":
                            brand = CardBrand.MasterCard;
                            formId = MasterCardMultiSensoryForm;
                            break;
                        case "H":
                            brand = CardBrand.AmericanExpress;
                            formId = AmexMultiSensoryForm;
                            break;
                        case "D":
                            brand = CardBrand.Discover;
                            formId = DiscoverMultiSensoryForm;
                            break;
                        case "J":
                            LogMessage(MsrLogLevel.Warning, "JCB multi-sensory form support not yet implemented");
                            continue;
                        case "U":
                            LogMessage(MsrLogLevel.Warning, "China Union Pay multi-sensory form support not yet implemented");
                            continue;
                        case "I":
                            LogMessage(MsrLogLevel.Warning, "Interac multi-sensory form support not yet implemented");
                            continue;
                        default:
                            LogMessage(MsrLogLevel.Error, "Error: Unknown card brand code: {0}", f[0]);
                            continue;
                    }
                    int displayTime;
                    // The time must parse as an integer, milliseconds according to the log text. A
                    // fragment with an unparsable time is dropped.
                    if (!Int32.TryParse(f[1], out displayTime))
                    {
                        LogMessage(MsrLogLevel.Error, "Error: display time must be an integer value: [{0}]", f[1]);
                    }
                    else
                    {
                        if (displayTime < 0)
                        {
                            LogMessage(MsrLogLevel.Error, "Error: Multi-sensory chime display time must be greater than zero: {0}", displayTime);
                        }
                        LogMessage(MsrLogLevel.Debug4, "Adding multi-sensory chime configuration: Brand: {0}: Form: {1} Display time: {2} mS", brand, formId, displayTime);
                        // The dictionary indexer overwrites, so when a brand appears twice the
                        // later fragment wins.
                        _multiSensoryChimeConfiguration[brand] = new RbaLib.Upp.MultiSensoryChimeConfiguration(formId, displayTime);
                    }
                }
                else
                {
                    LogMessage(MsrLogLevel.Warning, "Warning: Invalid multi-sensory chime settings entry: [{0}]", configFragment);
                }
            }
        }

        private void ReadEmvAidConfigurations()
        {
            List<RbaConfigParam> aidConfigParamIds = new List<RbaConfigParam>();
            // Builds one parameter per index from 1 to KEY_LENGTH_SINGLE in group
            // RbaPrompt_Approved, so that a single request reads them all.
            for (int i = 1; i <= KEY_LENGTH_SINGLE; ++i)
            {
                aidConfigParamIds.Add(new RbaConfigParam(RbaPrompt_Approved, i));
            }

            // Uses the default throwOnError, so a non-'2' status throws out of LoadConfigSettings.
            var configs = GetConfigSettings(aidConfigParamIds.ToArray(), DefaultTimeout);
            foreach (var config in configs)
            {
                if (!String.IsNullOrEmpty(config))
                {
                    // Empty slots and entries that EmvAidConfiguration.Parse returns null for are
                    // skipped. A repeated AID overwrites its earlier configuration and is passed
                    // to the brand map again.
                    var aidConfig = RbaLib.Upp.Emv.EmvAidConfiguration.Parse(config);
                    if (aidConfig != null)
                    {
                        _emvAidConfigurations[aidConfig.AID] = aidConfig;
                        _emvAidBrandMap.AddAidBrandEntry(aidConfig.AID, aidConfig.CardBrand);
                    }
                }
            }
        }

        #region Command Generators
        string BuildUpdateFormElementsCommand(params FormParameter[] newParameters)
        {
            // ModifiedTextElements is updated here as the command text is built, before the caller
            // sends anything.
            ModifiedTextElements.Update(newParameters);
            StringBuilder sb = new StringBuilder("70.");
            // Parameters follow the "70." header, joined with the list separator and each rendered
            // by its ToString. Two parameters give "70.p1<list>p2"; none give just "70.".
            for (int i = 0; i < newParameters.Length; ++i)
            {
                if (i > 0)
                    sb.Append(RbaField_ListSeparator);
                sb.Append(newParameters[i].ToString());
            }
            return sb.ToString();
        }

        private bool SetSubtotal(decimal? amt)
        {
            string subtotal;
            // A null amount writes blank_line. Otherwise the label plus the currency value
            // right-aligned in 10 characters makes a line of at least 20 characters, with the
            // symbol taken from the current culture.
            if (amt == null)
                subtotal = blank_line;
            else
                subtotal = string.Format("Subtotal: {0,10:C}", amt);
            return SetVariable(RequiresSetVariableResponse, RbaVar_DisplayLine1, subtotal);
        }

        private bool SetDiscountAmount(decimal? amt)
        {
            string discount;
            if (amt == null)
                discount = blank_line;
            else
                discount = string.Format("Discount: {0,10:C}", amt);
            return SetVariable(RequiresSetVariableResponse, RbaVar_DisplayLine2, discount);
        }

        private bool SetTaxAmount(decimal? amt)
        {
            string tax;
            if (amt == null)
                tax = blank_line;
            else
                tax = string.Format("Tax: {0,15:C}", amt);
            // The widths are paired so each line is at least 20 characters: "Tax: " is 5 plus 15,
            // just as "Total Due: " is 11 plus 9. Values wider than the alignment are not
            // truncated.
            return SetVariable(RequiresSetVariableResponse, RbaVar_DisplayLine3, tax);
        }

        private bool SetTotalDue(decimal? amt)
        {
            string totaldue;
            if (amt == null)
                totaldue = blank_line;
            else
                totaldue = string.Format("Total Due: {0,9:C}", amt);
            return SetVariable(RequiresSetVariableResponse, RbaVar_DisplayLine4, totaldue);
        }

        int GetTenderAmountCents()
        {
            // Number of digits is specified as part of the protocol
            // Format is defined in the protocol
            // Format must be UINTEGER
            decimal amt = tender_amt;
            if (tip_amt != null)
            {
                amt += tip_amt.Value;
            }
            if (cashback_amt != null)
            {
                amt += cashback_amt.Value;
            }
            amt *= 100;
            return (int)amt;
        }

        private bool SendTenderAmount()
        {
            int cents = GetTenderAmountCents();
            StringBuilder sb = new StringBuilder(UNIT_DATA_EFTP_VERSION);
            // The message is "13." followed by the cents in decimal with no padding, so 1434 gives
            // "13.1434".
            sb.Append("13.");
            sb.Append(cents);
            return SendMessage(sb.ToString());
        }

        private bool SetPaymentType(char paymentTypeChar, bool forced)
        {
            StringBuilder sb = new StringBuilder(5);
            // Builds "04." plus '1' or '0' for forced, plus the type character, so forced 'B'
            // gives "04.1B". Any reply starting with "04." counts as success.
            sb.Append("04.").Append(forced ? '1' : '0').Append(paymentTypeChar);
            return (SendMessageWaitReply(sb.ToString(), DefaultTimeout,
                        s => (s.StartsWith("04.")))
                    != null);
        }
        private bool SetTenderAmount(decimal amt)
        {
            // Only stores the amount for GetTenderAmountCents; nothing is sent to the device here.
            tender_amt = amt;
            return true;
        }
        private bool SetTransactionMode(PaymentMode mode)
        {
            // Unspecified sends nothing and reports success. Purchase sends "14.01", or nothing
            // when _compatFlags holds Suppress1401. Return sends "14.03", and any other mode is
            // logged and returns false.
            switch (mode)
            {
                case PaymentMode.Unspecified:
                    // This is unspecified right now because then we know later to send 14.1 if Purchase or Authorization.
                    log.LogMessage(MsrLogLevel.Verbose, "Not setting transaction mode yet");
                    return true;
                case PaymentMode.Purchase:
                    if ((_compatFlags & RbaMsrDevice.CompatFlags.Suppress1401) != 0)
                    {
                        //because it seems SetTransactionMode(PaymentMode.Purchase) doesn't have any effect for 77xx
                        return true;
                    }
                    return SendMessage("14.01");
                case PaymentMode.Return:
                    return SendMessage("14.03");
                default:
                    log.LogMessage(MsrLogLevel.Error, "Asked to set transaction mode to unknown/unsupported value: " + mode.ToString());
                    return false;
            }
        }
#endregion
    }
}
