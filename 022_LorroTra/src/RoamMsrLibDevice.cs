/*
 * Connects to a USB payment reader through a device manager and adapts it to the MsrLib driver
 * base, turning driver calls into configuration and transaction commands. PreInitialize creates
 * the status and progress handlers and then blocks in ConnectToRoamDevice until _configurationData
 * holds an application serial number. Initialize then loads per-serial EMV XML files from local
 * storage, and ConfigureDevice pushes public keys, AID lists, contactless settings and DOL lists
 * to the reader. Configuration commands block through WaitMethodCall until their response handler
 * signals or times out. Payments and card reads instead start with one non-blocking transaction
 * command, after which handler callbacks into public methods such as RaisePaymentCardReadEvent,
 * DoAuthorization, DoFinalize and CompleteOperation raise operation events to the caller.
 * _configurationData, _transactionData and _emvFileData hold the shared state, and Ioctl adds
 * firmware update, raw command, EMV reload and beep operations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Util;
using RbaLib.Utilities;
using LorroTra.Configuration;
using LorroTra.Data;
using LorroTra.Data.Configuration;
using LorroTra.Data.Dol;
using LorroTra.Data.Emv;
using LorroTra.Data.Ioctl;
using LorroTra.Data.Transaction;
using LorroTra.Handlers;
using LorroTra.Managers;
using melmelor;
using FileVersionInfo = melmelor.FileVersionInfo;
using DeviceStatusHandler = LorroTra.Handlers.DeviceStatusHandler;
using ProgressHandler = LorroTra.Handlers.ProgressHandler;

namespace LorroTra
{
    /// <summary>
    /// Each instance owns one Device and one RoamDeviceManager; the handler objects it creates are
    /// constructed with this instance and call back into its public methods.
    /// </summary>
    internal class RoamMsrLibDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// Both values are derived once from DevicePath in the constructor and passed to the Device
        /// built in ConnectToRoamDevice.
        /// </summary>
        private string _deviceName;
        private string _deviceAddress;
        private readonly RoamDeviceManager _devMgr;
        /// <summary>
        /// Replaced on each ConnectToRoamDevice call and by SetDevice; UnregisterDeviceHandlers
        /// disconnects whichever instance is current at that moment.
        /// </summary>
        private Device _device;
        private DeviceStatusHandler _deviceStatusHandler;
        private ProgressHandler _progressHandler;

        /// <summary>
        /// Null until an EMV file is parsed; while it is null, ConfigureDevice leaves keys and AID
        /// lists cleared, contactless stays disabled, and EmvStartTransaction forces swiped entry.
        /// </summary>
        private EmvFileData _emvFileData;
        /// <summary>
        /// Created lazily by GetConfigurationData; ConnectToRoamDevice polls its serial number, and
        /// GetIdentity, Initialize and IoctlWriteFile read from it, so those need a completed
        /// connection.
        /// </summary>
        private ConfigurationData _configurationData;
        /// <summary>
        /// Replaced with a new instance by BeginPayment for every payment; RequestRead keeps an
        /// existing instance and only resets its PaymentState.
        /// </summary>
        private TransactionData _transactionData;

        /// <summary>
        /// Set under _handlerLock by RegisterDeviceHandlers and cleared by
        /// UnregisterDeviceHandlers, so a second removal finds it false and skips the disconnect
        /// and unregister calls.
        /// </summary>
        private bool _deviceHandlersRegistered;

        // Lock to ensure device handlers are registered with library-level managers
        // exactly once for each device and unregistered when device is removed.
        private static readonly object _handlerLock = new object();

        /// <summary>
        /// Continuation stored in the card read event's UserData;
        /// UpdatePaymentOptionsAndContinueTransaction invokes it once the caller has finished
        /// handling the card read.
        /// </summary>
        public delegate void FollowOnCall();

        /// <summary>
        /// Creates the configuration data on first access, so callers never receive null; no code
        /// here reassigns the field afterwards.
        /// </summary>
        public ConfigurationData GetConfigurationData()
        {
            return _configurationData ?? (_configurationData = new ConfigurationData());
        }

        /// <summary>
        /// Same lazy creation as GetConfigurationData, but BeginPayment replaces the instance, so a
        /// reference taken before a payment starts no longer matches the field.
        /// </summary>
        public TransactionData GetTransactionData()
        {
            return _transactionData ?? (_transactionData = new TransactionData());
        }

        /// <summary>
        /// Exposes the base class's CurrentOperation, which can be null between operations, as
        /// TearDownPaymentOperation allows for.
        /// </summary>
        public MsrDeviceOperationBase GetCurrentOperation()
        {
            return CurrentOperation;
        }



        /// <summary>
        /// Builds the device manager and derives the name and address used later by
        /// ConnectToRoamDevice; no communication with the reader happens here.
        /// </summary>
        public RoamMsrLibDevice(MsrDeviceCreateParams cp) : base(cp)
        {
            DevicePath = cp.DevicePath;
            _devMgr = new RoamDeviceManager(MelmeLor.getDeviceManager(DeviceType.APPLICATION_PROCESSOR));
            LogMessage(MsrLogLevel.Info, "Device Path: " + cp.DevicePath);
            _deviceName = cp.DevicePath.Remove(cp.DevicePath.LastIndexOf("#")).Replace("?", "").Replace("\\", "");
            // The address is computed from the whole path, including the part after the last '#'
            // that the name drops.
            _deviceAddress = HexUtil.HexFromAscii(cp.DevicePath);
        }

        /// <summary>
        /// Getter-only auto-property, so the constructor is the only place it can be assigned.
        /// </summary>
        public override string DevicePath { get; }

        /// <summary>
        /// The handlers must exist before ConnectToRoamDevice runs, because RegisterDeviceHandlers
        /// hands these fields to the device manager; reversing the order would pass null handlers.
        /// </summary>
        public override void PreInitialize()
        {
            _deviceStatusHandler = new DeviceStatusHandler(this);
            _progressHandler = new ProgressHandler(this);
            ConnectToRoamDevice();
        }

        /// <summary>
        /// Each pass initializes the device, waiting up to 10 seconds on the status handler, then
        /// requests device capabilities, waiting up to 10 seconds more; the loop ends once a
        /// non-empty application serial number is stored.
        /// </summary>
        public void ConnectToRoamDevice()
        {
            var timeout = 60000;
            var timeoutStart = Environment.TickCount;
            LogMessage(MsrLogLevel.Info, "Roam Device Name: " + _deviceName); //Device.USBDeviceName		
            LogMessage(MsrLogLevel.Info, "Roam Device Address: " + _deviceAddress); //Device.USBDeviceAddress
            LogMessage(MsrLogLevel.Info, $"Roam Communication Type: {CommunicationType.USB}");
            // A new Device is built on every call, so a reconnect replaces any earlier _device.
            _device = new Device(_deviceName, _deviceAddress, CommunicationType.USB);

            // Register device event handlers with library-level managers
            RegisterDeviceHandlers();

            // The null-conditional keeps the loop running while _configurationData has not yet
            // been created, as well as while the serial is null or empty.
            while (string.IsNullOrEmpty(_configurationData?.ApplicationSerialNumber))
            {
                LogMessage(MsrLogLevel.Info, "Roam InitializeDevice being called.");
                WaitMethodCall(() => { _devMgr.InitializeDevice(_device); }, _deviceStatusHandler);
                try
                {
                    LogMessage(MsrLogLevel.Info, "Roam SendConfigurationCommand(Command.GetDeviceCapabilities) being called.");
                    // Failures are only logged so that the loop retries initialization instead of
                    // abandoning the connection attempt.
                    SendConfigurationCommand(Command.GetDeviceCapabilities);
                }
                catch (Exception e)
                {
                    LogMessage(MsrLogLevel.Warning, e.ToString());
                }

                // Checked only after a full attempt: with the 60000 ms limit and attempts of 20
                // seconds each, the checks at 20, 40 and 60 seconds pass and the exception comes
                // after the fourth attempt, at 80 seconds.
                if (Environment.TickCount - timeoutStart > timeout)
                {
                    throw new TimeoutException("Timed out trying to connect to device.");
                }
            }

            // Set only after a serial number has been read, never on the timeout path.
            _deviceStatusHandler.IsConnected = true;
        }

        /// <summary>
        /// Replaces the device object without re-registering handlers or repeating the connection
        /// loop.
        /// </summary>
        public void SetDevice(Device device)
        {
            _device = device;
        }

        /// <summary>
        /// Sends ReadVersion, retrying once if VersionInfo is still null, and fills identity from
        /// the results; _configurationData is non-null here because the connection loop only ends
        /// once it holds a serial.
        /// </summary>
        public override void GetIdentity(MsrDeviceProperties identity)
        {
            LogMessage(MsrLogLevel.Info, "RoamMsrDevice GetIdentity");
            identity.Driver = "rua";
            identity.AppManufacturer = "ingenico";

            Log(MsrLogLevel.Info, "Command.ReadVersion called.");
            SendConfigurationCommand(Command.ReadVersion);

            if (_configurationData.VersionInfo == null)
            {
                // Timing issue, retry ReadVersion
                SendConfigurationCommand(Command.ReadVersion);
            }

            var versionInfo = _configurationData.VersionInfo;
            if (versionInfo == null)
            {
                throw new MsrFailureException("Failed to get Version info.");
            }

            var readerVersion = _configurationData.ReaderVersion;
            if (readerVersion == null)
            {
                throw new MsrFailureException("Failed to get Reader Version.");
            }


            // AppProduct is the first space-separated word of the reader version: a version of
            // "X10 1.2" gives "X10", and FirmwareTypeCode below then becomes "rua-X10".
            identity.AppProduct = readerVersion.Split(' ').First();
            // Keeps the last 8 characters of the serial, so ABCD12345678 yields 12345678; a serial
            // shorter than 8 characters makes Substring throw ArgumentOutOfRangeException.
            identity.AppSerialNumber = _configurationData.ApplicationSerialNumber.Substring(_configurationData.ApplicationSerialNumber.Length - 8);
            identity.AppSerialNumber2 = _configurationData.ApplicationSerialNumber;
            // Takes the first non-null user file version; when there is none, FirmwareVersion is
            // left as it was.
            var appVersion = versionInfo.getUserFileVersions().FirstOrDefault(x => x != null);
            if (appVersion != null)
            {
                var app = appVersion.getVersion();
                // Joins the last two characters of the version to the version flag, so version
                // 0123 with flag 5 gives 23.5; a version shorter than 2 characters makes Substring
                // throw.
                identity.FirmwareVersion = $"{app.Substring(app.Length - 2)}.{appVersion.getVerflag()}";
            }

            identity.FirmwareTypeCode = identity.Driver + "-" + identity.AppProduct;
        }

        /// <summary>
        /// Clear the emv transaction state by sending the emvstop command
        /// </summary>
        private void ClearEmvTransactionState()
        {
            // Cancels any pending command first, then sends the stop; the DropResponseHandler
            // receives the stop response and is also what WaitMethodCall waits on, for up to 10
            // seconds.
            SendTransactionCommand(Command.CancelLastCommand);
            var throwAway = new DropResponseHandler();

            // If the emvStopTransaction failed with buffer overflow, which happens intermittently,
            // It means the previous transaction didn't complete and this emvStopTransaction needs to 
            // be sent. It will fail immediately but it will clear the emv state so the payment will work.
            WaitMethodCall(() =>
            {
                _devMgr.GetTransactionManager().SendCommandNoWaitNoLog(
                    new Dictionary<Parameter, string>
                    {
                        {Parameter.COMMAND, Command.EmvStopTransaction.ToString()}
                    }
                    , throwAway);
            }, throwAway);
        }

        /// <summary>
        /// Needs a completed connection because both file names embed the application serial
        /// number; the EMV state is cleared before the files are read and the reader is
        /// reconfigured.
        /// </summary>
        public override void Initialize(bool laneOpen)
        {
            ClearEmvTransactionState();

            // With serial 1234 the names are EMVCONTACT-1234.xml and EMVCLESS-1234.xml.
            string emvContactFile = $"EMVCONTACT-{_configurationData.ApplicationSerialNumber}.xml";
            string emvContactlessFile = $"EMVCLESS-{_configurationData.ApplicationSerialNumber}.xml";
            XmlDocument emvContactDoc = null;
            XmlDocument emvContactlessDoc = null;

            try
            {

                // The contact file is opened first; if it is missing, FileNotFoundException skips
                // the contactless load as well, leaving both documents null.
                var emvContactStream = LocalStorageHelper.OpenFile(new OpenFileParameters { Access = FileAccess.Read, Mode = FileMode.Open, Path = emvContactFile });

                emvContactDoc = new XmlDocument();
                emvContactDoc.Load(emvContactStream);
                emvContactStream.Close();

                var emvContactlessStream = LocalStorageHelper.OpenFile(new OpenFileParameters { Access = FileAccess.Read, Mode = FileMode.Open, Path = emvContactlessFile });

                emvContactlessDoc = new XmlDocument();
                emvContactlessDoc.Load(emvContactlessStream);
                emvContactlessStream.Close();
            }
            catch (FileNotFoundException fnfEx)
            {
                // Reports the file whose name matches the exception's FileName; anything that does
                // not match the contact name is reported as the contactless file.
                var fileName = fnfEx.FileName.Contains(emvContactFile)
                    ? emvContactFile
                    : emvContactlessFile;
                Log(MsrLogLevel.Warning, fileName + " not found! Skipping load.");
            }
            catch (Exception e)
            {
                Log(MsrLogLevel.Error, $"Exception thrown while trying to load EMV file(s). {Environment.NewLine} {e}");
            }

            try
            {
                // Three outcomes reach here: both documents loaded, the contact one only (the
                // contactless open or load failed), or neither, in which case _emvFileData keeps
                // its previous value.
                if (emvContactDoc != null && emvContactlessDoc != null)
                {
                    _emvFileData = EmvConfig.UpdateEmvConfig(emvContactDoc, emvContactlessDoc, this);
                }
                else if (emvContactDoc != null)
                {
                    _emvFileData = EmvConfig.UpdateEmvConfig(emvContactDoc, this);
                }
            }
            catch (Exception e)
            {
                Log(MsrLogLevel.Error, "Exception thrown while trying to parse EMV file(s). " +
                                       $"No EMV file(s) will be used on connected device and transactions will be disabled. {Environment.NewLine} {e}");
            }

            // ConfigureDevice runs even without EMV data, so the reader's keys, AID lists and
            // contactless setting are cleared either way.
            ConfigureDevice();
            SetLaneOpen(true);
        }

        /// <summary>
        /// Clears public keys, AID lists and contactless first, so configuration left on the reader
        /// is removed before the current _emvFileData, if any, is submitted; each step blocks on
        /// its response through SendConfigurationCommand.
        /// </summary>
        private void ConfigureDevice()
        {
            SendConfigurationCommand(Command.ClearAllPublicKeys);
            SendConfigurationCommand(Command.ClearAidsList);
            SendConfigurationCommand(Command.DisableAllContactlessReader);

            if (_emvFileData != null)
            {
                SendConfigurationCommand(Command.SubmitPublicKey);
                SendConfigurationCommand(Command.SubmitAidsList);
                // Contactless is enabled only after the contactless AID list has been submitted,
                // and only when the EMV data has contactless content.
                if (_emvFileData.HasClessData)
                {
                    SendConfigurationCommand(Command.SubmitContactlessAidsList);
                    SendConfigurationCommand(Command.EnableContactlessReader);
                }
                else
                {
                    Log(MsrLogLevel.Info, "No Contactless Emv File found. Contactless Aid List kept cleared. Contactless not enabled.");
                }
            }
            else
            {
                Log(MsrLogLevel.Info, "No Emv Files were found. Public Keys and Aid List kept cleared. Contactless not enabled.");
            }

            // The fixed half-second pause is also taken on every IoctlUpdateEmvSettings reload.
            Thread.Sleep(500);

            // The DOL lists come from DolData and are sent whether or not EMV data exists;
            // RequestRead and EmvStartTransaction refuse to proceed when
            // _configurationData.DolErrorOccured is set.
            SendConfigurationCommand(Command.SetAmountDol);
            SendConfigurationCommand(Command.SetResponseDol);
            SendConfigurationCommand(Command.SetOnlineDol);
            SendConfigurationCommand(Command.ConfigureContactlessTransactionsOptions);
            SendConfigurationCommand(Command.SetContactlessResponseDol);
            SendConfigurationCommand(Command.SetContactlessOnlineDol);


            // Unlike the commands above, the beep configuration is issued without WaitMethodCall,
            // so ConfigureDevice can return before its response arrives.
            _devMgr.GetConfigurationManager().ConfigureBeep(false, false, false,
                new ConfigurationResponseHandler(this));
        }

        /// <summary>
        /// Getter-only with no initializer and never set in the constructor, so it always reports
        /// false.
        /// </summary>
        public override bool KeysNeeded { get; }

        /// <summary>
        /// No keys are loaded; success is reported unconditionally.
        /// </summary>
        protected override bool LoadKeys(HostResponseData result)
        {
            return true;
        }

        /// <summary>
        /// Key exchange does no work and reports success whatever force is.
        /// </summary>
        protected override bool BeginKeyExchange(bool force)
        {
            return true;
        }

        /// <summary>
        /// Starts a payment with a new TransactionData; the expected DOL lists are set before
        /// EmvStartTransaction, and the returned PaymentState is the same object held in
        /// _transactionData.
        /// </summary>
        protected override PaymentState BeginPayment(PaymentOptions trans)
        {
            _transactionData = new TransactionData
            {
                PaymentOptions = trans,
                PaymentState = new PaymentState
                {
                    OriginalPaymentAmount = trans.Amount ?? 0.0M,
                    PaymentMode = trans.PaymentMode,
                    FinalPaymentAmount = trans.Amount
                },
            };

            SetExpectedDols();

            // Non-blocking: the command goes out with a new TransactionResponseHandler and
            // BeginPayment returns at once, leaving the rest of the payment to handler callbacks
            // into this class.
            SendTransactionCommand(Command.EmvStartTransaction);

            return _transactionData.PaymentState;
        }

        /// <summary>
        /// Chip entry and card-verify payments are stopped instead of being sent online with the
        /// host response; every other case forwards responseData through GoOnline. Success is
        /// returned in every case, without regard to the outcome of the command.
        /// </summary>
        protected override HostResponseStatus ProcessHostResponse(PaymentAuthorizeResponseData responseData)
        {
            if (_transactionData.PaymentState.CardEntryMode == CardEntryMode.icc ||
                _transactionData.PaymentOptions.PaymentMode == PaymentMode.CardVerify)
            {
                SendTransactionCommand(Command.EmvStopTransaction);
            }
            else
            {
                SendTransactionCommand(Command.GoOnline, responseData);
            }

            return HostResponseStatus.Success;
        }



        /// <summary>
        /// Cancels the reader's pending command before tearing down, with abortedByPos true so that
        /// a UserCancel event is raised.
        /// </summary>
        protected override void CancelPayment()
        {
            SendTransactionCommand(Command.CancelLastCommand);
            TearDownPaymentOperation(true);
        }

        #region Display Strings
        public override void DisplayString(DisplayStringType type, string txt)
        {
            // Display requests are only logged; the reader is never asked to show text.
            LogMessage(MsrLogLevel.Info, "Ignoring Display string request:" + type + ":	" + txt);
        }

        public override void ClearDisplayString(DisplayStringType type)
        {
            // no-op
        }

        public override void ClearAllDisplayStrings()
        {
            // no-op
        }
        #endregion Display Strings

        /// <summary>
        /// Starts a plain card read: an existing TransactionData is kept, so PaymentOptions from an
        /// earlier payment survive, but its PaymentState is reset before EmvDataTransaction is
        /// sent.
        /// </summary>
        protected override void RequestRead(CardReadOptions options)
        {
            if (_transactionData == null)
            {
                _transactionData = new TransactionData();
            }

            // A set DOL error flag refuses the read through AbortRead, which raises a DriverError
            // failure and tears the operation down.
            if (_configurationData.DolErrorOccured)
            {
                //dol submission failed during initialization, inform pos app that payment would have failed

                var message = $"There was an error configuring Dol Data! Card Read Disabled!";

                Log(MsrLogLevel.Error, message);
                AbortRead(MsrOperationResult.DriverError, message);

                return;
            }
            
            _transactionData.PaymentState = new PaymentState();
            SendTransactionCommand(Command.EmvDataTransaction);
        }

        /// <summary>
        /// Only asks the reader to cancel its last command; unlike CancelPayment, it does not call
        /// TearDownPaymentOperation.
        /// </summary>
        protected override void CancelRequestRead()
        {
            this.SendTransactionCommand(Command.CancelLastCommand);
        }


        /// <summary>
        /// Runs the action synchronously on the calling thread whatever the dispatch type, so
        /// base-class dispatches happen inline on the posting thread.
        /// </summary>
        protected override void PostToDispatchThread(DispatchType dt, Action a)
        {
            a();
        }


        /// <summary>
        /// Null or empty means no forced mode and is accepted; among named modes only "swiped" is
        /// accepted. Matching is exact and case-sensitive, so "Swiped" falls to the default and
        /// returns false.
        /// </summary>
        protected override bool IsForcedEntryModeSupported(string entryMode)
        {
            // for emv (should be encrypted anyway)
            if (string.IsNullOrEmpty(entryMode))
            {
                return true;
            }

            switch (entryMode)
            {
                case "keyed":
                    //not yet supported
                    //reporting capability as false, forces msrlib do the correct thing
                    //from pos application's perspective
                    return false;
                case "swiped":
                    //library supports forcing swipe entry mode
                    return true;
                case "scanned":
                    // no scanner in the tablet
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A null config selects the parameterless reader call; a config that is not a
        /// RoamDeviceConfiguration becomes null through the as cast and is passed on to the typed
        /// overload as null.
        /// </summary>
        public override byte[] GetDeviceConfigurationPackage(DeviceConfiguration deviceConfig)
        {
            var reader = new RoamDeviceConfigReader(this);
            return deviceConfig != null
                ? reader.GetDeviceConfigurationInMemory(deviceConfig as RoamDeviceConfiguration)
                : reader.GetDeviceConfigurationInMemory();
        }

        /// <summary>
        /// Deserializes the string and reuses the object overload, so a string that deserializes to
        /// null takes the parameterless path.
        /// </summary>
        public override byte[] GetDeviceConfigurationPackage(string deviceConfig)
        {
            return GetDeviceConfigurationPackage(RoamDeviceConfiguration.Deserialize(deviceConfig));
        }

        /// <summary>
        /// Follows the same null and as-cast rules as GetDeviceConfigurationPackage.
        /// </summary>
        public override DeviceConfiguration CheckDeviceConfiguration(DeviceConfiguration deviceConfig)
        {
            var reader = new RoamDeviceConfigReader(this);

            return deviceConfig != null
                ? reader.GetDeviceConfiguration(deviceConfig as RoamDeviceConfiguration)
                : reader.GetDeviceConfiguration();
        }

        /// <summary>
        /// On success nothing more happens here; only when ResetDevice throws is the failure logged
        /// as fatal and the driver detached.
        /// </summary>
        public override void Reboot()
        {
            try
            {
                this.SendConfigurationCommand(Command.ResetDevice);
            }
            catch(Exception e)
            {
                this.LogMessage(MsrLogLevel.Fatal, $"Exception thrown by {nameof(Command.ResetDevice)} command: {e}");
                Detach();
            }
        }

        /// <summary>
        /// Routes the four driver-specific codes to their handlers and passes every other code to
        /// the base class; the handlers either return boxed bool results or throw.
        /// </summary>
        public override object Ioctl(int code, object arg)
        {
            switch (code)
            {
                case RoamIoctls.IOCTL_ROAM_WRITE_FILE:
                    return IoctlWriteFile(arg);
                case RoamIoctls.IOCTL_ROAM_RAW_COMMAND:
                    return IoctlRawCommand(arg);
                case RoamIoctls.IOCTL_ROAM_UPDATE_EMV_SETTINGS:
                    return IoctlUpdateEmvSettings(arg);
                case RoamIoctls.IOCTL_ROAM_WRITE_BEEP:
                    return IoctlBeep(arg);
                default:
                    return base.Ioctl(code, arg);
            }
        }

        ///<summary>
        /// The string for the EMV settings file must be correctly named.
        /// If the object is a hashtable, it should contain 2 settings, 1 for each emv contact file for contactless and non-contactless.
        /// Both documents are still required, one is allowed to be empty, and both will be validated.)
        ///</summary>
        private object IoctlUpdateEmvSettings(object arg)
        {
            //parse emv file
            switch (arg)
            {
                // XmlDocument.Load treats the string as a path or URI. EndsWith is case-sensitive
                // here, so a name ending in .XML returns false, and no exception from loading or
                // parsing is caught, so it reaches the Ioctl caller.
                case string s:
                    // Only strings ending in ".xml" are accepted; the string names the file to load.
                    if (!s.EndsWith(".xml"))
                    {
                        return false;
                    }
                
                    //load emv xml document
                    var doc = new XmlDocument();
                    doc.Load(s);
                
                    // The third argument true is passed on every path in this method; the
                    // Initialize path does not pass it.
                    _emvFileData = EmvConfig.UpdateEmvConfig(doc, this, true);
                    break;
                case XmlDocument xmlDoc:
                    _emvFileData = EmvConfig.UpdateEmvConfig(xmlDoc, this, true);
                    break;
                // A missing key gives a null document, and a value that is not an XmlDocument
                // makes the cast throw InvalidCastException.
                case Hashtable settings:
                    var emvContact = (XmlDocument)settings["EMVCONTACT"];
                    var emvContactless = (XmlDocument)settings["EMVCLESS"];

                    _emvFileData = EmvConfig.UpdateEmvConfig(emvContact, emvContactless, this, true);
                    break;
                default:
                    LogMessage(MsrLogLevel.Error, "EMV Settings were not XML string, Hashtable, or XmlDocument");
                    return false;
            }

            // Reconfigures the reader immediately, clearing and resubmitting keys, AIDs,
            // contactless settings and DOLs from the new data.
            ConfigureDevice();

            return true;
        }

        /// <summary>
        /// Writes the supplied bytes to a temporary file and updates firmware from it: validates
        /// the file, compares its versions with the reader's VersionInfo (so ReadVersion must
        /// already have run), enables update mode, then waits for the download handler. Argument
        /// errors throw; later failures and exceptions return false.
        /// </summary>
        private object IoctlWriteFile(object arg)
        {
            if (!(arg is IDictionary dic))
            {
                throw new ArgumentException("Argument is not a Dictionary", nameof(arg));
            }

            if (!dic.Contains("filename"))
            {
                throw new ArgumentException("Argument doesn't contain 'filename'", nameof(arg));
            }

            if (!dic.Contains("contents"))
            {
                throw new ArgumentException("Argument doesn't contain 'contents'", nameof(arg));
            }

            // GetTempFileName creates a uniquely named empty file; deleting it and creating a
            // directory at that path gives a fresh directory, which exists before filename and
            // contents are validated.
            var directory = Path.GetTempFileName();
            File.Delete(directory);
            Directory.CreateDirectory(directory);
            var filename = dic["filename"] as string;
            if (filename == null)
            {
                throw new ArgumentException("Argument 'filename' is not a string", nameof(filename));
            }

            var contents = dic["contents"] as byte[];
            if (contents == null)
            {
                throw new ArgumentException("Argument 'contents' is not a byte[]", nameof(contents));
            }

            // filePath is assigned before the try block, so the finally block can always delete
            // the file.
            var filePath = Path.Combine(directory, filename);
            try
            {
                if (!WriteFile(filePath, contents))
                {
                    Log(MsrLogLevel.Error, "Failed to create firmware file to be used in firmware update! " + filePath);
                    return false;
                }

                //get current software version info
                if (!MelmeLor.isUNSFileValid(filePath))
                {
                    LogMessage(MsrLogLevel.Error, "Uns File is not valid!");
                    return false;
                }

                if (_configurationData.VersionInfo == null)
                {
                    LogMessage(MsrLogLevel.Error, "ReadVersion must be run before attempting a firmware update!");
                    return false;
                }

                var versionInfo = _configurationData.VersionInfo;

                var fileVersionInfo = MelmeLor.getUnsFileVersionInfo(filePath);

                // A false result only adds warnings listing both version sets; the update still
                // goes ahead.
                if (!MelmeLor.isUpdateRequired(fileVersionInfo, versionInfo))
                {
                    LogMessage(MsrLogLevel.Warning, "Update was not required!");
                    LogMessage(MsrLogLevel.Warning, "Current Version Info: " + versionInfo.toJson());
                    LogMessage(MsrLogLevel.Warning, "MelmeLor.getUnsFileVersionInfo : " +
                                                    string.Join(Environment.NewLine,
                                                        fileVersionInfo.Select(x => x.toJson(x))));
                }

                //enable firmware update mode
                _devMgr.EnableFirmwareUpdateMode(new ConfigurationResponseHandler(this));

                //perform firmware update
                var downloadHandler = new DownloadHandler(this);
                // The firmware transfer gets 300000 ms (five minutes) instead of the 10000 ms
                // default, while the switch to update mode before it is issued without waiting for
                // its response.
                WaitMethodCall(() => { _devMgr.UpdateFirmware(filePath, downloadHandler, false, versionInfo, false); }, downloadHandler, 300000);
            }
            catch (Exception e)
            {
                Log(MsrLogLevel.Error, $"IoctlWriteFile Error - {e}");
                return false;
            }
            finally
            {
                //remove temporary file
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception e)
                {
                    Log(MsrLogLevel.Warning, $"Failed to delete temp firmware file - {filePath}{Environment.NewLine}{e}");
                }
            }

            // Only the temp file is deleted; the temp directory is left in place.
            return true;
        }

        /// <summary>
        /// A string array sends only its first element, and an empty array throws
        /// IndexOutOfRangeException; a single string is sent as it is; any other argument returns
        /// false without contacting the reader.
        /// </summary>
        public object IoctlRawCommand(object arg)
        {
            switch (arg)
            {
                case string[] argArray:

                    SendConfigurationCommand(Command.SendRawCommand, argArray[0]);
                    break;
                case string argString:

                    SendConfigurationCommand(Command.SendRawCommand, argString);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// arg is ignored; one beep command is sent and waited on, and true is returned whatever
        /// the response.
        /// </summary>
        public object IoctlBeep(object arg)
        {
            SendConfigurationCommand(Command.GenerateBeep);

            return true;
        }


        /// <summary>
        /// Marks the status handler disconnected before unregistering, which makes
        /// UnregisterDeviceHandlers skip DisconnectDevice for a reader that is already gone.
        /// </summary>
        protected override void OnDeviceRemoved()
        {
            if (!_deviceStatusHandler.IsDisconnected)
            {
                _deviceStatusHandler.IsDisconnected = true;
            }

            // Unregister the device event handlers from the library level objects
            UnregisterDeviceHandlers();

            base.OnDeviceRemoved();
        }

        /// <summary>
        /// Takes the shared static lock, so registration never overlaps another instance's
        /// registration or unregistration; the flag is not checked here, so a second call registers
        /// the handlers a second time.
        /// </summary>
        private void RegisterDeviceHandlers()
        {
            lock (_handlerLock)
            {
                Log(MsrLogLevel.Info, "Registering ROAM device handlers");
                _devMgr.RegisterDeviceStatusHandler(_deviceStatusHandler);
                _devMgr.RegisterProgressHandler(_progressHandler);
                _deviceHandlersRegistered = true;
            }
        }

        /// <summary>
        /// The flag is cleared first, so any later call returns early; DisconnectDevice is sent
        /// only while the status handler still reports a connection.
        /// </summary>
        private void UnregisterDeviceHandlers()
        {
            lock (_handlerLock)
            {
                if (!_deviceHandlersRegistered)
                {
                    return;
                }

                _deviceHandlersRegistered = false;

                if (!_deviceStatusHandler.IsDisconnected)
                {
                    _devMgr.DisconnectDevice(_device);
                }

                _devMgr.UnRegisterDeviceStatusHandler(_deviceStatusHandler);
                _devMgr.UnRegisterProgressHandler(_progressHandler);
                Log(MsrLogLevel.Info, "ROAM device released");
            }
        }

        /// <summary>
        /// Picks the application with the lowest priority index, ties keeping list order because
        /// OrderBy is stable, and sends final selection without waiting; an empty list leaves appId
        /// null, so getAID throws NullReferenceException.
        /// </summary>
        public void SelectApplicationIdentifierMethod(List<ApplicationIdentifier> appIdList, TransactionResponseHandler transactionResponseHandler)
        {
            var appId = appIdList.OrderBy(x => x.getPriorityIndex()).FirstOrDefault();

            var cmdAndDataAndParams = new Dictionary<Parameter, string>
            {
                {Parameter.COMMAND, "EMVFinalApplicationSelection"},
                {Parameter.APPLICATION_ID, appId.getAID()}
            };

            _devMgr.GetTransactionManager().SendCommand(cmdAndDataAndParams, transactionResponseHandler);
        }

        #region ROAM mehthods
        /// <summary>
        /// Each call creates a new TransactionResponseHandler and sends without waiting, so
        /// responses arrive later through that handler; commands not listed in the switch are
        /// ignored.
        /// </summary>
        public void SendTransactionCommand(Command cmd, PaymentAuthorizeResponseData responseData = null)
        {
            Log(MsrLogLevel.Info, $"Sending transaction command {cmd}");
            var transMgr = _devMgr.GetTransactionManager();
            var handler = new TransactionResponseHandler(this);

            switch (cmd)
            {
                case Command.EmvStartTransaction:
                    // A null PaymentOptions aborts the read with DriverError, and the break then
                    // skips sending the start command.
                    var po = _transactionData.PaymentOptions;
                    if (po == null)
                    {
                        var paymentOptionsErrorMessage = "Payment options required for EMVStartTransaction.";
                        Log(MsrLogLevel.Error, paymentOptionsErrorMessage);
                        AbortRead(MsrOperationResult.DriverError, paymentOptionsErrorMessage);
                        break;
                    }

                    if (_configurationData.DolErrorOccured)
                    {
                        //dol submission failed during initialization, inform pos app that payment would have failed

                        var message = $"There was an error configuring Dol Data! Payment disabled!";

                        Log(MsrLogLevel.Error, message);
                        AbortRead(MsrOperationResult.DriverError, message);

                        return;
                    }

                    // po is the PaymentOptions object handed to BeginPayment, so the forced swiped
                    // mode is written onto the caller's object and stays set there.
                    if (_emvFileData == null)
                    {
                        _transactionData.PaymentOptions.ForcedEntryMode = "swiped"; // set swiped to return fallback 
                    }
                    transMgr.SendCommand(TransactionInputData.GetStartTransactionInput(po, _emvFileData), handler);
                    break;
                case Command.EmvContinueTransaction:
                    var transMap = TransactionInputData.GetTransactionDataInput(_transactionData, _emvFileData);
                    transMgr.SendCommand(transMap, handler);
                    break;
                case Command.GoOnline:
                    var emvCompleteMap = TransactionInputData.GetCompleteTransactionInput(responseData);
                    transMgr.SendCommand(emvCompleteMap, handler);
                    break;
                case Command.EmvStopTransaction:
                    var emvStopMap = TransactionInputData.GetStopTransactionInput();
                    transMgr.SendCommand(emvStopMap, handler);
                    break;
                case Command.EmvDataTransaction:
                    var dataMap = TransactionInputData.GetSwipeTransactionDataInput(_emvFileData);
                    transMgr.SendCommand(dataMap, handler);
                    break;
                case Command.WaitForCardRemoval:
                    transMgr.WaitForCardRemoval(0, handler);
                    break;
                // Cancel is sent directly with no response handler, so nothing here waits on or
                // reacts to its response.
                case Command.CancelLastCommand:
                    transMgr.CancelLastCommand();
                    break;
            }
        }

        /// <summary>
        /// Most commands go through WaitMethodCall, blocking up to 10 seconds on a fresh handler;
        /// the SetExpected commands set values on the manager with no handler; commands not in the
        /// switch do nothing. rawCommand is used only by SendRawCommand.
        /// </summary>
        public void SendConfigurationCommand(Command cmd, string rawCommand = null)
        {
            Log(MsrLogLevel.Info, $"Sending configuration command {cmd}");
            var configMgr = _devMgr.GetConfigurationManager();
            var configurationResponseHandler = new ConfigurationResponseHandler(this);
            switch (cmd)
            {
                case Command.ClearAllPublicKeys:
                    WaitMethodCall(() => { configMgr.ClearPublicKeys(configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.SubmitPublicKey:
                    // Keys are submitted one at a time, each waiting for its response before the
                    // next, with the same handler re-armed for every key. Requires _emvFileData,
                    // which ConfigureDevice checks before sending this command.
                    using (var pkEnum = _emvFileData.PublicKeys.GetEnumerator())
                    {
                        while (pkEnum.MoveNext())
                        {
                            // Copied into a loop-local variable so each lambda captures its own
                            // key.
                            var key = pkEnum.Current;
                            WaitMethodCall(() =>
                                {
                                    configMgr.SubmitPublicKey(key, configurationResponseHandler);
                                },
                                configurationResponseHandler);
                        }
                    }

                    break;
                case Command.ClearAidsList:
                    WaitMethodCall(() => { configMgr.ClearAidsList(configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.SubmitAidsList:
                    WaitMethodCall(() =>
                    {
                        configMgr.SubmitAidsList(_emvFileData.RoamAids, configurationResponseHandler);
                    }, configurationResponseHandler);

                    break;
                case Command.SubmitContactlessAidsList:
                    WaitMethodCall(() =>
                        {
                            configMgr.SubmitContactlessAidsList(_emvFileData.RoamClessAids, configurationResponseHandler);
                        },
                        configurationResponseHandler);
                    break;
                case Command.SetAmountDol:
                    WaitMethodCall(() => { configMgr.SetAmountDol(DolData.GetAmountDols(), configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.SetOnlineDol:
                    WaitMethodCall(() => { configMgr.SetOnlineDol(DolData.GetOnlineDols(), configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.SetResponseDol:
                    WaitMethodCall(() => { configMgr.SetResponseDol(DolData.GetResponseDols(), configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.EnableContactlessReader:
                    WaitMethodCall(() =>
                        {
                            configMgr.EnableContactless(configurationResponseHandler);
                        },
                        configurationResponseHandler);
                    break;
                case Command.DisableAllContactlessReader:
                    WaitMethodCall(() =>
                        {
                            configMgr.DisableContactless(configurationResponseHandler);
                        },
                        configurationResponseHandler);
                    break;
                case Command.ConfigureContactlessTransactionsOptions:
                    // Fixed options passed by position: mag stripe, MSD and DPAS MSR are off, the
                    // rest on, and a timeout of 0 is passed as it stands.
                    var isCvmSupported = true;
                    var isAmexSupported = true;
                    var enableCryptogram17 = true;
                    var enableOnlineCryptogram = true;
                    var enableOnline = true;
                    var enableMagStripe = false;
                    var enableMagChip = true;
                    var enableQvsdc = true;
                    var enableMsd = false;
                    var isDpasEmvSupported = true;
                    var isDpasMsrSupported = false;
                    var timeout = 0;
                    
                    WaitMethodCall(() =>
                        {
                            configMgr.ConfigureContactlessTransactionsOptions(isCvmSupported, isAmexSupported, enableCryptogram17, enableOnlineCryptogram,
                                enableOnline, enableMagStripe, enableMagChip, enableQvsdc, enableMsd, isDpasEmvSupported, isDpasMsrSupported, timeout,
                                configurationResponseHandler);
                        },
                        configurationResponseHandler);
                    break;
                case Command.SetContactlessResponseDol:
                    WaitMethodCall(() =>
                        {
                            configMgr.SetContactlessResponseDol(DolData.GetContactlessResponseDols(),
                                configurationResponseHandler);
                        },
                        configurationResponseHandler);
                    break;

                case Command.SetContactlessOnlineDol:
                    WaitMethodCall(() =>
                        {
                            configMgr.SetContactlessOnlineDol(DolData.GetContactlessOnlineDols(), configurationResponseHandler);
                        },
                        configurationResponseHandler);
                    break;
                case Command.SetExpectedAmountDol:
                    configMgr.SetExpectedAmountDol(DolData.GetAmountDols());
                    break;
                case Command.SetExpectedOnlineDol:
                    configMgr.SetExpectedOnlineDol(DolData.GetOnlineDols());
                    break;
                case Command.SetExpectedResponseDol:
                    configMgr.SetExpectedResponseDol(DolData.GetResponseDols());
                    break;
                case Command.SetExpectedContactlessOnlineDol:
                    // The two contactless expected DOL lists are skipped when the manager reports
                    // a USB device type; the other three expected lists are always set.
                    if (_devMgr.GetDeviceType() != DeviceType.USB)
                    {
                        configMgr.SetExpectedContactlessOnlineDol(DolData.GetContactlessOnlineDols());
                    }

                    break;
                case Command.SetExpectedContactlessResponseDol:
                    if (_devMgr.GetDeviceType() != DeviceType.USB)
                    {
                        configMgr.SetExpectedContactlessResponseDol(DolData.GetContactlessResponseDols());
                    }

                    break;
                // GetIdentity reads _configurationData.VersionInfo as soon as this command
                // returns.
                case Command.ReadVersion:
                    WaitMethodCall(() => { configMgr.ReadVersion(configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.GetDeviceCapabilities:
                    WaitMethodCall(() => { configMgr.GetDeviceCapabilities(configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.ResetDevice:
                    WaitMethodCall(() => { configMgr.ResetDevice(configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.SendRawCommand:
                    WaitMethodCall(() => { configMgr.SendRawCommand(rawCommand, configurationResponseHandler); }, configurationResponseHandler);
                    break;
                case Command.GenerateBeep:
                    WaitMethodCall(() => { configMgr.GenerateBeep(configurationResponseHandler); }, configurationResponseHandler);
                    break;
            }
        }

        /// <summary>
        /// Sets the expected DOL lists on the manager before each EmvStartTransaction; none of
        /// these calls waits for a response.
        /// </summary>
        private void SetExpectedDols()
        {
            //set expected dols
            SendConfigurationCommand(Command.SetExpectedAmountDol);
            SendConfigurationCommand(Command.SetExpectedOnlineDol);
            SendConfigurationCommand(Command.SetExpectedResponseDol);
            SendConfigurationCommand(Command.SetExpectedContactlessOnlineDol);
            SendConfigurationCommand(Command.SetExpectedContactlessResponseDol);
        }

        //called by a transaction handler after emv Continue sequence
        public void DoAuthorization()
        {
            // Builds the authorize event from the EMV response and attaches the payment options'
            // chip data; ResponseRequired marks it as needing a host response from the caller.
            var f = MsrOperationEventFieldsData.PopulateEmvResponse(_transactionData, logShim);
            f.ChipMode = true;
            f.EventType = MsrEventType.Authorize;
            f.ChipData = _transactionData.PaymentOptions.ChipData;
            f.NotificationType = MsrEventNotificationType.ResponseRequired;

            OnOperationEvent(f);
        }

        //called by a transaction handler after emv TransactionComplete
        public void DoFinalize()
        {
            // Retrieve the new ChipData so we can send it back to the POS as needed.
            var chipData = _transactionData.ResponseMap[Parameter.CHIP_DATA];
            // Chip data from the response replaces the payment options' ChipData, which
            // CompleteOperation later reads to decide approval.
            if (chipData != null)
            {
                // Chip Data in the hashMap is returned as a string byte array, so any 00 bytes have been translated to be displayed as a "0" character
                var iccData = new ChipData(HexUtil.HexToBytes(chipData.ToString()), false);
                _transactionData.PaymentOptions.ChipData = iccData;
            }

            // Stored as a string or null; CompleteOperation treats exactly "01" as approved and
            // any other non-null value as declined.
            _transactionData.TerminalDecisionAfterGenAC = _transactionData.ResponseMap.ContainsKey(Parameter.REQUEST_TERMINAL_DECISION_AFTER_GENERATE_AC) ? 
                _transactionData.ResponseMap[Parameter.REQUEST_TERMINAL_DECISION_AFTER_GENERATE_AC]?.ToString() : null;

            //IF the CVM results ask for it, a signature is required
            var cvmResults = _transactionData.ResponseMap.ContainsKey(Parameter.CVM_RESULTS) ? 
                _transactionData.ResponseMap[Parameter.CVM_RESULTS]?.ToString() : null;

            // The value is hex; its last two digits are the byte read, so "0x02" and "02" give 2.
            if (cvmResults != null && cvmResults.Length > 1)
            {
                // CVM results of 1E0302 give 02, and 02 & 2 is 2, so a signature is required;
                // 1E0300 gives 0 and sets SignatureRequired to false.
                var cvmResult = Convert.ToByte(cvmResults.Substring(cvmResults.Length - 2), 16);
                _transactionData.SignatureRequired = (cvmResult & 2) == 2;
            }
            
            //IF database(CVM_COMPLETED_REASON) specified device completed the CVM, read the VBLFlagCvmConsumerLaneDeviceVerified value (XX003XXX bit4)
            var cvmCompletedReason = _transactionData.ResponseMap.ContainsKey(Parameter.CVM_COMPLETED_REASON) ? 
                _transactionData.ResponseMap[Parameter.CVM_COMPLETED_REASON]?.ToString() : null;
            
            // Length > 1 already covers the IsNullOrEmpty test, and a single-character value is
            // ignored.
            if (!string.IsNullOrEmpty(cvmCompletedReason) && cvmCompletedReason.Length > 1)
            {
                var cvm = cvmCompletedReason.Substring(cvmCompletedReason.Length - 2);
                var cvmDeviceCompleted = Convert.ToByte(cvm, 16);
                // A reason ending in 09 gives 9: bit 1 sets SignatureRequired and bit 8 sets
                // ConsumerDeviceVerified. These bits only set flags to true and never clear what
                // the CVM results decided.
                if ((cvmDeviceCompleted & 1) == 1)
                {
                    _transactionData.SignatureRequired = true;
                }

                if ((cvmDeviceCompleted & 8) == 8)
                {
                    _transactionData.ConsumerDeviceVerified = true;
                }
            }

            // Finalization ends with a non-blocking stop; this method does not complete the
            // operation itself.
            SendTransactionCommand(Command.EmvStopTransaction);
        }

        //called by a transaction handler when a chip card was read: the caller sees the card first, then the follow on call goes on
        public void RaisePaymentCardReadEvent(FollowOnCall followOn)
        {
            // The fields come from the EMV response data, and the private overload attaches
            // followOn as the continuation.
            RaisePaymentCardReadEvent(MsrOperationEventFieldsData.PopulateEmvResponse(_transactionData, logShim), followOn);
        }

        //called by a transaction handler when a card was swiped: the event carries the track data
        public void RaisePaymentCardReadEvent_Fallback(FollowOnCall followOn)
        {
            RaisePaymentCardReadEvent(MsrOperationEventFieldsData.CreateFallbackTrackData(_transactionData, logShim), followOn);
        }

        /// <summary>
        /// Raises an informational card read event whose completion is routed to
        /// DoCardReadEventComplete; a missing amount is filled from the payment options, so
        /// PaymentOptions must be set, as BeginPayment does.
        /// </summary>
        private void RaisePaymentCardReadEvent(MsrOperationEventFields f, FollowOnCall followOn)
        {
            f.EventType = MsrEventType.CardRead;
            f.NotificationType = MsrEventNotificationType.Informational;
            if (!f.TransactionAmount.HasValue)
            {
                f.TransactionAmount = _transactionData.PaymentOptions.Amount;
            }

            var cb = new CardReadEventCallbacks(CurrentOperation, logShim);
            // UserData carries the continuation because the completion callback receives only the
            // callbacks object.
            cb.UserData = followOn;
            cb.EventComplete += DoCardReadEventComplete;
            f.EventCallbacks = cb;

            OnOperationEvent(f);
        }

        /// <summary>
        /// Logs the final event state and continues with the same callbacks object that was built
        /// in RaisePaymentCardReadEvent.
        /// </summary>
        private void DoCardReadEventComplete(MsrEventInternalCallbacks obj)
        {
            LogMessage(MsrLogLevel.Debug, "CardRead event processing completed with state = {0}", new object[] { obj.EventState.ToString() });
            UpdatePaymentOptionsAndContinueTransaction(obj);
        }

        //takes in parameter for card read event callback
        private void UpdatePaymentOptionsAndContinueTransaction(object _cb)
        {
            // The cast expects the CardReadEventCallbacks built in RaisePaymentCardReadEvent; any
            // other type throws InvalidCastException.
            var cb = (CardReadEventCallbacks)_cb;

            var callback = (FollowOnCall)cb.UserData;

            var currentPaymentOptions = _transactionData.PaymentOptions;
            var newOptionsInternal = cb.NewPaymentOptions;

            if (newOptionsInternal != null)
            {
                LogMessage(MsrLogLevel.Verbose, "Applying new payment options...");

                // The amount changes only when the new value is present, non-zero and different:
                // 12.50 replaces 10.00, while 0 or null leaves 10.00 in place.
                if (newOptionsInternal.Amount.HasValue && (newOptionsInternal.Amount != default(decimal)) &&
                     (newOptionsInternal.Amount != currentPaymentOptions.Amount))
                {
                    LogMessage(MsrLogLevel.Fatal, "Updating Amount: {0} to {1}", currentPaymentOptions.Amount, newOptionsInternal.Amount);
                    currentPaymentOptions.Amount = newOptionsInternal.Amount;
                }

                if (newOptionsInternal.ChipData != null)
                {
                    LogMessage(MsrLogLevel.Fatal, "Updating ChipData...");
                    currentPaymentOptions.ChipData = newOptionsInternal.ChipData;
                }

                // DisableUserCancel can only be switched on here, never back off.
                if (newOptionsInternal.DisableUserCancel)
                {
                    currentPaymentOptions.DisableUserCancel = newOptionsInternal.DisableUserCancel;
                }
                
                // A validation mode change also copies SupplementalMacData, even when it is null;
                // without a mode change, the MAC data is left alone.
                if (newOptionsInternal.ValidationMode != currentPaymentOptions.ValidationMode)
                {
                    LogMessage(MsrLogLevel.Verbose, "Updating Validation mode to '{0}'.", newOptionsInternal.ValidationMode);
                    currentPaymentOptions.ValidationMode = newOptionsInternal.ValidationMode;
                    currentPaymentOptions.SupplementalMacData = newOptionsInternal.SupplementalMacData;
                }
            }

            // With no continuation, the read is aborted with DriverError.
            if (callback != null)
            {
                callback();
            }
            else
            {
                AbortRead(MsrOperationResult.DriverError, "No post-CardRead callback");
            }

        }

        // Required by transaction manager when processed card is chip based
        // inside CONTINUE command
        public void SendContinueEmvMessage()
        {
            // Sends the continue command built from the current transaction data and EMV file
            // data, without waiting for its response.
            SendTransactionCommand(Command.EmvContinueTransaction);
        }

        /// <summary>
        /// Raises an authorize event built from fallback track data instead of chip data; like
        /// DoAuthorization, it requires a host response.
        /// </summary>
        public void DoFallbackProcessing()
        {
            MsrOperationEventFields f = MsrOperationEventFieldsData.CreateFallbackTrackData(_transactionData, logShim);
            f.EventType = MsrEventType.Authorize;
            f.NotificationType = MsrEventNotificationType.ResponseRequired;
            OnOperationEvent(f);
        }

        /// <summary>
        /// The end of card removal is where the payment outcome event is raised.
        /// </summary>
        public void OnCardRemovalComplete()
        {
            CompleteOperation();
        }

        //called by a transaction handler when a card was read
        public void CompleteCardReadOperation()
        {
            // Reports the read as a one-way success event and completes the operation at once,
            // with no host round trip.
            MsrOperationEventFields f = MsrOperationEventFieldsData.PopulateCardReadResponse(_transactionData, logShim);
            f.Result = MsrOperationResult.Success;
            f.EventType = MsrEventType.CardRead;
            f.NotificationType = MsrEventNotificationType.OneWay;
            OnOperationEvent(f);

            SetOperationComplete();
        }

        //called by a transaction handler when a payment event occured
        public void CompleteOperation()
        {
            // For chip payments other than card verify, a terminal decision of "01" approves and
            // any other decision declines; with no decision, the first byte of tag 0x9F27 decides,
            // so 0x80 approves and 0x00 declines. If neither exists, approved stays null and the
            // payment fails. Non-chip and card-verify payments count as approved.
            bool? approved = null;
            MsrOperationEventFields f;
            if (_transactionData.PaymentOptions.ChipData != null &&
                _transactionData.PaymentOptions.PaymentMode != PaymentMode.CardVerify)
            {
                // the terminal decision after GenAC tells whether the payment was approved
                if (_transactionData.TerminalDecisionAfterGenAC != null)
                {
                    approved = _transactionData.TerminalDecisionAfterGenAC == "01";
                }

                // otherwise fall back to the cryptogram information data
                if (!approved.HasValue)
                {
                    var cryptogramInfo = _transactionData.PaymentOptions.ChipData[0x9F27];
                    if (cryptogramInfo != null)
                    {
                        approved = cryptogramInfo.Value[0] != 0;
                    }
                }
            }
            else
            {
                approved = true;
            }

            if (approved == true)
            {
                f = MsrEventUtil.FillPaymentCompleteEventFields(logShim, _transactionData.PaymentState, new MsrOperationEventFields());
            }
            else
            {
                // Declines are reported with the UserCancel result.
                f = MsrEventUtil.FillPaymentFailedEventFields(logShim, _transactionData.PaymentState, new MsrOperationEventFields(),
                    MsrOperationResult.UserCancel, true);
            }

            // Chip and swiped entries force a signature, overriding whatever DoFinalize derived
            // from the CVM data; other entry modes keep the derived value.
            if (_transactionData.PaymentState.CardEntryMode == CardEntryMode.icc ||
                _transactionData.PaymentState.CardEntryMode == CardEntryMode.swiped)
            {
                _transactionData.SignatureRequired = true;
            }

            f.SignatureRequired = _transactionData.SignatureRequired;
            f.ConsumerDeviceVerified = _transactionData.ConsumerDeviceVerified;
            
            OnOperationEvent(f);
            SetOperationComplete();
        }

        /// <summary>
        /// Always returns true; the failure event carries res and the message, and the operation is
        /// torn down without the POS abort event.
        /// </summary>
        public bool AbortRead(MsrOperationResult res, string errorMessage)
        {
            return AbortRead(LorroTra.Data.MsrOperationEventFieldsData.CreateFailureResult(res, errorMessage, _transactionData, this.logShim));
        }

        private bool AbortRead(MsrOperationEventFields f)
        {
            LogMessage(MsrLogLevel.Warning, string.IsNullOrEmpty(f.ErrorMessage)
                ? "Aborting transaction"
                : f.ErrorMessage + ", aborting transaction");
            OnOperationEvent(f);
            // abortedByPos false means no extra UserCancel event is raised on top of the failure
            // just sent.
            TearDownPaymentOperation(false);
            return true;
        }

        /// <summary>
        /// Reads _transactionData without a null check, so BeginPayment, RequestRead or
        /// GetTransactionData must have created it; abortedByPos first adds a UserCancel event
        /// carrying the operation's abort message.
        /// </summary>
        public void TearDownPaymentOperation(bool abortedByPos)
        {
            if (abortedByPos)
            {
                if (CurrentOperation != null)
                {
                    OnOperationEvent(MsrOperationEventFieldsData.CreateFailureResult(MsrOperationResult.UserCancel,
                        CurrentOperation.AbortMessage, _transactionData, logShim));
                }
            }

            // If an EMV transaction has started, cancel and stop it, and let the later response
            // complete the operation; otherwise complete now (a card read has no payment to end).
            if (_transactionData.EmvTransactionStarted)
            {
                SendTransactionCommand(Command.CancelLastCommand);
                SendTransactionCommand(Command.EmvStopTransaction);
            }
            else if (CurrentOperation is IMsrCardReadOperation)
            {
                SetOperationComplete();
            }
            else
            {
                CompleteOperation();
            }
        }

        /// <summary>
        /// Generalized log for MsrLib Libraries.
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="message"></param>
        public void Log(MsrLogLevel logLevel, string message)
        {
            LogMessage(logLevel, message);
        }

        /// <summary>
        /// See Log(MsrLogLevel LogLevel, string Message), just a convienence passthrogh wrapper
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public void Log(MsrLogLevel logLevel, string message, params object[] args)
        {
            LogMessage(logLevel, message, args);
        }

        /// <summary>
        /// Arms the handler before invoking the call and only then blocks, so the wait covers a
        /// response that arrives while the call is still running; the default is 10000 ms, and what
        /// happens on timeout is left to WaitForResponse.
        /// </summary>
        private static void WaitMethodCall(Action method, BaseHandler responseHandler, int timeout = 10000)
        {
            responseHandler.SetWait();
            method.Invoke();
            responseHandler.WaitForResponse(timeout);
        }

        /// <summary>
        /// Open file with hash.
        /// </summary>
        /// <param name="filename">Name of the file.</param>
        /// <param name="hash">The hash.</param>
        /// <param name="type"></param>
        /// <returns>Byte array of file contents. Null if the file could not be read.</returns>
        public byte[] OpenFileWithHash(string filename, out string hash, HashType type = HashType.Md5)
        {
            // hash is set to null before the check, so it has a value on every path, including
            // when data is null.
            var data = ReadFile(filename);
            hash = null;
            if (data == null)
            {
                return null;
            }

            hash = Hash.GetHash(data, type);
            return data;
        }

        private byte[] ReadFile(string file)
        {
            // Copies the whole file into memory through LocalStorageHelper; errors from opening or
            // reading are not caught here.
            using (var sr = LocalStorageHelper.OpenFile(new OpenFileParameters { Access = FileAccess.Read, Mode = FileMode.Open, Path = file }))
            using (var ms = new MemoryStream())
            {
                sr.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes to the ordinary file system, not through LocalStorageHelper; any existing file is
        /// deleted first, and any exception, including one from a null data array, is logged and
        /// reported as false.
        /// </summary>
        public bool WriteFile(string path, byte[] data)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                using (var fileWriteStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    fileWriteStream.Write(data, 0, data.Length);
                    fileWriteStream.Close();
                    return true;
                }
            }
            catch (Exception e)
            {
                Log(MsrLogLevel.Error, $"Error Writing file. {Environment.NewLine} {e}");
            }

            return false;
        }

        /// <summary>
        /// writes direct to ingenico local storage
        /// </summary>
        /// <param name="path"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool LocalStorageHelperWriteFile(string path, byte[] data)
        {
            // Opens through LocalStorageHelper with FileMode.Create, so an existing file is
            // overwritten; exceptions are logged and reported as false.
            try
            {
                using (var stream =
                    LocalStorageHelper.OpenFile(new OpenFileParameters
                    {
                        Access = FileAccess.ReadWrite,
                        Mode = FileMode.Create,
                        Path = path
                    }))
                {
                    stream.Write(data, 0, data.Length);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log(MsrLogLevel.Error, $"Error Writing file. {Environment.NewLine} {e}");
            }

            return false;
        }

        /// <summary>
        /// Builds the two per-serial EMV file names without checking that the files exist.
        /// </summary>
        public List<string> ListFiles()
        {
            return new List<string>
            {
                $"EMVCONTACT-{_configurationData.ApplicationSerialNumber}.XML",
                $"EMVCLESS-{_configurationData.ApplicationSerialNumber}.XML",
            };
        }
        #endregion ROAM methods
    }
}
