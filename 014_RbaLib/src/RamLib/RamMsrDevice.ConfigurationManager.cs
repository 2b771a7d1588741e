using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using RbaLib;
using RbaLib.Ram;
using RbaLib.RamMsrDevice.Command.UI;
using static MsrLib.MsrDeviceFeatureStatus;

namespace RamLib
{
    partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
    {
        private bool _enableContactless = true;
        private bool _enableIcc = true;
        private RamConfiguration _ramConfig = new RamConfiguration();
        /// <summary>
        ///     Mapping between Ram prompt Number to Language.
        /// </summary>
        internal Dictionary<String, RbaLib.RamPromptFile> RamPrompts = new Dictionary<string, RbaLib.RamPromptFile>();

        /// <summary>
        /// The default timeout value to apply when waiting for a response from TCP ram hardware for a standard, compatible command (5
        /// seconds).
        /// </summary>
        public UInt16 TcpDefaultTimeout = 5000;

        /// <summary>
        /// The default timeout value to apply when waiting for a response from the device for a
        /// standard, compatible command (3 seconds).
        /// </summary>
        public UInt16 DefaultTimeout = 3000;

        /// <summary>
        ///     The default timeout value to apply when waiting for a response from the device to
        ///     a file / configuration management command (5 seconds).
        /// </summary>
        public UInt16 ConfigTimeout = 5000;

        /// <summary>
        /// The default timeout value to apply when waiting for a response from the device to a card
        /// removal command (60 seconds).
        /// </summary>
        public UInt16 CardRemovalTimeout = 60000;

        /// <summary>
        /// The default timeout value to apply when waiting for a response from the device without a
        /// specified ceiling (65535 seconds).
        /// </summary>
        public UInt16 InfiniteTimeout = UInt16.MaxValue;

        /// <summary>
        /// The default timeout value to apply when waiting for a response from the device to a read
        /// keypad-related comman (30 seconds).
        /// </summary>
        public UInt16 ReadKeypadTimeout = 30000;

        private readonly ManualResetEvent _syncReply_event = new ManualResetEvent(false);
        private readonly object _syncLock = new object();

        public RamMsrDevice(RamCommManager commMgr, RamMsrDeviceCreateParams ramcp, MsrDeviceCreateParams cp, LogShim logShim)
            : base(cp)
        {
            ramcp.Device.Disconnected += devobj_Disconnected;

            devpath = ramcp.Device.DevicePath;
            dev = commMgr;
            // logShim is still unset when this runs unless the base constructor assigned it, in
            // which case a fresh LogShim is used.
            dev.Logger = this.logShim ?? new LogShim();
            dev.LinkLost += dev_LinkLost;
            // TCP devices get the longer TCP wait as their default, since both are set before any
            // command is sent.
            if (commMgr as TcpRamCommManager != null)
            {
                DefaultTimeout = TcpDefaultTimeout;
            }
        }

        private void dev_LinkLost(object sender, EventArgs e)
        {
            LogMessage(MsrLogLevel.Critical, "Link loss detected, aborting");
            dev.Dispose();
        }

        private void devobj_Disconnected(object sender, EventArgs e)
        {
            OnDeviceRemoved();
        }

        private void ScheduleApc(WaitCallback cb, object arg)
        {
            dev.ScheduleApc(cb, arg);
        }

        public override MsrDeviceFeatureStatus GetFeatureStatus(MsrDeviceFeature feature)
        {
            switch (feature)
            {
                case MsrDeviceFeature.CardRead:
                    return Supported;
                case MsrDeviceFeature.SigCap:
                case MsrDeviceFeature.UnsolicitedReads:
                    return NotSupported;
                case MsrDeviceFeature.AlphaKeyboard:
                default:
                    return Unknown;
            }
        }

        public override string DevicePath
        {
            get { return devpath; }
        }

        #region Device Comm
        public override void PreInitialize()
        {
            // Reading has to start before the open-link message goes out, or its reply would be
            // missed.
            dev.StartReading(HandleMessage);

            LogMessage(MsrLogLevel.Verbose, "Trying to attach to RAM device: {0}", new object[] { DevicePath });

            if (!SendOpenLinkMessage())
            {
                LogMessage(MsrLogLevel.Error, "PreInitialize(): Could not establish link to device.");
                throw new MsrFailureException("Device not responding to commands");
            }
        }

        public Compatibility CompatibilityMode
        {
            get { return _compatability; }
        }

        /// <summary>
        ///     This will populate the ManufacturerInfo
        /// </summary>
        public override void GetIdentity(MsrDeviceProperties identity)
        {
            identity.Driver = "ram";
            identity.AppManufacturer = "INGENICO";

            var version = GetVersionData(true);
            if (!version.Success)
            {
                throw new MsrFailureException("Failed to get Version info.");
            }

            identity.AppProduct = version.FullHardwareIdentifier;
            identity.FirmwareTypeCode = "ram-" + identity.AppProduct;
            identity.FirmwareVersion = version.RetailPinPadPackageRelease;
            // The first three characters of the firmware release are skipped when building the
            // compatibility profile. This must run before Initialize, which reads _compatability.
            _compatability = new Compatibility(identity.FirmwareVersion.Substring(3),
                identity.AppProduct);

            var capabilities = GetCapabilitiesData(true);
            if (!capabilities.Success)
            {
                throw new MsrFailureException("Failed to get Capabilities info.");
            }

            // The first two characters of the reported serial are dropped.
            identity.AppSerialNumber = capabilities.SerialNumber.Substring(2);
        }

        /// <summary>
        ///     Used to initialize the device state after it's been identified.
        /// </summary>
        public override void Initialize(bool laneOpen)
        {
            // Initialize depends on GetIdentity having set _compatability first, which the BIN
            // list check reads.
            SetDateTime();

            RbaLib.Ram.RamIniConfigHelpers.LoadConfigFile(this, RAM_CONFIG_INI, _ramConfig, force: true);

            // The BIN list is loaded only on firmware that supports it.
            if (_compatability.SupportsBinList)
                RbaLib.Ram.RamIniConfigHelpers.LoadConfigFile(this, BIN_LIST_INI, new BinList(), force: true);

            // set the scanner to a known state...
            SetDefaultPrinterSettings();
            SetContactlessOptions();

            // Load AID data from INI files if present
            LoadAidData_Ini();

            // make sure prompts are setup properly
            LoadLanguageFiles();

            // lane open
            SetLaneOpen(laneOpen);
        }

        /// <summary>
        ///     Get the version data of the device, using the cached value unless an update is forced.
        /// </summary>
        /// <param name="forceUpdate"></param>
        /// <returns></returns>
        public StandardRamCommands.ReadVersionResponse GetVersionData(bool forceUpdate)
        {
            // Cached data is returned only when an update isn't forced and a previous query
            // succeeded or at least produced a parsed result.
            if (!forceUpdate && _versionData != null)
            {
                return _versionData;
            }

            var response =
                SendMessageWaitReply(new StandardRamCommands.ReadVersionCommand());
            return _versionData = StandardRamCommands.ReadVersionResponse.Parse(response);
        }

        /// <summary>
        ///     Get the capabilities data of the device, using the cached value unless an update is forced.
        /// </summary>
        /// <param name="forceUpdate"></param>
        /// <returns></returns>
        public StandardRamCommands.ReadCapabilitiesResponse GetCapabilitiesData(bool forceUpdate)
        {
            if (!forceUpdate && _capabilitiesData != null)
            {
                return _capabilitiesData;
            }

            var response =
                SendMessageWaitReply(new StandardRamCommands.ReadCapabilitiesCommand());
            return _capabilitiesData =
                StandardRamCommands.ReadCapabilitiesResponse.Parse(response);
        }

        /// <summary>
        ///     Get the battery status of the device, using the cached value unless an update is forced.
        /// </summary>
        /// <param name="forceUpdate"></param>
        /// <returns></returns>
        public StandardRamCommands.BatteryResponse GetBatteryStatus(bool forceUpdate)
        {
            if (!forceUpdate && _batteryStatus != null)
            {
                return _batteryStatus;
            }

            var response =
                SendMessageWaitReply(new StandardRamCommands.BatteryStatus());
            return _batteryStatus = StandardRamCommands.BatteryResponse.Parse(response);
        }

        /// <summary>
        ///     Get Defragment status of Ram device
        /// </summary>
        /// <param name="forceUpdate"></param>
        /// <returns></returns>
        public StandardRamCommands.DfsStatusResponse GetFileSystemStatus(bool forceUpdate)
        {
            if (!forceUpdate && _dfsStatus != null)
            {
                return _dfsStatus;
            }

            var response =
                SendMessageWaitReply(new StandardRamCommands.GetDFSStatusDfsCommand());
            return _dfsStatus = StandardRamCommands.DfsStatusResponse.Parse(response);
        }
        #endregion

        #region Card Read Handling

        /// <summary>
        ///     Ask the cardholder to confirm the amount (or the currency conversion) when configured,
        ///     then continue with the given handler.
        /// </summary>
        private bool HandleConfirmAmount(FollowOnCall handler)
        {
            // DCC is detected by the presence of a currency code alone. On that path
            // DccCurrencyScale.Value throws if the scale is missing.
            var isDcc = _transactionContext.PaymentOptions.DccCurrencyCode != null;
            if (_ramConfig.ConfirmAmount)
            {
                LogMessage(MsrLogLevel.Verbose, "Confirming Amount...");
                if (handler == null)
                {
                    AbortRead(MsrOperationResult.DriverError, "No post-CardRead callback");
                }

                // Once the prompt has been sent, the follow-on only runs if the cardholder
                // accepts. Returning true marks the reply as handled either way.
                ResponseHandler responseHandler = response =>
                {
                    if (HandleConfirmAmountPromptResponse(response))
                    {
                        handler.Invoke();
                    }

                    return true;
                };

                var title = _transactionContext.PaymentOptions.PaymentMode == PaymentMode.Return
                    ? Title.Refund
                    : Title.Sale;

                IRamCommand command;
                if (!isDcc)
                {
                    command = StandardRamCommands.ReadKeypress(
                        CompatibilityMode,
                        RamPrompt.AmountOK,
                        null,
                        GetCurrentCardholderLanguage(),
                        _ramConfig.DefaultLanguage,
                        "AMOUNT",
                        _transactionContext.PaymentOptions.Amount.ToString(),
                        this);
                }
                else
                {
                    command = DccConfirmation.GetConfirmScreen(
                        title,
                        GetCurrentCardholderLanguage(),
                        _transactionContext.PaymentOptions.Amount.Value,
                        _transactionContext.PaymentOptions.DccCurrencyCode,
                        (ushort)_transactionContext.PaymentOptions.DccCurrencyScale.Value,
                        false,
                        decimal.Zero,
                        0,
                        false,
                        decimal.Zero,
                        0,
                        DccMarkupType.Unsupported,
                        CompatibilityMode);
                }

                SendAsyncSimpleCommand(command, responseHandler);
                return true;
            }

            // With no confirmation configured, the follow-on runs straight away on this thread.
            handler.Invoke();
            return true;
        }

        /// <summary>
        ///     Raise the card read event when requested, otherwise continue with the amount confirmation.
        /// </summary>
        private void TryRaisePaymentCardReadEvent(FollowOnCall handler)
        {
            if (_transactionContext.PaymentOptions.EnableCardReadEvent)
            {
                // When the card read event is raised, the amount confirmation is deferred until
                // the host completes the event; the continuation travels in UserData.
                FollowOnCall continuation = () =>
                {
                    HandleConfirmAmount(handler);
                };

                _handlingCardReadEvent = true;
                var eventFields = GetCurrentMsrOperationEventFields();
                eventFields.NotificationType = MsrEventNotificationType.Informational;
                eventFields.EventType = MsrEventType.CardRead;
                eventFields.CashBackAmount = null;

                var callbacks = new CardReadEventCallbacks(CurrentOperation, logShim);
                callbacks.UserData = continuation;
                callbacks.EventComplete += DoCardReadEventComplete;
                eventFields.EventCallbacks = callbacks;

                OnOperationEvent(eventFields);
                return;
            }

            HandleConfirmAmount(handler);
        }

        private void DoCardReadEventComplete(MsrEventInternalCallbacks obj)
        {
            LogMessage(
                MsrLogLevel.Debug3,
                "CardRead event processing completed with state = {0}",
                obj.EventState.ToString());
            // The continuation is queued through the comm manager rather than run on the host's
            // callback thread.
            ScheduleApc(UpdatePaymentOptionsAndContinueTransaction, obj);
        }

        /// <summary>
        ///     Apply the payment options returned by the card read event and continue the transaction.
        /// </summary>
        private void UpdatePaymentOptionsAndContinueTransaction(object state)
        {
            var callbacks = (CardReadEventCallbacks)state;
            var followOn = (FollowOnCall)callbacks.UserData;
            var newOptions = callbacks.NewPaymentOptions;

            if (newOptions != null)
            {
                LogMessage(MsrLogLevel.Verbose, "Applying new payment options...");

                if (newOptions.DccCurrencyScale.HasValue)
                {
                    LogMessage(MsrLogLevel.Debug4, "Updating DccCurrencyScale: {0}", newOptions.DccCurrencyScale);
                    _transactionContext.PaymentOptions.DccCurrencyScale = newOptions.DccCurrencyScale;
                }

                if (newOptions.DccExchangeRate.HasValue)
                {
                    LogMessage(MsrLogLevel.Debug4, "Updating DccExchangeRate: {0}", newOptions.DccExchangeRate);
                    _transactionContext.PaymentOptions.DccExchangeRate = newOptions.DccExchangeRate;
                }

                if (newOptions.DccCurrencyCode != null)
                {
                    LogMessage(MsrLogLevel.Debug4, "Updating DccCurrencyCode: {0}", newOptions.DccCurrencyCode);
                    _transactionContext.PaymentOptions.DccCurrencyCode = newOptions.DccCurrencyCode;
                }

                if (newOptions.DisplayLines != null)
                {
                    _transactionContext.PaymentOptions.DisplayLines = newOptions.DisplayLines;
                }

                // A null, zero or unchanged amount leaves the current amount alone, so the host
                // cannot set the amount to zero here.
                if (newOptions.Amount.HasValue
                    && newOptions.Amount != decimal.Zero
                    && newOptions.Amount != _transactionContext.PaymentOptions.Amount)
                {
                    LogMessage(
                        MsrLogLevel.Debug4,
                        "Updating Amount: {0} to {1}",
                        _transactionContext.PaymentOptions.Amount,
                        newOptions.Amount);
                    _transactionContext.PaymentOptions.Amount = newOptions.Amount;
                }

                if (newOptions.ChipData != null)
                {
                    LogMessage(MsrLogLevel.Debug4, "Updating ChipData...");
                    _transactionContext.PaymentOptions.ChipData = newOptions.ChipData;
                }

                if (newOptions.DisableUserCancel)
                {
                    _transactionContext.PaymentOptions.DisableUserCancel = newOptions.DisableUserCancel;
                }

                // The validation mode is replaced whenever it differs, null included. Supplemental
                // MAC data is copied only along with a mode change.
                if (newOptions.ValidationMode != _transactionContext.PaymentOptions.ValidationMode)
                {
                    LogMessage(
                        MsrLogLevel.Verbose,
                        "Updating Validation mode to '{0}'.",
                        newOptions.ValidationMode.ToString());
                    _transactionContext.PaymentOptions.ValidationMode = newOptions.ValidationMode;
                    _transactionContext.PaymentOptions.SupplementalMacData = newOptions.SupplementalMacData;
                }
            }

            // Any display the host changed during the event is cleared before the transaction
            // continues.
            if (_redisplayRequired)
            {
                _redisplayRequired = false;
                SendMessageWaitReply(StandardRamCommands.ClearDisplay());
            }

            if (followOn != null)
            {
                followOn.Invoke();
                return;
            }

            AbortRead(MsrOperationResult.DriverError, "No post-CardRead callback");
        }

        private void LogChipData(string label, ChipData chipData)
        {
            LogMessage(MsrLogLevel.Verbose, "{0}: {1} tags", label, chipData.Count);
        }

        #endregion

        #region IRamConfigurationManager Methods

        /// <summary>
        ///     Open a download session for writing configuration files.
        /// </summary>
        public void OpenSession()
        {
            SendCommand(
                new StandardRamCommands.OpenDownloadSessionCfsCommand(),
                "Could not open config download session.",
                "WriteConfigFileTetra(): Opened CFS session");
        }

        /// <summary>
        ///     Close a download session for writing configuration files.
        /// </summary>
        /// <remarks>
        ///     Even though the device will automatically close a download session once you initiate
        ///     a defragmentation call (CommitSession), we require that you close your session to
        ///     keep this API consistent.
        /// </remarks>
        public void CloseSession()
        {
            SendCommand(
                new StandardRamCommands.CloseDownloadSessionCfsCommand(),
                "Could not finalize config download session.",
                "WriteConfigFileTetra(): Closed CFS session");
        }

        /// <summary>
        ///     Apply changes made during a download session by initiating a defragmentation routine.
        /// </summary>
        /// <remarks>
        ///     Even though the device will automatically close a download session once you initiate
        ///     a defragmentation call (CommitSession), the call will return immediately while the
        ///     device continues to defragment filesystem space.
        /// </remarks>
        public void CommitSession()
        {
            SendCommand(
                new StandardRamCommands.DeFragmentCFSCfsCommand(),
                "Could initiate defrag to finalize download session.",
                "WriteConfigFileTetra(): Finalized CFS session");
        }

        /// <summary>
        ///     Write a configuration file to device.
        /// </summary>
        /// <param name="name">Name of the file (limit 12 characters)</param>
        /// <param name="data">Contents of the file...</param>
        /// <returns>True if successful</returns>
        public Boolean WriteConfigFile(String name, Byte[] data)
        {
            // The name is measured in characters, but the packet field holds 12 bytes, so the name
            // must be plain ASCII to fit.
            if (name.Length > 12)
            {
                throw new ArgumentException("Config file name limit is 12 characters", "name");
            }

            var response = SendMessageWaitReply(
                new StandardRamCommands.OpenDownloadSessionCfsCommand());
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException("Could not open config download session.");
            }

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "WriteConfigFile(): Opened CFS session");

