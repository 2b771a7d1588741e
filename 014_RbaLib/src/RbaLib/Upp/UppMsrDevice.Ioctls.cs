using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using FindFileRequest = RbaLib.Upp.Messages.FindFileRequest;
using LorroTra;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        internal int SendFileToDevice(
            string fileName,
            byte[] contents,
            bool unpack,
            int timeout,
            bool useDisplay,
            IRbaFileWriteEvents events = null
            )
        {
            // The write operation does the actual transfer. A result of 0 means success, and it is
            // checked below and returned to the caller.
            FileWriteOperation writeOp =
                new FileWriteOperation(this, fileName, contents, unpack, timeout, useDisplay, events);
            int result = writeOp.SendFile();

            // OGZs have already been unpacked and the device has already done what it needs to do.
            // Reentering advertising mode after processing an OGZ upload prevents EPS update from being done.
            if (result == 0 && unpack && String.Equals(Path.GetExtension(fileName), ".OGZ", StringComparison.CurrentCultureIgnoreCase))
            {
                LogMessage(MsrLogLevel.Debug4, "Bypassing advertising mode for firmware update");
            }
            else
            {
                // A failure to re-enter advertising mode is logged and not thrown, so the caller
                // still receives the file write result.
                try
                {
                    EnterAdvertisingMode();
                }
                catch (Exception e)
                {
                    LogMessage(MsrLogLevel.Error, "Exception thrown while attempting to enter advertising mode after file write: {0}", e);
                }
            }

            return result;
        }

        internal DeleteFileResponse.DeleteFileStatus DeleteFile(string fileName)
        {
            // An empty name is rejected with the same exception as null.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            DeleteFileResponse response = CommManager.SendAndReceive<DeleteFileResponse>(
                DeleteFileRequest.Serialize(ConfigurationManager.DeviceEncoding, fileName),
                DeleteFileResponse.Filter,
                DeleteFileResponse.Parse
            );
            if (response != null)
            {
                if (response.Status == DeleteFileResponse.DeleteFileStatus.Success)
                {
                    LogMessage(MsrLogLevel.Information, "Deleted {0}", fileName);
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "Failed to delete file={0}, status={1}", fileName, response.Status);
                }
                return response.Status;
            }

            // A null response means no valid reply arrived. Unknown is returned instead of
            // throwing.
            LogMessage(MsrLogLevel.Error, "Error occurred attempting to delete file {0}", fileName);
            return DeleteFileResponse.DeleteFileStatus.Unknown;
        }

        internal DeleteFileResponse.DeleteFileStatus DeleteFile(string fileName, string directoryName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            if (String.IsNullOrEmpty(directoryName))
            {
                throw new ArgumentNullException("directoryName");
            }

            // Builds an absolute device path in the form "/dir/file". For example, "LOGS" and
            // "a.txt" become "/LOGS/a.txt".
            string completeFileName = String.Format("/{0}/{1}", directoryName, fileName);

            return DeleteFile(completeFileName);
        }

        public override bool KeysNeeded
        {
            get
            {
                return _interacSessionKeyManager != null && _interacSessionKeyManager.KeysNeeded;
            }
        }

        protected override bool BeginKeyExchange(bool force)
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.BeginKeyExchange() called after disposal");
                return false;
            }

            // Returns false when no key exchange is started: Interac is disabled, no key manager
            // exists, or saved keys loaded without being forced.
            if (!ConfigurationManager.IsInteracEnabled || _interacSessionKeyManager == null)
            {
                return false;
            }

            // When force is true, any saved keys are skipped and a new exchange always runs.
            if (!force && _interacSessionKeyManager.TryLoadSavedKeys())
            {
                return false;
            }

            PaymentState paymentState = new PaymentState();
            paymentState.MerchantId = MerchantId;
            paymentState.TerminalId = TerminalId;

            MsrOperationEventFields fields = new MsrOperationEventFields();
            fields.EventType = MsrEventType.KeyExchange;
            fields.NotificationType = MsrEventNotificationType.ResponseRequired;

            if (_hostSupport != null)
            {
                _hostSupport.BeforeKeyExchange(paymentState, fields);
            }

            LogMessage(MsrLogLevel.Debug4, "Sending Interac key exchange request");
            // The host support hook runs before the event is raised, so it can fill in the payment
            // state and the event fields first.
            OnOperationEvent(fields);

            return true;
        }

        /// <summary>
        /// <para>Callback method for UppInteracSessionKeyManager.</para>
        /// <para>Sends a Set PIN request to the
        /// device, which is an upper case character that means load the PIN
        /// key from the secure RDIMM into the CPU.
        /// </para>
        /// </summary>
        private void InteracLoadPinKey(string pinKey)
        {
            SetSessionKeyResponse response = CommManager.SendAndReceive<SetSessionKeyResponse>(
                SetSessionKeyRequest.Serialize(ConfigurationManager.DeviceEncoding, pinKey),
                SetSessionKeyResponse.Filter,
                SetSessionKeyResponse.Parse);
            if (response == null)
            {
                throw new MsrFailureException("PIN load failed due to invalid or missing response.");
            }
            // An unsuccessful reply is treated as "key already loaded" and only logged, so key
            // manager setup continues.
            if (!response.Successful)
            {
                // The daughterboard will not allow loading of a session key if one
                // is already loaded. Roam has declined to define an error code for
                // attempting to send an upper-case key response. In this case we'll
                // assume that we're not actually in an error state.
                LogMessage(MsrLogLevel.Warning, "Interac PIN key already set on device.");
            }
        }

        /// <summary>
        /// <para>Callback method for UppInteracSessionKeyManager.</para>
        /// <para>Delegates to the device to perform secure MAC calculation</para>
        /// </summary>
        private string CalculateMac(byte[] data, string macSessionKey)
        {
            MacCalculationResponse response = CommManager.SendAndReceive<MacCalculationResponse>(
                MacCalculationRequest.Serialize(ConfigurationManager.DeviceEncoding,
                    ConfigurationManager.MacEncryptionKeyIndex,
                    macSessionKey,
                    FormatMacDataForUpp(data)),
                MacCalculationResponse.Filter,
                MacCalculationResponse.Parse);

            // ThrowLastError is expected to throw, which keeps the Result check below from being
            // reached with a null response.
            if (response == null)
            {
                CommManager.ThrowLastError("CalculateMac");
            }

            if (response.Result != MacCalculationResponse.MacCalculationResult.Success)
            {
                throw new MsrFailureException("80.x MAC calculation failed");
            }

            return response.MacValue;
        }

        /// <summary>
        /// <para>Converts binary MAC block data to a string of Base64 encoded
        /// bytes separated by the UPP escape character for binary '\x1B'.</para>
        /// </summary>
        private string FormatMacDataForUpp(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            const char binaryEscape = '\x1B';

            int pos = 0;
            int next;
            // Walks the data as alternating runs: bytes outside a pair of escape bytes are
            // Base64-encoded, and bytes between an opening and a closing escape are copied through
            // as text. For example, five binary bytes, then an escape, then "AB", then an escape,
            // come out as the Base64 of the five bytes followed by "AB". The condition on pos
            // stops the scan once the last escape pair ends exactly at the end of the data.
            while (pos < data.Length && (next = SecretString.IndexOf(data, binaryEscape, pos)) >=0)
            {
                // Add any bytes before the escape
                if (next > pos)
                {
                    sb.Append(Convert.ToBase64String(data, pos, next - pos));
                }
                // Skip the escape character
                next++;

                // Find next escape character
                int next2 = SecretString.IndexOf(data, binaryEscape, next);
                // Everything between two escape chatacters is already a string
                string clearSegment = Utils.UppEncoding.GetString(data, next, next2 - next);
                sb.Append(clearSegment);

                // Moves past the closing escape so the next search starts with the following
                // binary run. Each opening escape is expected to have a closing one, because next2
                // is used as the end of the clear segment.
                pos = next2 + 1;
            }

            // Any bytes after the last closing escape, or the whole array when it holds no escape,
            // are Base64-encoded in one piece. Empty data therefore gives an empty string.
            if (pos < data.Length)
            {
                sb.Append(Convert.ToBase64String(data, pos, data.Length - pos));
            }

            return sb.ToString();
        }

        private void SetupInteracSupport()
        {
            try
            {
                // Default to disabled state on startup/reload of device info
                DisableInteracSupport();

                if (!ConfigurationManager.IsInteracEnabled)
                {
                    return;
                }

                if (!ConfigurationManager.IsMasterKeyAvailable)
                {
                    return;
                }

                if (HostSupport == null || HostSupport.MacCalculator == null)
                {
                    // A module name made of a single space counts the same as no module
                    // configured.
                    if (String.IsNullOrEmpty(ConfigurationManager.HostSupportModule) ||
                        ConfigurationManager.HostSupportModule == " ")
                    {
                        LogMessage(MsrLogLevel.Warning, "Interac is enabled, but no HostSupport is configured");
                        return;
                    }
                    
                    HostSupportFactoryInternal factory =
                        HostSupportInternal.GetFactory(ConfigurationManager.HostSupportModule);
                    if (factory == null)
                    {
                        LogMessage(MsrLogLevel.Error, "Invalid host support class: '{0}'",
                                   ConfigurationManager.HostSupportModule);
                        return;
                    }
                    HostSupport = factory.CreateInstance(_kernel,
                                                         logShim,
                                                         LocalStorageHelper,
                                                         DeviceInstance.Properties);
                }

                // The key manager is created only after a host support with a MAC calculator has
                // been found or created. Its callbacks load the PIN key and compute MACs through
                // this device.
                _interacSessionKeyManager = new UppInteracSessionKeyManager(this,
                                                                            InteracLoadPinKey,
                                                                            CalculateMac,
                                                                            AbortOperationInDispatch);
                _interacSessionKeyManager.DeviceInitialized();
            }
            catch (Exception e)
            {
                LogMessage(MsrLogLevel.Error, "Exception thrown setting up Interac support: {0}", e);
                // Any failure during setup goes back to the disabled state, so a half-built key
                // manager is never left in place.
                DisableInteracSupport();
            }
        }

        private void DisableInteracSupport()
        {
            // Reverts to the plugin used at initialization. The key manager is cleared as well,
            // which makes KeysNeeded report false.
            HostSupport = _initHostSupportPlugin; // Revert to initialization plugin
            _interacSessionKeyManager = null;
        }

        private bool IsInteracEmvChipData(EmvTagData tagData)
        {
            return ConfigurationManager.IsInteracEnabled && IsDebitAid(tagData);
        }

        /// <summary>
        /// <para>Callback method for operation events - a sanity check used when
        /// a request to the MSR to finish a transaction before sending.</para>
        /// <para>Additionally performs the gymnastics required for calculating
        /// the transaction request MAC message block.</para>
        /// </summary>
        private bool InteracProcessBeforeAuthorize(UppTransactionContext transactionContext, MsrOperationEventFields fields)
        {
            // All three pieces are needed to produce a MAC. If any is missing, the operation is
            // aborted with a MAC generation error instead of sending an unsigned request.
            if (_hostSupport == null ||
                _hostSupport.MacCalculator == null ||
                _interacSessionKeyManager == null)
            {
                AbortOperation(OperationEventUtils.CreateFailureResult(
                               MsrOperationResult.MacGenerationError,
                               "Interac support is not enabled"));
                return false;
            }

            // Only a cash-back amount greater than zero marks the transaction as cash back. A null
            // or zero amount leaves the flag as it was.
            if (fields.CashBackAmount.HasValue && fields.CashBackAmount.Value > 0)
            {
                // InteracMode flag is deprecated, use the transaction type directly
                transactionContext.PaymentState.CashBackTransaction = true;
            }

            // Without session keys no MAC can be calculated, so the operation is aborted before
            // any payment state is changed.
            if (_interacSessionKeyManager.KeysNeeded)
            {
                AbortOperation(OperationEventUtils.CreateFailureResult(
                               MsrOperationResult.MacGenerationError,
                               "No session keys available"));
                return false;
            }

            // An unknown account type is set to Chequing in both the event fields and the payment
            // state. The MAC block built below is computed from the payment state, so both must
            // carry the same account type.
            if (fields.AccountType == AccountType.Unspecified)
            {
                fields.AccountType =
                    transactionContext.PaymentState.AccountType = AccountType.Checking;
            }

            transactionContext.PaymentState.InteracMode = true;
            // The same sequence number goes into the event fields and the payment state, so the
            // value sent matches the value the MAC is computed over.
            fields.PosSeqNum =
                transactionContext.PaymentState.InteracSequenceNumber = _hostSupport.InteracSequenceNumber;
            
            transactionContext.PaymentState.FinalPaymentAmount = fields.TransactionAmount;
            transactionContext.PaymentState.MerchantId = MerchantId;
            transactionContext.PaymentState.TerminalId = TerminalId;

            // Every field the MAC covers has to be set on the payment state above this line. Any
            // change made to those fields after the MAC is calculated would make the MAC no longer
            // match.
            byte[] macBlock = _hostSupport.MacCalculator.GetTransactionRequestMacBlock(transactionContext.PaymentState);
            fields.Mac = CalculateMac(macBlock, _interacSessionKeyManager.MacSessionKey);

            _hostSupport.BeforeAuthorize(transactionContext.PaymentState, fields);

            return true;
        }

        /// <summary>
        /// <para>Manipulation of account type between operation event and
        /// transaction request is a bit of a flashpoint in the protocol,
        /// as the request must be signed exactly as the merchant requested,
        /// but the device polling the card without knowing any customer
        /// preferences will always report Credit for this response data.
        /// </para>
        /// </summary>
        private AccountType GetInteracAccountType(UppTransactionContext transactionContext)
        {
            // First try and determine if the card clearly specified the account type
            ChipDataElement element;
            if (transactionContext.CardData.EmvTags.TryGetElement(UppNonEmvTag.InteracAccountType, out element))
            {
                // The card's own value wins over what the merchant chose: "0" maps to Debit and
                // anything else to Credit. The result is written back into the payment state, so
                // later steps see the card's choice.
                return transactionContext.PaymentState.AccountType = (element.StringValue == "0")
                                                                         ? AccountType.Debit
                                                                         : AccountType.Credit;
            }
            // When the card gives no account type, the account type already stored in the payment
            // state is kept unchanged.
            return transactionContext.PaymentState.AccountType;
        }

        public override object Ioctl(int code, object arg)
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.Ioctl() called after disposal");
                return null;
            }
            
            LogMessage(MsrLogLevel.Debug4, "IOCTL request: 0x{0:X8}", code);

            switch (code)
            {
                // Every handled code goes through IoctlSyncWrapper, so it runs only while this
                // call holds the dispatch thread. Unknown codes fall through to the base class.
                case IOCTL_UPP_WRITE_FILE:
                    return IoctlSyncWrapper(IoctlWriteFile, arg);

                case IOCTL_UPP_WRITE_BEEP:
                    return IoctlSyncWrapper(IoctlBeep, arg);

                case IOCTL_UPP_CYCLE_OFFLINE:
                    return IoctlSyncWrapper(IoctlCycleOffline, arg);

                case IOCTL_UPP_WRITE_WARM_BOOT:
                    return IoctlSyncWrapper(IoctlWarmBoot, arg);

                case Ioctls.IOCTL_DEVICE_SET_LANGUAGE:
                    return IoctlSyncWrapper(IoctlSetDeviceLanguage, arg);

                case IOCTL_UPP_READ_VARIABLE:
                    return IoctlSyncWrapper(IoctlReadVariable, arg);

                case IOCTL_UPP_WRITE_VARIABLE:
                    return IoctlSyncWrapper(IoctlWriteVariable, arg);

                case IOCTL_UPP_READ_FIND_FILE:
                    return IoctlSyncWrapper(IoctlFindFile, arg);

                case IOCTL_UPP_WRITE_DELETE_FILE:
                    return IoctlSyncWrapper(IoctlDeleteFile, arg);

                case IOCTL_UPP_PRINT_MESSAGE:
                    return IoctlSyncWrapper(IoctlPrintMessage, arg);

                case IOCTL_UPP_READ_CONFIG:
                    return IoctlSyncWrapper(IoctlReadConfiguration, arg);

                case IOCTL_UPP_WRITE_CONFIG:
                    return IoctlSyncWrapper(IoctlWriteConfiguration, arg);

                default:
                    return base.Ioctl(code, arg);
            }
        }

        /// <summary>
        /// <para>Provides synchronization to IOCTL request functions.</para>
        /// </summary>
        /// <remarks>
        /// <para>IOCTL requests provide a mechanism for the test GUI and
        /// external toolkit implementations with direct access to the
        /// underlying device. The counterpart to this is that all of the
        /// IOCTL handlers are in effect private implementations of the
        /// MSR device driver, protected at the top level from casual
        /// access by virtue of the fact that IOCTLs can only be called
        /// by classes derived from MsrDeviceManager.</para>
        /// 
        /// <para>A handful of the IOCTLs are essentially trivial, but
        /// despite this it is nearly always dangerous to simply return
        /// a result value without first synchronizing with the event
        /// dispatching thread, by securing the dispatch thread using
        /// the <see cref="MsrDeviceBase.TrySeizeDispatchThread"/> method.</para>
        /// 
        /// <para>The reason for this is that the IOCTL handlers can in
        /// theory be called at any time, assuming the driver-level
        /// device object exists - there is no lifecycle guarantee that
        /// the officially documented startup sequence must be followed,
        /// or indeed that it will ever be followed at all times - even
        /// in release mode.</para>
        /// 
        /// <para>More commands require synchronization in cases where
        /// the called function has side affects, for example initiating
        /// a file transfer. Because there is no way for the IOCTL handler to
        /// be aware of what task the main event dispatching thread is
        /// performing, the safest thing to do is to always force the IOCTL
        /// to wait for the dispatching thread if there is one. To avoid
        /// unnecessary delays, the timeout value for seizing the dispatch
        /// thread is kept relative low.</para>
        /// 
        /// <para>In case the thread seize attempt is unsuccessful, the
        /// exception used to indicate this is the
        /// <see cref="MsrDeviceBusyException"/></para> with a simple error
        /// message.
        /// </remarks>
        private object IoctlSyncWrapper(IoctlFunction handler, object arg)
        {
            // The lock is released when the using block ends, including when the handler throws.
            using (EventQueue.Lock seize = TrySeizeDispatchThread(DefaultMessageTimeout))
            {
                if (seize.IsLockAcquired)
                {
                    return handler(arg);
                }
                
                throw new MsrDeviceBusyException("Cannot perform this IOCTL during an operation");
            }
        }

        private IDictionary IoctlWriteFile(object arg)
        {
            IDictionary argDict = arg as IDictionary;
            // Both the key checks and the casts below depend on arg being a dictionary. The
            // optional entries unpack, timeout and usedisplay default to false or 0 when absent.
            if (!(arg is IDictionary))
            {
                throw new ArgumentException("Argument is not a Dictionary", "arg");
            }
            if (!argDict.Contains("filename"))
            {
                throw new ArgumentException("Argument doesn't contain 'filename'", "arg");
            }
            if (!argDict.Contains("contents"))
            {
                throw new ArgumentException("Argument doesn't contain 'contents'", "arg");
            }

            string fileName = (String)argDict["filename"];
            byte[] contents = (byte[])argDict["contents"];
            bool unpack = ((bool?)argDict["unpack"]).GetValueOrDefault();
            int timeout = ((int?)argDict["timeout"]).GetValueOrDefault();
            bool useDisplay = ((bool?)argDict["usedisplay"]).GetValueOrDefault();
            IRbaFileWriteEvents events = (IRbaFileWriteEvents)argDict["events"];

            bool isJsonConfig = String.Equals(Path.GetFileName(fileName),
                                              "FPUPPCONFIG.JSN",
                                              StringComparison.CurrentCultureIgnoreCase);

            if (isJsonConfig)
            {
                // Fix up the serial numbers based on the existing configuration
                contents = ConfigurationManager.PreprocessJsonConfig(contents);
            }

            // Send the file
            int result = SendFileToDevice(fileName, contents, unpack, timeout, useDisplay, events);

            // The configuration is reloaded only after a successful write. A failed upload leaves
            // the cached configuration as it was.
            if (result == 0)
            {
                // If a TGZ was just uploaded, configuration may have changed - reload it
                if (String.Equals(Path.GetExtension(fileName), ".TGZ", StringComparison.CurrentCultureIgnoreCase))
                {
                    LogMessage(MsrLogLevel.Debug1, "Probable package uploaded - reloading configuration. " +
                                                   "A reboot may be required for some device settings to take effect.");
                    ConfigurationManager.Reload();
                }
                else if (isJsonConfig)
                {
                    LogMessage(MsrLogLevel.Debug1, "Configuration file uploaded - reloading configuration.");
                    ConfigurationManager.Reload();
                }
            }

            // The status is returned in a Hashtable under the "status" key. A value of 0 means
            // success.
            Hashtable ret = new Hashtable();
            ret["status"] = result;
            return ret;
        }

        private object IoctlBeep(object arg)
        {
            string strBeep = arg as string;
            BeepRequest.BeepTone beepTone;
            BeepRequest.BeepTime beepTime;
            if (strBeep != null && strBeep.Length >= 2)
            {
                // Each character is cast directly to its enum value. A result of 0 marks a value
                // that is not recognized, which then falls back to Middle or Short.
                beepTone = Utils.GetEnumValue((BeepRequest.BeepTone)strBeep[0]);
                beepTime = Utils.GetEnumValue((BeepRequest.BeepTime)strBeep[1]);

                if (beepTone == 0)
                {
                    LogMessage(MsrLogLevel.Warning,
                        "Unknown beep tone value: {0}, defaulting to {1} ({2})",
                        strBeep[0], (Char)BeepRequest.BeepTone.Middle,
                        BeepRequest.BeepTone.Middle);
                    beepTone = BeepRequest.BeepTone.Middle;
                }
                if (beepTime == 0)
                {
                    LogMessage(MsrLogLevel.Warning,
                        "Unknown beep time value: {0}, defaulting to {1} ({2})",
                        strBeep[1], (Char)BeepRequest.BeepTime.Short,
                        BeepRequest.BeepTime.Short);
                    beepTime = BeepRequest.BeepTime.Short;
                }
            }
            else
            {
                LogMessage(MsrLogLevel.Debug4,
                    "Invalid Beep IOCTL input (expect 2 character " +
                    "string, each character value 0-3), forcing to defaults");
                beepTone = BeepRequest.BeepTone.Middle;
                beepTime = BeepRequest.BeepTime.Short;
            }

            LogMessage(MsrLogLevel.Debug4, "Sending beep request: Tone: [{0}] Time: [{1}]", beepTone, beepTime);
            BeepResponse ack = CommManager.SendAndReceive<BeepResponse>(
                BeepRequest.Serialize(ConfigurationManager.DeviceEncoding, beepTone, beepTime),
                BeepResponse.Filter,
                BeepResponse.Parse
            );
            // ack is used without a null check.
            LogMessage(MsrLogLevel.Debug4, "Beep response: {0}", ack.Status);
            return null;

        }

        private string IoctlReadVariable(object arg)
        {
            if (arg == null)
            {
                return null;
            }

            string indexStr = arg as string;
            if (string.IsNullOrEmpty(indexStr))
            {
                LogMessage(MsrLogLevel.Warning, "IoctlReadVariable: Invalid input: arg is not a string: {0}", arg.GetType().Name);
                return null;
            }

            // The parsed index is cast straight to a variable id. Its range is not checked here.
            int nIndex = -1;
            if (!int.TryParse(indexStr, out nIndex))
            {
                return null;
            }

            // Get a copy of the variable
            GetVariableResponse response = ConfigurationManager.GetVariable((UppVariableId)nIndex);
            // Any status other than Success returns null, the same as an invalid argument.
            if (response.Status == GetVariableResponse.ResponseStatus.Success)
            {
                return response.Value;
            }

            return null;
        }

        private object IoctlWriteVariable(object arg)
        {
            // Arg is a string array of the index and value to set
            string[] strData = arg as string[];
            if (strData == null)
            {
                throw new ArgumentException("Argument must be a string array", "arg");
            }
            if (strData.Length < 2)
            {
                throw new ArgumentException("Argument must be a string array with 2 values", "arg");
            }
            int idx;
            if (!int.TryParse(strData[0], out idx))
            {
                throw new ArgumentException("Index 0 must be an integer value");
            }

            // Only the first two array elements are used, and any extra elements are ignored.
            return ConfigurationManager.SetVariable((UppVariableId)idx, strData[1], false);
        }

        private object IoctlFindFile(object arg)
        {
            string fileName;
            FindFileRequest.HashAlgorithm algorithm;
            if (arg is string)
            {
                fileName = (string)arg;
                algorithm = FindFileRequest.HashAlgorithm.None;
            }
            else if (arg is string[])
            {
                string[] args = (String[])arg;
                if (args.Length == 0)
                {
                    throw new ArgumentOutOfRangeException("arg", "Input array must have at least one element");
                }
                fileName = args[0];
                if (args.Length >= 2)
                {
                    // "CRC32" is matched without regard to case. Any other algorithm name throws,
                    // and a one-element array asks for no hash.
                    if (String.Compare(args[1], "CRC32", true) == 0)
                    {
                        algorithm = FindFileRequest.HashAlgorithm.Crc32;
                    }
                    else
                    {
                        throw new InvalidOperationException("Invalid HashAlgorithm value");
                    }
                }
                else
                {
                    algorithm = FindFileRequest.HashAlgorithm.None;
                }
            }
            else
            {
                throw new ArgumentException("arg", "Find file IOCTL argument must be either a string or string array");
            }

            // An empty file name returns FileNotFound without contacting the device.
            if (fileName.Length == 0)
            {
                // This is interpreted as listing all versions
                return new FindFileResult
                {
                    Result = (Char)FindFileResult.ResultStatus.FileNotFound,
                    FileSize = 0,
                    HashValue = String.Empty
                };
            }

            var findFileResponse = CommManager.SendAndReceive<FindFileResponse>(
                FindFileRequest.Serialize(ConfigurationManager.DeviceEncoding, fileName, algorithm),
                FindFileResponse.Filter,
                FindFileResponse.Parse);

            if (findFileResponse != null)
            {
                return new FindFileResult
                {
                    Result = (Char)(findFileResponse.Found
                                        ? FindFileResult.ResultStatus.Found
                                        : FindFileResult.ResultStatus.FileNotFound),
                    FileSize = findFileResponse.FileSize,
                    HashValue = findFileResponse.FileHash
                };
            }

            // A null response is reported as FileNotFound, so the caller cannot tell a timeout
            // from a missing file.
            LogMessage(MsrLogLevel.Error, "Timeout finding file: {0}", fileName);
            return new FindFileResult
            {
                Result = (Char)FindFileResult.ResultStatus.FileNotFound,
                FileSize = 0,
                HashValue = String.Empty
            };
        }

        private object IoctlDeleteFile(object arg)
        {
            string fileName = arg as string;
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Argument must be a string", "arg");
            }

            DeleteFileResponse response = CommManager.SendAndReceive<DeleteFileResponse>(
                DeleteFileRequest.Serialize(ConfigurationManager.DeviceEncoding, fileName),
                DeleteFileResponse.Filter,
                DeleteFileResponse.Parse
            );
            if (response != null)
            {
                // The status is returned as its character code. A null response returns null.
                return (char)response.Status;
            }
            return null;
        }

        private object IoctlReadConfiguration(object arg)
        {
            // Arg is a string array of the file ID and config ID to check
            string[] strData = arg as string[];
            if (!(arg is string[]))
            {
                throw new ArgumentException("Argument must be a string array", "arg");
            }
            if (strData.Length < 2)
            {
                throw new ArgumentException("Argument must be a string array with 2 values", "arg");
            }
            int file;
            if (!int.TryParse(strData[0], out file))
            {
                throw new ArgumentException("Argument string array and 1st value must be a numeric value", "arg");
            }
            int id;
            if (!int.TryParse(strData[1], out id))
            {
                throw new ArgumentException("Argument string array and 2nd value must be a numeric value", "arg");
            }

            return ConfigurationManager.GetConfigurationValue(new ConfigurationId(file, id));
        }

        private object IoctlWriteConfiguration(object arg)
        {
            // Arg is a string array of the file ID and config ID to check
            string[] strData = arg as string[];
            if (strData == null)
            {
                throw new ArgumentException("Argument must be a string array", "arg");
            }
            if (strData.Length < 3)
            {
                throw new ArgumentException("Argument must be a string array with 3 values", "arg");
            }
            int file;
            if (!int.TryParse(strData[0], out file))
            {
                throw new ArgumentException("Argument string array and 1st value must be a numeric value", "arg");
            }
            int id;
            if (!int.TryParse(strData[1], out id))
            {
                throw new ArgumentException("Argument string array and 2nd value must be a numeric value", "arg");
            }

            // Create a Config ID and use it to set the configuration value
            ConfigurationId configId = new ConfigurationId(file, id);
            // Advertising mode is re-entered only when offline advertising was the setting that
            // changed successfully.
            if (ConfigurationManager.SetConfigurationValue(configId, strData[2]))
            {
                if (configId == UppConfigurationIds.OfflineAdvertising)
                {
                    EnterAdvertisingMode();
                }
                return true;
            }

            return false;
        }

        private String IoctlPrintMessage(object arg)
        {
            string msg = arg as string;
            if (String.IsNullOrEmpty(msg))
            {
                // "?" is returned for a null or empty message, and nothing is sent to the device.
                return "?";
            }

            const int printBlockSize = 1000;

            // Use the faster printing scheme for short messages
            if (msg.Length <= printBlockSize)
            {
                PrintResponse response = CommManager.SendAndReceive<PrintResponse>(
                    PrintRequest.Serialize(ConfigurationManager.DeviceEncoding,
                        PrintRequest.PrintCommand.StartNewJob, msg),
                    PrintResponse.Filter,
                    PrintResponse.Parse,
                    15000);
                if (response == null)
                {
                    CommManager.ThrowLastError("IoctlPrintMessage_fast");
                }
                return ((Char)response.Status).ToString();
            }

            // Send message in chunks
            for (int charsSent = 0; charsSent < msg.Length; )
            {
                // With 2500 characters the chunks are 1000 (start), 1000 (continue) and 500
                // (finish). With exactly 2000 they are 1000 (start) and 1000 (finish).
                int charsRemaining = msg.Length - charsSent;

                // The length of this chunk is the lesser of the block size pr chars remaining in the string
                int chunkLength = charsRemaining > printBlockSize
                                      ? printBlockSize
                                      : charsRemaining;

                // Determine the command for this chunk
                PrintRequest.PrintCommand command;
                if (charsRemaining > printBlockSize)
                {
                    // Big message, not at the end yet
                    command = charsSent == 0
                                  ? PrintRequest.PrintCommand.StartNewJobFirstPacket
                                  : PrintRequest.PrintCommand.ContinuePrintJob;
                }
                else
                {
                    // Last part of the message - this is bit is kind of special
                    command = PrintRequest.PrintCommand.FinishPrintJob;
                }

                // Send chunk
                PrintResponse response = CommManager.SendAndReceive<PrintResponse>(
                    PrintRequest.Serialize(ConfigurationManager.DeviceEncoding, command,
                        msg.Substring(charsSent, chunkLength)),
                    PrintResponse.Filter,
                    PrintResponse.Parse,
                    15000);

                // Update what we've printed so far
                charsSent += chunkLength;

                // Check for errors
                if (response == null)
                {
                    // The partly sent job is cancelled before the error is reported, so the
                    // printer is not left with an unfinished job.
                    CancelPrintMessage(15000);
                    CommManager.ThrowLastError("IoctlPrintMessage_loop");
                }
                else if (response.Status != PrintResponse.ResultStatus.Success)
                {
                    CancelPrintMessage(15000);
                    return ((Char)response.Status).ToString();
                }
            }

            // "0" is returned once every chunk has been accepted.
            return "0";
        }

        private void CancelPrintMessage(int timeoutMs)
        {
            var cancelResponse = CommManager.SendAndReceive<PrintResponse>(
                PrintRequest.SerializeCancelPrintJob(ConfigurationManager.DeviceEncoding),
                PrintResponse.Filter,
                PrintResponse.Parse,
                timeoutMs);

            // cancelResponse is used without a null check.
            if (cancelResponse.Status != PrintResponse.ResultStatus.Success)
            {
                LogMessage(MsrLogLevel.Warning, "Canceling print operation failed: {0}", cancelResponse.Status);
            }
        }
        
        internal List<UppManifestEntry> ReadCrcManifest()
        {
            string remotePath;
            byte[] data = ReadFile("manifestcrc.txt", out remotePath);
            
            int pos = 0;
            List<UppManifestEntry> files = new List<UppManifestEntry>();
            while (pos < data.Length)
            {
                // Each manifest record is read as five tokens. Tokens 1 and 2 are joined with a
                // space into the second field of the entry. pos moves forward to the start of the
                // next record.
                string[] tokens = Utils.GetResponseTokens(data, pos, 5, out pos);
                files.Add(new UppManifestEntry(tokens[0], tokens[1]+" "+tokens[2], tokens[3], tokens[4], true));
            }
            return files;
        }

        internal byte[] ReadFile(string file)
        {
            string foundPath;
            return ReadFile(file, out foundPath);
        }
    }
}
