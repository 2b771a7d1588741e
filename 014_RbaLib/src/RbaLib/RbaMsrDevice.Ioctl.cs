/*
 * Gathers configuration and diagnostic attributes from the device, handles lane open and close,
 * drives forms, receipt lines and signature prompts, hooks into key exchange, and routes numeric
 * Ioctl codes to helpers. Most operations build a text command made of a numeric prefix and a
 * period, send it with SendMessage or SendMessageWaitReply, and turn a failed send into an
 * exception through ThrowLastError. GatherAllSettings fixes the order of the configuration
 * parameters, and callers pair the device's replies with that same order by index;
 * additional_filenames holds indexes of entries whose values are file names. State carried between
 * calls includes the file-info cache, the P2PE-enabled flag, the selected language, the
 * saved-state flag and the card-read skip fields guarded by _cre_skip_lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using MsrLib.Util;

namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IRbaDevice
    {
        /// <summary>
        /// Builds one Configuration attribute per setting. The version read from the health data
        /// decides which parameters are requested, and reply n is paired with cfg_list[n], so the
        /// list order must not change between building and reading.
        /// </summary>
        internal MsrLib.MsrDeviceAttribute[] GetAllSettings()
        {

            string[] healthData = GetHealthData();
            // The version is compared as a string below. For example, "2100".CompareTo("2100") is
            // 0, so a device reporting exactly that version gets the extra parameter.
            string cdfVersion = healthData[HealthStats_RbaVersion_Idx];


            List<int> additional_filenames;
            List<RbaConfigParam> cfg_list;

            GatherAllSettings(out cfg_list, cdfVersion, out additional_filenames);

            // We only include options which are valid for either
            // both versions, or greater than 1500, 

            cfg_list.Add(RbaConfig_DefaultLanguage);
            cfg_list.Add(RbaConfig_TransArmorKeyId);
            cfg_list.Add(RbaConfig_SaveStateOn20x);
            cfg_list.Add(RbaConfig_AuthCompleteFormTimer);
            cfg_list.Add(RbaConfig_PostTransactionBehavior);
            cfg_list.Add(RbaConfig_EnableKludges);
            cfg_list.Add(RbaConfig_TerminalCountry);
            cfg_list.Add(RbaConfig_CardTypeMap);
            cfg_list.Add(RbaConfig_EmvOnlinePinAsDebit);
            cfg_list.Add(RbaConfig_EmvDebitAidList);
            cfg_list.Add(RbaConfig_EmvQuickChipAidList);
            cfg_list.Add(RbaConfig_MultiSensoryChimeSettings);

            if (cdfVersion.CompareTo("2100") >= 0)
            {
                cfg_list.Add(RbaConfig_AllowExternaAidSelection);
            }

            var cfgs = cfg_list.ToArray();

            // Asks for all parameters in one batch. The per-setting loop below runs only when this
            // returns null or an empty array.
            string[] read_cfgs = GetConfigSettings(cfgs, DefaultTimeout, false);

            MsrDeviceAttribute[] attrs;

            if (read_cfgs != null && read_cfgs.Length > 0)
            {
                attrs = new MsrDeviceAttribute[read_cfgs.Length];
                for (int n = 0; n < read_cfgs.Length; n++)
                {
                    // The attribute name is the parameter's ToString text, and the value is the
                    // raw reply at the same index.
                    attrs[n] = MsrDeviceAttribute.CreateDynamicAttribute(MsrDeviceAttributeClass.Configuration, cfg_list[n].ToString(), read_cfgs[n]);
                }
            }
            else
            {
                // Fallback path that reads each setting on its own with an empty default. The
                // value is trimmed here, unlike the batch path.
                attrs = new MsrDeviceAttribute[cfg_list.Count];
                for (int n = 0; n < cfg_list.Count; n++)
                {
                    var value = ReadSetting(cfg_list[n].ToString(), cfg_list[n], string.Empty);
                    attrs[n] = MsrDeviceAttribute.CreateDynamicAttribute(MsrDeviceAttributeClass.Configuration, cfg_list[n].ToString(), value.Trim());
                }
            }
            return attrs;
        }


        /// <summary>
        /// Same parameter list as GatherAllSettings, read in one batch. Both out lists are returned
        /// so callers can map reply indexes back to parameters and to file-name entries.
        /// </summary>
        internal string[] GetAllSettings(out List<RbaConfigParam> cfg_list, string rbaVersionString, out List<int> additional_filenames)
        {
            GatherAllSettings(out cfg_list, rbaVersionString, out additional_filenames);
            var cfgs = cfg_list.ToArray();

            return GetConfigSettings(cfgs, DefaultTimeout, true);
        }

        /// <summary>
        /// Builds the ordered parameter list for a version string and records the indexes of
        /// entries whose values are file names. For a version of "1500" or later, the four base
        /// entries take indexes 0–3, EmvEnabled takes 4, and Count is recorded just before each
        /// ("19", …) entry is added, so additional_filenames becomes [5, 6].
        /// </summary>
        private void GatherAllSettings(out List<RbaConfigParam> cfg_list, string rbaVersionString, out List<int> additional_filenames)
        {
            additional_filenames = new List<int>();

            cfg_list = new List<RbaConfigParam>();
            cfg_list.AddRange(new RbaConfigParam[] { RbaConfig_SpinTheBin, RbaConfig_ContactlessMode, new RbaConfigParam("7", "29"), RbaConfig_AlternateOnDemandMode });

            if (rbaVersionString.CompareTo("1500") >= 0)
            {
                cfg_list.Add(RbaConfig_EmvEnabled);
                // The index is taken before Add, so it points at the entry added on the same line.
                additional_filenames.Add(cfg_list.Count); cfg_list.Add(new RbaConfigParam("19", "10"));
                additional_filenames.Add(cfg_list.Count); cfg_list.Add(new RbaConfigParam("19", "11"));
                if (rbaVersionString.CompareTo("1900") >= 0)
                {
                    cfg_list.Add(new RbaConfigParam("7", "49"));
                }
            }
        }

        /// <summary>
        /// Appends configuration values, SMID status pairs and CRC32 values of device files to lst.
        /// Each file lookup has its own try block, so a failure on one file is logged and the rest
        /// are still checked.
        /// </summary>
        private void GetExtendedDiagnosticData(List<MsrDeviceAttribute> lst, string[] healthData)
        {
            var cdf_version = healthData[HealthStats_RbaVersion_Idx];

            var config_settings = GetAllSettings(out List<RbaConfigParam> cfg_list, cdf_version, out List<int> additional_filenames);

            if (config_settings != null)
            {
                for (int i = 0; i < config_settings.Length; i++)
                {
                    // Names are "C_" followed by the formatted parameter, and each value is paired
                    // with cfg_list by index.
                    lst.Add(MsrDeviceAttribute.CreateDynamicAttribute(MsrDeviceAttributeClass.Configuration, string.Format("C_{0:0}", cfg_list[i]), config_settings[i]));
                }
            }

            var smids = GetVariable(RbaVar_SmidStatus, DefaultTimeout);
            if (smids != null)
            {
                // The variable holds newline-separated "name=value" lines. Lines without '=' are
                // skipped, and only the text between the first and second '=' is kept as the
                // value.
                foreach (string smid_status in smids.Split('\n'))
                {
                    var bits = smid_status.Split('=');
                    if (bits.Length >= 2)
                    {
                        lst.Add(MsrDeviceAttribute.CreateDynamicAttribute(MsrDeviceAttributeClass.Configuration, "SMID_" + bits[0], bits[1]));
                    }
                }
            }

            var filenames_to_check = new List<string>(GetDatFileList());

            if (config_settings != null)
            {
                // Adds the configuration values that name files, skipping any index beyond the
                // reply length, such as when the device returned fewer values.
                foreach (int index in additional_filenames)
                {
                    if (index < config_settings.Length)
                        filenames_to_check.Add(config_settings[index]);
                }
            }

            var findOpts = new FindFileRequest();
            findOpts.HashAlgorithm = "crc32";
            foreach (var filename in filenames_to_check)
            {
                try
                {
                    // Names are upper-cased under "/HOST/". Results come from the cache, so
                    // repeated diagnostics reuse the first lookup for each path.
                    var fileInfo = FindFileOnDevice("/HOST/" + filename.ToUpperInvariant());
                    // Only a result code of '0' yields an attribute, named from the file name
                    // without its extension plus "_crc32".
                    if (fileInfo.Result == '0')
                    {
                        lst.Add(MsrDeviceAttribute.CreateDynamicAttribute(MsrDeviceAttributeClass.Configuration,
                                                                          Path.GetFileNameWithoutExtension(filename) + "_crc32",
                                                                          fileInfo.HashValue));
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(MsrLogLevel.Error, "Unhandled exception retrieving extended diagnostic data: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Yields each fixed name with ".DAT" appended, lazily, in list order.
        /// </summary>
        private IEnumerable<string> GetDatFileList()
        {
            foreach (string name in "CASHBACK,MSR,STB,MAINFLOW,CLESS,SIG,ADS,CARDS,COMPAT,VAR,BARCODE,EMV,EMVAID,SECURITY,SECBIN,ALLBINS".Split(','))
                yield return name + ".DAT";
        }

        /// <summary>
        /// Opening runs in this order: go online, go idle, load configuration, try to enable P2PE,
        /// then notify the session key manager. A failure in the first two steps throws before the
        /// later steps run.
        /// </summary>
        protected override void OnLaneOpenChanged(bool laneOpen)
        {
            if (laneOpen)
            {
                if (!SetOnline())
                {
                    // With the OnlineWithoutResponse compatibility flag, a failed SetOnline is
                    // only logged and opening continues.
                    if ((_compatFlags & CompatFlags.OnlineWithoutResponse) != 0)
                    {
                        log.LogMessage(MsrLogLevel.Warning, "SetOnline failed.  Ignoring due to RBA version.  This may cause instability.");
                    }
                    else
                    {
                        ThrowLastError("SetOnline");
                    }
                }
                if (!GotoIdleState(false))
                {
                    ThrowLastError("EnterAdvertisingMode");
                }

                LoadConfigSettings();
                AutoActivateP2PE();
                if (_sessionKeyManager != null)
                {
                    _sessionKeyManager.DeviceInitialized();
                }
            }
            else
            {
                if (!SetOffline())
                {
                    ThrowLastError("SetOffline");
                }
            }
        }

        /// <summary>
        /// Returns without sending when there is no Onguard key, encryption is assumed off,
        /// encryption was already enabled, or suppression applies. Every exception is caught and
        /// logged, so lane opening never fails here.
        /// </summary>
        private void AutoActivateP2PE()
        {
            try
            {
                if (!_hasOnguardKey)
                    return;

                if (_assumeUnencrypted)
                    return;

                if (_didEnableEncryption)
                    return;

                if (ShouldSuppressAutoP2PE())
                {
                    LogMessage(MsrLogLevel.Warning, "Suppressing automatic ACTIVATE_P2PE");
                    return;
                }

                LogMessage(MsrLogLevel.Verbose, "Attempting to enable P2PE");
                object result = IoctlActivateP2pe(null);

                // Success means the reply is exactly "83.0". IoctlActivateP2pe then sets
                // _didEnableEncryption, so later lane openings skip this step.
                if ("83.0".Equals(result))
                    LogMessage(MsrLogLevel.Information, "Successfully enabled P2PE");
                else
                    LogMessage(MsrLogLevel.Error, "Failed to activate P2PE: result = {0}", result ?? "(null)");
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "AutoActivateP2PE(): Unhandled exception: {0}", ex);
            }
        }


        /// <summary>
        /// Features not named in the switch report Unknown. SigCap and ReferralEvent depend on
        /// flags set elsewhere in the driver.
        /// </summary>
        public override MsrDeviceFeatureStatus GetFeatureStatus(MsrDeviceFeature feature)
        {
            switch (feature)
            {
                case MsrDeviceFeature.LineItemDisplay:
                    return MsrDeviceFeatureStatus.Supported;

                case MsrDeviceFeature.SigCap:
                    return _sigcapEnabled ? MsrDeviceFeatureStatus.Supported : MsrDeviceFeatureStatus.NotSupported;

                case MsrDeviceFeature.UnsolicitedReads:
                    return MsrDeviceFeatureStatus.NotSupported;

                case MsrDeviceFeature.CardRead:
                    return MsrDeviceFeatureStatus.Supported;

                case MsrDeviceFeature.ReferralEvent:
                    return _quickChipCapable ? MsrDeviceFeatureStatus.Supported : MsrDeviceFeatureStatus.NotSupported;
            }
            return MsrDeviceFeatureStatus.Unknown;
        }

        public void ClearReceipt()
        {
            if (!SoftReset(SoftResetType.ClearLineDisplay))
            {
                ThrowLastError("SendMessage(15.8)");
            }
        }

        public void AddReceiptLine(string s)
        {
            if (!SetVariable(RequiresSetVariableResponse, RbaVar_ScrollingLine, s))
            {
                ThrowLastError("SetVariable(RbaVar_ScrollingLine)");
            }
        }

        /// <summary>
        /// Sends "15." followed by one character computed as '0' plus the enum value. For example,
        /// a value of 3 gives "15.3". Only values 0–9 produce a digit.
        /// </summary>
        public bool SoftReset(SoftResetType type)
        {
            StringBuilder cmd = new StringBuilder("15.", 4);
            char c = (char)('0' + (int)type);
            cmd.Append(c);
            return SendMessage(cmd.ToString());
        }

        // Displays a form with a given ID.  The overrides contain the substitution parameters.
        // These variables will persist through any future operations unless overwritten.
        public bool DisplayForm2(string formId, params ScriptFormParameter[] overrides)
        {
            FormParameter[] overridesUp = null;
            if (overrides != null)
            {
                // Converts before delegating. DisplayForm then applies the same overrides to
                // ModifiedTextElements and to the command.
                overridesUp = Array.ConvertAll(overrides, ScriptFormParameter.ToFormParameter);
                ModifiedTextElements.Update(overridesUp);
            }
            return DisplayForm(formId, overridesUp);
        }


        /// <summary>
        /// Builds "24." plus the form ID, then each override preceded by the 0x1C separator. For
        /// example, ID "X" with overrides p1 and p2 gives "24.X", FS, "p1", FS, "p2". A null
        /// overrides array yields just the prefix and ID.
        /// </summary>
        private string BuildDisplayFormCommand(string formId, params FormParameter[] overrides)
        {
            StringBuilder cmd = new StringBuilder();
            cmd.Append("24.").Append(formId);
            if (overrides != null)
            {
                ModifiedTextElements.Update(overrides);
                foreach (FormParameter fp in overrides)
                {
                    cmd.Append('\u001C');
                    cmd.Append(fp.ToString());
                }
            }

            return cmd.ToString();
        }

        /// <summary>
        /// Keeps null as null so the form-building overloads can treat "no overrides" the same way.
        /// </summary>
        private static FormParameter[] ConvertScriptFormParameters(params ScriptFormParameter[] overrides)
        {
            if (overrides == null)
            {
                return null;
            }
            return Array.ConvertAll(overrides, ScriptFormParameter.ToFormParameter);
        }

        private string BuildDisplayFormCommand(string formId, params ScriptFormParameter[] overrides)
        {
            FormParameter[] up = null;
            up = ConvertScriptFormParameters(overrides);

            return BuildDisplayFormCommand(formId, up);
        }


        // Displays a form with a given ID.  The overrides contain the substitution parameters.
        // These variables will persist through any future operations unless overwritten.
        public bool DisplayForm(string formId, params FormParameter[] overrides)
        {
            // A null form ID throws before anything is updated or sent.
            if (formId == null)
            {
                throw new ArgumentNullException("formId");
            }

            if (overrides != null && overrides.Length > 0)
            {
                ModifiedTextElements.Update(overrides);
            }

            string cmd = BuildDisplayFormCommand(formId, overrides);
            return SendMessage(cmd);
        }

        /// <summary>
        /// Displays the RBA's signature prompt
        /// </summary>
        public bool DisplaySignaturePrompt()
        {
            // The progress step is reported before the prompt is sent, even when the send then
            // fails.
            OnProgressReport(MsrProgressReportStep.CaptureSignaturePrompt);
            return SendMessage("20.");
        }

        /// <summary>
        /// Displays a custom signature prompt
        /// </summary>
        public bool DisplaySignaturePrompt(string prompt)
        {
            if (prompt == null)
            {
                throw new ArgumentNullException("prompt");
            }

            // The custom prompt text follows "20." directly, with no separator.
            StringBuilder sb = new StringBuilder();
            sb.Append("20.").Append(prompt);
            OnProgressReport(MsrProgressReportStep.CaptureSignaturePrompt);
            return SendMessage(sb.ToString());
        }

        /// <summary>
        /// A lineNumber of 0 appends each line as a scrolling line, with null lines sent as empty
        /// text and send results ignored. Otherwise the 1-based number becomes the 0-based index
        /// for DoDisplayLines, so 1 becomes 0.
        /// </summary>
        public void DisplayLines(int lineNumber, string[] lines, bool requireResponse)
        {
            if (lineNumber == 0)
            {
                foreach (string line in lines)
                {
                    SetVariable(requireResponse, RbaVar_ScrollingLine, line != null ? line : "");
                }
                return;
            }

            DoDisplayLines(lineNumber - 1, lines, requireResponse);
        }



        public override Boolean KeysNeeded
        {
            get
            {
                // False when no session key manager exists.
                return _sessionKeyManager != null && _sessionKeyManager.KeysNeeded;
            }
        }

        /// <summary>
        /// Without a session key manager this throws NotSupportedException. With one, keys are
        /// loaded only from a non-null response whose result is OnlineApproval, and any other
        /// response returns false.
        /// </summary>
        protected override Boolean LoadKeys(HostResponseData keyData)
        {
            if (_sessionKeyManager != null)
            {
                if (keyData != null && keyData.AuthorizationResult == AuthorizationStatus.OnlineApproval)
                    return _sessionKeyManager.LoadKeys(keyData, CurrentOperation);
                return false;
            }
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Returns false when no exchange is started: there is no key manager, or saved keys loaded
        /// and force is false. Otherwise it raises a ResponseRequired KeyExchange event carrying
        /// the merchant and terminal IDs, after letting _hostSupport adjust it, and returns true.
        /// </summary>
        protected override Boolean BeginKeyExchange(bool force)
        {
            if (_sessionKeyManager != null)
            {
                if (force == false)
                {
                    if (_sessionKeyManager.TryLoadSavedKeys() == true)
                        return false;
                }

                PaymentState hostInfo = new PaymentState();
                hostInfo.MerchantId = MerchantId;
                hostInfo.TerminalId = TerminalId;

                MsrOperationEventFields fields = new MsrOperationEventFields();
                fields.EventType = MsrEventType.KeyExchange;
                fields.NotificationType = MsrEventNotificationType.ResponseRequired;

                if (_hostSupport != null)
                    _hostSupport.BeforeKeyExchange(hostInfo, fields);

                OnOperationEvent(fields);
                return true;
            }
            else
                return false;
        }


        protected override void OnOperationEvent(MsrOperationEventFields f)
        {
            // Empty track strings become null, so listeners see one form for "no track data".
            if (f.Track1 != null && f.Track1.Length == 0) f.Track1 = null;
            if (f.Track2 != null && f.Track2.Length == 0) f.Track2 = null;


            // Authorize events that come without a cashback amount get the driver's stored
            // cashback_amt before they reach the base handler.
            if (f.EventType == MsrEventType.Authorize && !f.CashBackAmount.HasValue)
            {
                f.CashBackAmount = cashback_amt;
            }

            base.OnOperationEvent(f);
        }

        /// <summary>
        /// Expects section, parameter and value in args[0..2]; extra elements are ignored. Fewer
        /// than three throws before anything is sent.
        /// </summary>
        private object IoctlWriteConfig(string[] args)
        {
            if (args.Length < 3)
                throw new System.ArgumentException("3 arguments required", "args");

            return WriteConfigSetting(new RbaConfigParam(args[0], args[1]), args[2], DefaultTimeout);
        }

        /// <summary>
        /// Expects section and parameter in args[0..1]. Returns the single setting value read with
        /// DefaultTimeout.
        /// </summary>
        private object IoctlReadConfig(string[] args)
        {
            if (args.Length < 2)
                throw new System.ArgumentException("2 arguments required", "args");

            return GetConfigSetting(new RbaConfigParam(args[0], args[1]), DefaultTimeout);

        }

        /// <summary>
        /// Uses the first two elements of each inner array; shorter arrays throw
        /// IndexOutOfRangeException.
        /// </summary>
        private RbaConfigParam ConvertRbaConfigParam(string[] bits)
        {
            return new RbaConfigParam(bits[0], bits[1]);
        }

        /// <summary>
        /// Batch form: one parameter per inner array, read together in a single request.
        /// </summary>
        private object IoctlReadConfig(string[][] args)
        {
            return GetConfigSettings(Array.ConvertAll(args, ConvertRbaConfigParam), DefaultTimeout, true);
        }

        //caching this since the value we need will not change after SREDREADY is set
        private FindFileResult FindFileOnDevice(string path)
        {

            FindFileResult cachedFile;
            if (_fileInfoCache.TryGetValue(path, out cachedFile))
            {
                return cachedFile;
            }

            return _fileInfoCache[path] = IoctlFindFile(new FindFileRequest(path, "CRC32"));
        }

        /// <summary>
        /// Picks the FILEOSD-based progress display when that file exists on the device with a
        /// non-zero size, otherwise the message-based one.
        /// </summary>
        private FileWriteOSD CreateFileWriteOsd(IDictionary dict)
        {
            if (FindFileOnDevice(@"\HOST\FILEOSD.K3Z").FileSize > 0)
            {
                return new FileWriteOSD_FILEOSD(this);
            }

            return new FileWriteOSD_MSG(this);
        }

        private object IoctlWriteFile(object _arg)
        {
            // Reads options from the dictionary. With a Hashtable a missing key yields null, which
            // leaves that option at FileWriteOperation's default; "filename", "contents" and
            // "events" are passed through as given.
            IDictionary args = (IDictionary)_arg;

            bool? unpack_option = (bool?)args["unpack"];
            int? msg_timeout = (int?)args["timeout"];
            string filename = (string)args["filename"];
            byte[] filedata = (byte[])args["contents"];
            int? progressdelay_option = (int?)args["progressdelay"];
            bool? usedisplay = (bool?)args["usedisplay"];
            IRbaFileWriteEvents osdcb = (IRbaFileWriteEvents)args["events"];
            // The on-screen form is built only when "usedisplay" is exactly true.
            var osdform = usedisplay == true ? CreateFileWriteOsd(args) : null;

            var op = new FileWriteOperation(this);
            op.Filename = filename;
            op.Contents = filedata;

            if (unpack_option != null)
                op.Unpack = (bool)unpack_option;

            if (msg_timeout != null)
                op.Timeout = (int)msg_timeout;

            if (progressdelay_option != null)
                op.ProgressDelay = (int)progressdelay_option;

            op.OSDForm = osdform;
            op.Events = osdcb;

            string response = op.SendFile();

            // A null response means the send itself failed and is turned into an exception.
            if (response == null)
                ThrowLastError("SendFile");

            IDictionary retval = new Hashtable();
            // Status is the fourth character as a number. For a reply whose fourth character is
            // '0' followed by "1024", status is 0 and size is 1024.
            retval["status"] = response[3] - '0';
            if (response[3] == '0')
            {
                int sz = int.Parse(response.Substring(4));
                retval["size"] = sz;
            }
            else
            {
                // Any non-zero status sends "62.9" to abort the download. The status is still
                // returned to the caller.
                LogMessage(MsrLogLevel.Verbose, "Sending 62.9 to abort failed download");
                SendMessage("62.9");
            }

            return retval;
        }

        /// <summary>
        /// Same transfer as IoctlWriteFile, but with typed optional arguments. It returns the raw
        /// reply and does not abort on a non-zero status.
        /// </summary>
        internal string WriteFile(string fileName, byte[] contents, bool? unpack_option = null, int? timeout = null, int? progressdelay_option = null, FileWriteOSD osdForm = null, IRbaFileWriteEvents events = null)
        {
            var op = new FileWriteOperation(this);
            op.Filename = fileName;
            op.Contents = contents;

            if (unpack_option != null)
            {
                op.Unpack = (bool)unpack_option;
            }

            if (timeout != null)
            {
                op.Timeout = (int)timeout;
            }

            if (progressdelay_option != null)
            {
                op.ProgressDelay = (int)progressdelay_option;
            }

            op.OSDForm = osdForm;
            op.Events = events;

            string resp = op.SendFile();

            if (resp == null)
            {
                ThrowLastError("SendFile");
            }

            return resp;

        }
        /// <summary>
        /// Sends "51." plus the argument text. The send result is ignored and the caller always
        /// gets null.
        /// </summary>
        private object IoctlRbaBeep( object _arg )
        {
            string arg = (string)_arg;
            SendMessage( "51." + arg );
            return null;
        }

        public override byte[] GetDeviceConfigurationPackage(string deviceConfig)
        {
            // Parses the serialized configuration and builds the package from it.
            return GetDeviceConfigurationPackage(RbaDeviceConfiguration.Deserialize(deviceConfig));
        }

        public override byte[] GetDeviceConfigurationPackage(DeviceConfiguration config)
        {
            RbaDeviceConfigReader reader = new RbaDeviceConfigReader(this);
            if (config != null)
            {
                // A configuration that is not an RbaDeviceConfiguration reaches the reader as null
                // through the as-cast.
                return reader.GetDeviceConfigurationInMemory(config as RbaDeviceConfiguration);
            }

            return reader.GetDeviceConfigurationInMemory();
        }

        public override DeviceConfiguration CheckDeviceConfiguration(DeviceConfiguration deviceConfig)
        {
            RbaDeviceConfigReader reader = new RbaDeviceConfigReader(this);
            if (deviceConfig != null)
            {
                // Same rule as above: a non-RBA configuration is passed as null, and no
                // configuration means the reader's own default.
                return reader.GetDeviceConfiguration(deviceConfig as RbaDeviceConfiguration);
            }

            return reader.GetDeviceConfiguration();
        }

        /// <summary>
        /// Strings are sent after the placeholder substitutions, byte arrays are sent unchanged,
        /// and any other type throws. The send result is returned.
        /// </summary>
        private object IoctlRbaRawCommand(object _arg)
        {
            if (_arg is string)
            {
                string arg = (string)_arg;

                //we allow special codes in the string, for easier tickle.slac usage
                //they will be encoded to the real codes
                //"[FS]" will be changed to a \x1C char

                arg = arg.Replace("[FS]", "" + (char)0x1C);

                //"[GS]" will be changed to a \x1D char
                arg = arg.Replace("[GS]", "" + (char)0x1D);


                return SendMessage(arg);
            }
            else if (_arg is byte[])
            {
                return SendMessage((byte[])_arg);
            }

            throw new ArgumentException("Invalid data type for argument");
        }

        private object IoctlReadVariable(object arg)
        {
            return GetVariable((string)arg, DefaultTimeout);
        }

        /// <summary>
        /// Expects the variable name in args[0] and its value in args[1].
        /// </summary>
        private object IoctlWriteVariable(object arg)
        {
            string[] args = (string[])arg;
            return SetVariable(RequiresSetVariableResponse, args[0], args[1]);
        }

        /// <summary>
        /// Builds "33.08.0000", FS, args[0], FS, "H:" plus args[1], then a trailing FS, and waits
        /// for the reply accepted by Is3308Response.
        /// </summary>
        private object IoctlSetEmvContactFile(object arg)
        {
            string[] args = (string[])arg;
            StringBuilder msg = new StringBuilder("33.08.0000\u001C");
            msg.Append(args[0]).Append('\u001C').Append("H:").Append(args[1]);
            msg.Append('\u001C');

            return SendMessageWaitReply(msg.ToString(), DefaultTimeout, Is3308Response);
        }
        private static Boolean Is91ResponseMessage(string s)
        {
            return s.StartsWith("91.");
        }

        /// <summary>
        /// Messages up to P91_REQ_DATA_MAX go in one "91.0" request. Longer ones are split, and the
        /// fourth character of the last reply is returned, so every reply must be at least four
        /// characters.
        /// </summary>
        private object IoctlPrintMessage(string message)
        {
            string reply;
            if (message.Length <= P91_REQ_DATA_MAX)
            {
                reply = SendMessageWaitReply("91.0" + message, DefaultTimeout, Is91ResponseMessage);
                if (reply == null)
                {
                    ThrowLastError("IoctlPrintMessage_fast");
                }
            }
            else
            {
                // multi-part message
                reply = "91.?";
                // Each non-final chunk is exactly P91_REQ_DATA_MAX long. The first is typed '1',
                // middle ones '2' and the last '3'. If the limit were 100, a 250-character message
                // would go as 100 '1', 100 '2', 50 '3'; a 200-character message would go as 100
                // '1', 100 '3'.
                int idx = 0;
                while (idx < message.Length)
                {
                    int chunkSize = message.Length - idx;
                    char requestType;
                    if (chunkSize > P91_REQ_DATA_MAX)
                    {
                        chunkSize = P91_REQ_DATA_MAX;
                        requestType = (idx == 0) ? '1' : '2';
                    }
                    else
                    {
                        requestType = '3';
                    }
                    StringBuilder cmd = new StringBuilder("91.", 4 + chunkSize);
                    cmd.Append(requestType).Append(message, idx, chunkSize);
                    idx += chunkSize;
                    // Because message.Length exceeds the limit here, the loop runs at least once
                    // and the "91.?" placeholder is always overwritten.
                    reply = SendMessageWaitReply(cmd.ToString(), DefaultTimeout, Is91ResponseMessage);
                    if (reply == null)
                    {
                        // On a missing reply, "91.C" is sent to end the partial request before
                        // throwing.
                        SendMessage("91.C");
                        ThrowLastError("IoctlPrintMessage_loop");
                    }
                }
            }

            return reply.Substring(3, 1);
        }

        /// <summary>
        /// Bit flags for IoctlCycleOffline; 3 means both.
        /// </summary>
        private const int CYCLEOFFLINE_GO_OFFLINE = 1;
        private const int CYCLEOFFLINE_GO_ONLINE = 2;

        /// <summary>
        /// A null argument cycles only an open lane (mode 3) and does nothing when the lane is
        /// closed (mode 0). An int argument picks the bits directly. Going offline always happens
        /// before going online.
        /// </summary>
        private object IoctlCycleOffline(object arg)
        {
            int cycle_mode;
            if (arg == null)
            {
                cycle_mode = _laneOpen ? (CYCLEOFFLINE_GO_OFFLINE | CYCLEOFFLINE_GO_ONLINE) : 0;
            }
            else
            {
                cycle_mode = (int)arg;
            }

            if ((cycle_mode & CYCLEOFFLINE_GO_OFFLINE) != 0)
            {
                OnLaneOpenChanged(false);
            }

            if ((cycle_mode & CYCLEOFFLINE_GO_ONLINE) != 0)
            {
                OnLaneOpenChanged(true);
            }
            return null;
        }

        /// <summary>
        /// The flag is updated before the message is sent, whatever the reply turns out to be.
        /// </summary>
        private string SaveState()
        {
            _state_saved = true;
            return Send34Message("S");
        }

        private string RestoreState()
        {
            _state_saved = false;
            return Send34Message("R");
        }

        private string ClearState()
        {
            _state_saved = false;
            return Send34Message("C");
        }

        /// <summary>
        /// The selection is recorded before either send. The &amp;&amp; stops after a failed
        /// current-language write, leaving the default unchanged.
        /// </summary>
        private bool ChangeLanguage(string language)
        {
            _selectedLanguage = language;
            return SetVariable(RequiresSetVariableResponse, RbaVar_CurrentLanguage, language)
                && SetVariable(RequiresSetVariableResponse, RbaVar_DefaultLanguage, language);
        }


        public override object Ioctl(int code, object arg)
        {
            switch (code)
            {
                // Old codes log a warning and fall through to the handling of their current codes.
                case IOCTL_RBA_READ_CONFIG_OLD:
                    {
                        LogMessage(MsrLogLevel.Warning, "Got IOCTL_RBA_READ_CONFIG_OLD, update your IOCTLs!");
                        goto case IOCTL_RBA_READ_CONFIG;
                    }
                case IOCTL_RBA_WRITE_CONFIG_OLD:
                    {
                        LogMessage(MsrLogLevel.Warning, "Got IOCTL_RBA_WRITE_CONFIG_OLD, update your IOCTLs!");
                        goto case IOCTL_RBA_WRITE_CONFIG;
                    }
                case IOCTL_RBA_WRITE_FILE_OLD:
                    {
                        LogMessage(MsrLogLevel.Warning, "Got IOCTL_RBA_WRITE_FILE_OLD, update your IOCTLs!");
                        goto case IOCTL_RBA_WRITE_FILE;
                    }
                case Ioctls.IOCTL_DEVICE_ACTIVATE_P2PE_OLD:
                    {
                        LogMessage(MsrLogLevel.Warning, "Got IOCTL_DEVICE_ACTIVATE_P2PE_OLD, update your IOCTLs!");
                        goto case Ioctls.IOCTL_DEVICE_ACTIVATE_P2PE;
                    }
                case IOCTL_RBA_READ_CONFIG:
                    {
                        // A jagged array means a batch read; anything else is cast to string[] for
                        // a single read.
                        if (arg is string[][])
                        {
                            return IoctlReadConfig((string[][])arg);
                        }
                        else
                        {
                            return IoctlReadConfig((string[])arg);
                        }
                    }

                case IOCTL_RBA_WRITE_CONFIG:
                    {
                        return IoctlWriteConfig((string[])arg);
                    }

                case IOCTL_RBA_WRITE_FILE:
                    {
                        return IoctlWriteFile(arg);
                    }

                case IOCTL_RBA_BEEP:
                    {
                        return IoctlRbaBeep(arg);
                    }

                case IOCTL_RBA_RAW_COMMAND:
                    {
                        return IoctlRbaRawCommand(arg);
                    }

                case IOCTL_RBA_READ_VARIABLE:
                    {
                        return IoctlReadVariable(arg);
                    }

                case IOCTL_RBA_WRITE_VARIABLE:
                    {
                        return IoctlWriteVariable(arg);
                    }

                case IOCTL_RBA_GOTO_ADVERTISING:
                    {
                        // An int argument is passed through to EnterAdvertisingMode, and any other
                        // argument uses the parameterless overload.
                        bool result = arg is int
                                          ? EnterAdvertisingMode((int)arg)
                                          : EnterAdvertisingMode();

                        return result;
                    }

                case Ioctls.IOCTL_DEVICE_ACTIVATE_P2PE:
                    {
                        return IoctlActivateP2pe(arg);
                    }

                case IOCTL_RBA_DELETE_FILE:
                    {
                        return IoctlDeleteFile(arg);
                    }

                case IOCTL_RBA_FIND_FILE:
                    {
                        return IoctlFindFile(arg);
                    }

                case IOCTL_RBA_SAVE_STATE:
                    {
                        return SaveState();
                    }

                case IOCTL_RBA_RESTORE_STATE:
                    {
                        return RestoreState();
                    }

                case IOCTL_RBA_CLEAR_STATE:
                    {
                        return ClearState();
                    }

                case Ioctls.IOCTL_DEVICE_PING:
                    {
                        return PingDevice();
                    }

                case IOCTL_RBA_PRINT_MESSAGE:
                    {
                        return IoctlPrintMessage((string)arg);
                    }

                case IOCTL_RBA_GET_CARD_INSERTED:
                    {
                        return QueryChipCardInserted();
                    }

                case Ioctls.IOCTL_DEVICE_SET_LANGUAGE:
                    {
                        if (arg == null)
                        {
                            // reset BEFORE this is added to drivers (py 1.9.4 does not send argument)
                            if (_selectedLanguage != null)
                            {
                                _selectedLanguage = null;
                                SetVariable(RequiresSetVariableResponse, RbaVar_CurrentLanguage, rbacfg_default_language);
                                SetVariable(RequiresSetVariableResponse, RbaVar_DefaultLanguage, rbacfg_default_language);
                                return true;
                            }
                            return false;
                        }
                        // Maps "en", "es" and "fr" to device language codes. Any other string
                        // changes nothing and returns false.
                        switch ((string)arg)
                        {
                            case "en":
                                return ChangeLanguage("1");
                            case "es":
                                return ChangeLanguage("2");
                            case "fr":
                                return ChangeLanguage("3");
                        }
                        return false;
                    }

                case IOCTL_RBA_CYCLE_OFFLINE:
                    {
                        return IoctlCycleOffline(arg);
                    }

                case IOCTL_RBA_SET_EMV_CONTACT:
                    {
                        return IoctlSetEmvContactFile(arg);
                    }

                case IOCTL_RBA_CLEAR_SENSITIVE_DATA: 
                    {
                        // Returns false when there is no session key manager to clear.
                        if (_sessionKeyManager != null) {
                            _sessionKeyManager.ClearKeys();
                            return true;
                        }
                        return false;
                    }
            }

            // Codes not handled here go to the base driver.
            return base.Ioctl(code, arg);
        }

        private Boolean PingDevice()
        {
            // Uses a fixed 5000 timeout instead of DefaultTimeout. Any reply starting with "11."
            // counts as alive.
            String reply = SendMessageWaitReply("11.", 5000, Is11xResponse);
            return reply != null;
        }

        private static Boolean Is11xResponse(string s)
        {
            return s.StartsWith("11.");
        }

        private static Boolean Is83xResponse(string s)
        {
            return s.StartsWith("83.");
        }

        private object IoctlActivateP2pe(object arg)
        {
            // A non-string or null argument falls back to the default key group.
            string key_group = arg as string;
            if (key_group == null)
            {
                key_group = "2BD4";
            }

            string reply = SendMessageWaitReply("83." + key_group, DefaultTimeout, Is83xResponse);
            // Only an exact "83.0" marks encryption as enabled. The raw reply, or null, is
            // returned either way.
            if ("83.0".Equals(reply)) {
                _didEnableEncryption = true;
            }
            return reply;
        }


        /// <summary>
        /// A second skip throws. If no card-read callback is registered yet, the options are stored
        /// under the lock for later. Otherwise they are forwarded to the callback outside the lock,
        /// and the skip flag is not set on that path.
        /// </summary>
        private void SkipCardReadEvent(PaymentOptions updatedOptions)
        {
            CardReadEventCallbacks crecb;

            lock (_cre_skip_lock)
            {
                if (_cre_skip_called)
                {
                    throw new System.InvalidOperationException("The CardRead event has already been skipped/processed");
                }

                crecb = _crecb;
                if (crecb == null)
                {
                    _cre_skip_called = true;
                    _cre_skip_options = updatedOptions;
                    return;
                }
            }

            crecb.UpdatePaymentOptions(updatedOptions);
        }

        /// <summary>
        /// The argument is ignored. The signature prompt is reset, and the transaction is ended
        /// only when an operation is current.
        /// </summary>
        private void CancelTransactionSignature(object unused)
        {
            SoftReset(SoftResetType.CancelSignature);
            if (CurrentOperation != null)
            {
                DeviceTransactionEnded();
            }

        }

        protected override MsrLib.MsrDeviceDriverBase.MsrDevicePaymentOperation CreatePaymentOperation(PaymentOptions mpp)
        {
            return new RbaMsrDevicePaymentOperation(mpp, this);
        }

        public override IMsrPaymentOperation OpenPaymentOperation(PaymentOptions mpp)
        {
            // A running display operation is told it is being replaced before the base class opens
            // the payment operation.
            var rdo = CurrentOperation as RbaDisplayOperation;
            if (rdo != null) {
                rdo.KilledByPaymentOperation();
            }
            return base.OpenPaymentOperation(mpp);
        }

        public override void Reboot()
        {
            // A failed send of "97." becomes an exception.
            if (!SendMessage("97."))
            {
                ThrowLastError("SendMessage");
            }
        }

        public override void Poke()
        {
            // Sends a unit-data request and discards the result.
            GetUnitData();
        }


        /// <summary>
        /// The object overloads cast to string and delegate. Every response handler does nothing
        /// when no user-input operation is active.
        /// </summary>
        private void Handle24Response(object arg)
        {
            Handle24Response((string)arg);
        }

        private void Handle24Response(string message)
        {
            if (_currentUserInputOperation != null)
            {
                _currentUserInputOperation.ProcessFormResponse(message);
            }
        }

        private void Handle25Response(object arg)
        {
            Handle25Response((string)arg);
        }

        private void Handle25Response(string message)
        {
            if (_currentUserInputOperation != null)
            {
                _currentUserInputOperation.ProcessTcResponse(message);
            }
        }

        private void Handle21or27Response(object arg)
        {
            Handle21or27Response((string)arg);
        }

        private void Handle21or27Response(string message)
        {
            if (_currentUserInputOperation != null)
            {
                _currentUserInputOperation.ProcessInputResponse(message);
            }
        }

        /// <summary>
        /// A new transaction resets _fakeTransDeathCounter to 2. The options sent after "87."
        /// depend on EMV being enabled with technical fallback and on _restoreClessMode.
        /// </summary>
        private void StartFakeTransaction(Boolean newTrans)
        {
            if (newTrans)
            {
                _fakeTransDeathCounter = 2;
            }
            string options;
            if (_emvEnabled && _msrFallback == FallbackMode.Technical)
            {
                options = _restoreClessMode ? "311" : "312"; // chipcard only
            }
            else
            {
                options = _restoreClessMode ? "3" : "166"; // all card types
            }
            if (_paymentOptions.ForcedEntryMode == "keyed")
                options += "";
            SendMessage("87." + options);
        }
    }
}