            var length = data.Length;

            // Prepare packet layout: the name in bytes 0 to 11 and the length as a little-endian
            // Int32 in bytes 12 to 15. The 12-character limit above keeps the name from
            // overwriting the length.
            var preparePacket = new Byte[16];
            Encoding.ASCII.GetBytes(name).CopyTo(preparePacket, 0);
            BitConverter.GetBytes(length).CopyTo(preparePacket, 12);

            response =
                SendMessageWaitReply(
                    new StandardRamCommands.RequestWriteFileCfsCommand(preparePacket));
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException("Could not prepare config file for download.");
            }

            LogMessage(
                MsrLib.Logging.MsrLogLevel.Debug1,
                "WriteConfigFile(): Prepared to upload {0} ({1} bytes)",
                name,
                length);

            var totalWrittenLength = 0;
            // A do-while sends at least one block, so an empty file still goes out as a single
            // zero-length block.
            do
            {
                var remainingDataLength = length - totalWrittenLength;

                var toWriteLength = remainingDataLength;
                // Blocks are capped at MaxConfigFileLength. A file twice that size plus one byte
                // goes out as three blocks.
                if (toWriteLength >= MaxConfigFileLength)
                {
                    toWriteLength = MaxConfigFileLength;
                }

                var toWriteData = new Byte[toWriteLength];
                Array.Copy(data, totalWrittenLength, toWriteData, 0, toWriteLength);

                response =
                    SendMessageWaitReply(new StandardRamCommands.WriteFileBlockCfsCommand(toWriteData));

                if (response == null)
                {
                    throw new MsrLib.MsrFailureException("WriteConfigFile(): No reply from device");
                }

                if (!response.IsSuccess)
                {
                    LogMessage(
                        MsrLib.Logging.MsrLogLevel.Information,
                        "WriteConfigFile(): Received error response: 0x{0:X4}",
                        response.ResponseCode);
                    // A rejected block returns false while the download session is still open;
                    // only missing replies and session steps throw.
                    return false;
                }

                totalWrittenLength += toWriteLength;
            }
            while (totalWrittenLength < data.Length);

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "WriteConfigFile(): Wrote file");

            // The file is only added after every block has been accepted, and the session is
            // closed last.
            response = SendMessageWaitReply(new StandardRamCommands.AddFileCfsCommand());
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException("Could not finalize config download session.");
            }

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "WriteConfigFile(): Committed file");

            response = SendMessageWaitReply(
                new StandardRamCommands.CloseDownloadSessionCfsCommand());
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException("Could not finalize config download session.");
            }

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "WriteConfigFile(): Closed CFS session");

            return true;
        }

        /// <summary>
        ///     Send specific command with logging and error checking.
        /// </summary>
        /// <param name="command">RAM command</param>
        /// <param name="errorMessage">Message to be displayed in the case of error.</param>
        /// <param name="successMessage">Message to be displayed in the case of success.</param>
        private Boolean SendCommand(
            IRamCommand command,
            string errorMessage,
            string successMessage,
            params object[] args)
        {
            var response = SendMessageWaitReply(command);
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException(errorMessage);
            }

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, successMessage, args);
            return response.IsSuccess;
        }

        /// <summary>
        ///     Write Configuration files to file from path and send report via callback
        /// </summary>
        /// <param name="path">path to file</param>
        /// <param name="name">name of the file</param>
        /// <param name="chunkSize">size of each chunk</param>
        /// <param name="length">length of the data</param>
        /// <param name="reportStartOverride">callback telling how to report start</param>
        /// <param name="reportProgressOverride">callback telling how to report progress, recieves total data written as arg</param>
        public bool WriteTetraConfigFile(
            string path,
            string name,
            int chunkSize,
            long length,
            Action reportStartOverride,
            Action<long> reportProgressOverride)
        {
            return WriteTetraConfigFile(
                name,
                length,
                FillCommands(path, chunkSize).ToList(),
                reportStartOverride,
                reportProgressOverride);
        }

        /// <summary>
        ///     Write byte array to a configuration file and send report via callback
        /// </summary>
        /// <param name="name">name of the file</param>
        /// <param name="chunkSize">size of each chunk</param>
        /// <param name="contents">contents to write</param>
        /// <param name="reportStartOverride">callback telling how to report start</param>
        /// <param name="reportProgressOverride">callback telling how to report progress, recieves total data written as arg</param>
        public bool WriteTetraConfigFile(
            string name,
            int chunkSize,
            byte[] contents,
            Action reportStartOverride,
            Action<long> reportProgressOverride)
        {
            return WriteTetraConfigFile(
                name,
                contents.Length,
                FillCommands(contents, chunkSize).ToList(),
                reportStartOverride,
                reportProgressOverride);
        }

        /// <summary>
        ///     Fill chunk list from a file
        /// </summary>
        internal IList<StandardRamCommands.WriteFileBlockCfsCommand> FillCommands(
            string path,
            int chunkSize)
        {
            return RamFileManager.GetFileChunks(path, chunkSize)
                .Select(chunk =>
                    new StandardRamCommands.WriteFileBlockCfsCommand(chunk))
                .ToList();
        }

        /// <summary>
        ///     Fill chunk list from a byte array
        /// </summary>
        internal IList<StandardRamCommands.WriteFileBlockCfsCommand> FillCommands(
            byte[] contents,
            int chunkSize)
        {
            return RamFileManager.GetFileChunks(contents, chunkSize)
                .Select(chunk =>
                    new StandardRamCommands.WriteFileBlockCfsCommand(chunk))
                .ToList();
        }

        /// <summary>
        ///     Send a list of write block messages to a Tetra device
        /// </summary>
        /// <param name="name">name of the file</param>
        /// <param name="length">length of the data</param>
        /// <param name="commands">write block commands to send</param>
        internal bool WriteTetraConfigFile(
            string name,
            long length,
            IList<StandardRamCommands.WriteFileBlockCfsCommand> commands,
            Action reportStartOverride,
            Action<long> reportProgressOverride)
        {
            if (reportStartOverride != null)
                reportStartOverride.Invoke();
            else
                DisplayText(DisplayLine.ConfirmAmount, name);

            if (reportProgressOverride != null)
                reportProgressOverride.Invoke(0);
            else
                DisplayText(DisplayLine.ConfirmAmount, string.Format("{0}K/{1}K", 0, length / 1024));

            var commandProportion = 50;
            // The wait grows with the file size, one millisecond for every 50 bytes, and never
            // drops below DefaultTimeout. A 1,000,000-byte file gets 20,000 ms; a 10,000-byte file
            // keeps the default.
            var writeBlockTimeout = (int)Math.Max(DefaultTimeout, length / commandProportion);

            var response =
                SendMessageWaitReply(
                    StandardRamCommands.RequestWriteFileTetraCfsCommand.Get(name, length), writeBlockTimeout);
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException("Could not prepare config file for download.");
            }

            LogMessage(
                MsrLib.Logging.MsrLogLevel.Debug1,
                    "WriteConfigFileTetra(): Prepared to upload {0} ({1} bytes)",
                        name,
                        length);

            long writtenLength = 0;
            // Progress advances by an even share of the length per block, so integer division
            // drops the remainder; 10,000 bytes in 3 blocks counts 3,333 per block and reports
            // 9,999 at the end.
            long lengthIncrement = length / commands.Count;

            foreach (var command in commands)
            {

                // do actual writes

                var cfsResponse = (RamCfsResponse)SendMessageWaitReply(command, writeBlockTimeout);

                // The counter moves on before the reply is checked, so a failed block has already
                // been counted and may have been reported.
                writtenLength += lengthIncrement;
                // Progress is shown only on every tenth block. If there are more blocks than bytes
                // the share is zero, and this division throws DivideByZeroException.
                if (writtenLength / lengthIncrement % 10 == 0)
                {
                    if (reportProgressOverride != null)
                        reportProgressOverride.Invoke(writtenLength);
                    else
                        DisplayText(DisplayLine.ConfirmAmount, string.Format("{0}K/{1}K", writtenLength / 1024, length / 1024));
                }

                if (cfsResponse == null)
                {
                    throw new MsrLib.MsrFailureException("WriteConfigFileTetra(): No reply from device");
                }

                // A full filesystem triggers a defragmentation and then fails this write. The
                // caller has to retry once the device has finished defragmenting.
                if (!cfsResponse.IsSuccess && cfsResponse.ReturnCode == RamCfsResponse.DeFragmentationRequired)
                {
                    SendMessageWaitReply(new StandardRamCommands.DeFragmentCFSCfsCommand());
                    LogMessage(
                        MsrLib.Logging.MsrLogLevel.Information,
                        "WriteConfigFileTetra(): Received defrag response: 0x{0:X4}",
                        cfsResponse.ResponseCode);
                    return false;
                }

                if (!cfsResponse.IsSuccess)
                {
                    LogMessage(
                        MsrLib.Logging.MsrLogLevel.Information,
                        "WriteConfigFileTetra(): Received error response: 0x{0:X4}",
                        cfsResponse.ResponseCode);
                    return false;
                }
            }

            // SendCommand throws instead of returning false on failure, so this early return never
            // actually runs.
            if (!SendCommand(new StandardRamCommands.AddFileCfsCommand(),
                "Could not finalize file download.",
                "WriteConfigFileTetra(): Committed file"))
                return false;

            if (reportProgressOverride == null)
                DisplayText(DisplayLine.ConfirmAmount, string.Format("{0}K/{1}K", writtenLength / 1024, writtenLength / 1024));
            else
                reportProgressOverride.Invoke(writtenLength);

            return true;
        }

        /// <summary>
        ///     List configuration files on device.
        /// </summary>
        /// <returns>Dictionary where Hash: Name, Value: Size</returns>
        public Dictionary<string, int> ListConfigFiles()
        {
            var response =
                SendMessageWaitReply(new StandardRamCommands.OpenDownloadSessionCfsCommand());
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException("Could not open config download session.");
            }

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "ListConfigFiles(): Opened CFS session");

            response =
                SendMessageWaitReply(new StandardRamCommands.RequestListOfFilesCfsCommand());
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException("ListConfigFiles(): Unable to list files");
            }

            var allData = new List<byte>(response.Data);
            // A response code of 1536 means more list data follows. The chunks are joined before
            // parsing, because one entry can span two replies.
            while (response.ResponseCode == 1536)
            {
                response =
                    SendMessageWaitReply(
                        new StandardRamCommands.RequestListOfFilesCfsCommand());
                allData.AddRange(response.Data);
            }

            LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "CFS Version: {0}", allData[0]);
            LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "CFS Release: {0}", allData[1]);
            LogMessage(
                MsrLib.Logging.MsrLogLevel.Verbose,
                "CFS Status: 0x{0:X2}{1:X2}",
                allData[2],
                allData[3]);
            LogMessage(
                MsrLib.Logging.MsrLogLevel.Verbose,
                "CFS CRC: 0x{0:X2}{1:X2}",
                allData[4],
                allData[5]);
            // The year is stored little-endian in bytes 6 and 7; low byte 0xE4 with high byte 0x07
            // gives 2020. Month, day, hour and minute follow, one byte each.
            var date = new DateTime(
                allData[7] << 8 | allData[6],
                allData[8],
                allData[9],
                allData[10],
                allData[11],
                0);
            LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "CFS Last Updated: {0}", date);

            var files = new Dictionary<string, int>();
            // After the 12-byte header, each entry is 20 bytes: a 12-byte ASCII name followed by a
            // little-endian Int32 size. If the data ends partway through an entry, CopyTo throws.
            for (var i = 12; i < allData.Count; i += 20)
            {
                var entryBuffer = new byte[20];
                allData.CopyTo(i, entryBuffer, 0, 20);

                var filename = Encoding.ASCII.GetString(entryBuffer, 0, 12);
                var filesize = BitConverter.ToInt32(entryBuffer, 12);

                // Names are not trimmed, so any padding inside the 12-byte field stays in the key.
                files.Add(filename, filesize);
            }

            response =
                SendMessageWaitReply(new StandardRamCommands.CloseDownloadSessionCfsCommand());
            if (!response.IsSuccess)
            {
                throw new MsrLib.MsrFailureException("Could not finalize config download session.");
            }

            LogMessage(
                MsrLib.Logging.MsrLogLevel.Debug1,
                "ListConfigFiles(): Closed CFS session");

            return files;
        }

        /// <summary>
        ///     List configuration files on device.
        /// </summary>
        /// <returns>Dictionary where Hash: Name, Value: Size</returns>
        public Dictionary<string, string> ListConfigFilesTetra()
        {
            var files = new List<byte[]>();
            IRamResponse response;
            do
            {
                response = SendMessageWaitReply(
                    new StandardRamCommands.RequestListOfFilesTetraCfsCommand());
                if (!response.IsSuccess)
                {
                    throw new MsrLib.MsrFailureException("ListConfigFilesTetra(): Unable to enumerate files");
                }

                int blockNum = response.Data[0];
                LogMessage(
                    MsrLib.Logging.MsrLogLevel.Verbose,
                    "CFS Block #: {0}",
                    blockNum);

                int blockFileCount = response.Data[1];
                LogMessage(
                    MsrLib.Logging.MsrLogLevel.Verbose, "CFS Block File Count: {0}", blockFileCount);

                files.Add(response.Data);
            } while (response.ResponseCode == 1536);

            return ParseListFilesResponse(files);
        }

        /// <summary>
        ///     Parse the response from List Files Tetra command.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>keypair of file name / file size</returns>
        private Dictionary<string, string> ParseListFilesResponse(List<byte[]> data)
        {
            var files = new Dictionary<string, string>();

            var blockNum = 0;
            foreach (var block in data)
            {
                const int blockHeaderLength = 2;
                const int encodedDataLengh = 6;
                var firstFileIndex = blockHeaderLength;
                // Only block 0 carries the 6-byte summary after the 2-byte header, so its first
                // entry starts at offset 8; later blocks start at offset 2.
                if (blockNum == 0)
                {
                    firstFileIndex += encodedDataLengh;
                }

                if (block[0] == blockNum)
                {
                    // Each block must carry the next sequence number starting at zero; a missing,
                    // repeated or reordered block aborts the whole listing.
                    ++blockNum;
                }
                else
                {
                    throw new MsrLib.MsrFailureException("ListConfigFilesTetra(): Expected block #");
                }

                int fileCount = block[1];
                for (var currentFile = 0; currentFile < fileCount; ++currentFile)
                {
                    var filenameLength = block[firstFileIndex];
                    var filenameByte = new byte[filenameLength];
                    Array.Copy(block, firstFileIndex + 1, filenameByte, 0, filenameLength);

                    var filesizeByte = new byte[3];
                    Array.Copy(
                        block,
                        firstFileIndex + 1 + filenameLength,
                        filesizeByte,
                        0,
                        3);

                    // Each entry is a 1-byte name length, the name, then 3 bytes of size, so a
                    // 7-character name advances the cursor by 11.
                    firstFileIndex += 1 + filenameLength + 3;

                    var filename = Encoding.ASCII.GetString(filenameByte);
                    // The size stays as the 3 ASCII characters sent by the device and is not
                    // converted to a number.
                    var filesize = Encoding.ASCII.GetString(filesizeByte);

                    // Dictionary.Add throws on a repeated file name, so two entries with the same
                    // name abort the parse.
                    files.Add(filename, filesize);
                }
            }

            return files;
        }

        /// <summary>
        ///     Reads the specified file from the devices flash memory.
        /// </summary>
        /// <param name="filename">The name of the file to read.</param>
        /// <param name="hash">The MD5 hash of the file.</param>
        /// <returns>A <see cref="TextReader" /> allowing you to read the contents of the specified file or null if the file wasn't found.</returns>
        public TextReader OpenConfigFile(string filename, out Byte[] hash)
        {
            hash = null;

            try
            {
                var file = ReadFile(filename);

                // A missing file returns null with no hash. Read errors are logged and also come
                // back as null, so callers can't tell the two apart.
                if (file == null)
                {
                    return null;
                }

                hash = RbaLib.Utilities.Hash.GetMd5Bytes(file);

                return new StreamReader(new MemoryStream(file));
            }
            catch (Exception ex)
            {
                LogMessage(
                    MsrLib.Logging.MsrLogLevel.Error,
                    "Error opening configuration file: {0}",
                    ex);
                // ignore for now.
            }

            return null;
        }

        /// <summary>
        ///     Read the specified file from the devices flash with an MD5 hash
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        public Byte[] OpenFileWithHash(
            string filename,
            out String hash,
            RbaLib.Utilities.HashType type = RbaLib.Utilities.HashType.Md5)
        {
            var file = ReadFile(filename);

            hash = null;
            if (file == null)
            {
                return null;
            }
            hash = RbaLib.Utilities.Hash.GetHash(file, type);

            return file;
        }
        #endregion

        #region Data Members

        #region Output Events/Data

        internal RamConfiguration Configuration
        {
            get { return _ramConfig; }
        }
        #endregion

        #endregion

        #region Static Card Data

        static RamMsrDevice()
        {
            AmountDolTags = new List<RamUtil.TagData>();
            OnlineDolTags = new List<RamUtil.TagData>();
            ResponseDolTags = new List<RamUtil.TagData>();
            ContactlessResponseDolTags = new List<RamUtil.TagData>();
            ContactlessOnlineDolTags = new List<RamUtil.TagData>();
            // The DOL tag lists are created empty before InitializeDolData fills them.
            InitializeDolData();
        }

        #endregion

        public void Log(MsrLib.Logging.MsrLogLevel logLevel, string message)
        {
            LogMessage(logLevel, message);
        }

        public void Log(MsrLib.Logging.MsrLogLevel logLevel, string message, params object[] args)
        {
            LogMessage(logLevel, message, args);
        }
    }
}
