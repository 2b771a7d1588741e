/*
 * Drives a payment terminal over a stream through simobj: it sends text commands, routes incoming
 * messages, picks EMV handling from a card's AID and settings, and resets per-transaction state.
 * Incoming bytes are decoded with RbaEncoding, offered first to an optional message filter, and
 * otherwise posted to the event queue once the device is initialized. Outgoing strings are encoded
 * the same way, and the wait-reply helpers pass each incoming message to a predicate until one
 * matches or the timeout ends. Compat flags, derived from the firmware version string, gate some
 * behaviour, such as whether the contactless-mode restore must wait until the transaction ends.
 */
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using LorroTra;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RbaLib.Upp;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;
using MsrLib.Enums;

namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IRbaDevice
    {
        // used only by helper functions for bootloader upload
        private Dictionary<string, MsrLib.Rba.FindFileResult> _fileInfoCache = new Dictionary<string, MsrLib.Rba.FindFileResult>();

        /// <summary>
        /// Shorthand for the base class log target, so the logger is always the one the base
        /// currently holds.
        /// </summary>
        private MsrLib.Logging.IMsrLogger log { get { return base.LogTarget; } }
        /// <summary>
        /// A value for "emvOnlinePinAsDebit" in the kernel configuration wins;
        /// rbacfg_online_pin_as_debit is used only when that setting is absent (null).
        /// </summary>
        private bool ShouldTreatOnlinePinAsDebit()
        {
            bool? b = MsrLibConfig.GetBoolSetting(_kernel, "emvOnlinePinAsDebit");
            if (b != null) return b.Value;
            return rbacfg_online_pin_as_debit;
        }

        /// <summary>
        /// Read on every access with a default of false, so a changed setting takes effect on the
        /// next refund without re-creating the device.
        /// </summary>
        private bool AuthorizeEmvRefunds
        {
            get
            {
                return (MsrLibConfig.GetBoolSetting(_kernel, "emvRefundSendsAuthorize", false));
            }
        }
    
        private static bool IsInteracAid(byte[] aid)
        {
            return AidCompare(aid, interac_aid);
        }
        private static bool IsAmexAid(byte[] aid)
        {
            return AidCompare(aid, amex_aid);
        }

        /// <summary>
        /// Prefix match: the card AID may be longer than the expected AID, for example a 7-byte
        /// expected value matches a 9-byte card AID whose first 7 bytes agree. A card AID shorter
        /// than the expected one never matches. Both arrays must be non-null.
        /// </summary>
        private static bool AidCompare(byte[] card_aid, byte[] expected_aid)
        {
            if (card_aid.Length < expected_aid.Length)
                return false;
            for (int i = 0; i < expected_aid.Length; i++)
            {
                if (expected_aid[i] != card_aid[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Tests only the Debit bit, so any card type value whose flags include that bit counts as
        /// debit.
        /// </summary>
        static bool IsDebitCard(EmvCardType type)
        {
            return (type & EmvCardType.Debit) != 0;
        }

        /// <summary>
        /// Checks run in a fixed order: no chip data or no AID gives Default, an Interac AID gives
        /// Interac, and otherwise the AID is looked up in a debit list. The "emvDebitAidList"
        /// setting replaces rbacfg_debit_type_aids when present; with neither list, the card is
        /// Default.
        /// </summary>
        EmvCardType GetEmvCardType(ChipData cd)
        {
            if (cd == null)
                return EmvCardType.Default;

            byte[] aid = cd.GetRawValue(ChipTags.DedicatedFileDFName);
            if (null == aid)
                return EmvCardType.Default;

            // Interac is, by design, debit only

            if (IsInteracAid(aid))
                return EmvCardType.Interac;

            // check aid list

            string aidlist = MsrLibConfig.GetStringSetting(_kernel, "emvDebitAidList");
            // Fall back to the list read from the device configuration only when the kernel
            // setting is absent.
            if (aidlist == null)
                aidlist = rbacfg_debit_type_aids;
            if (null == aidlist)
                return EmvCardType.Default;

            bool is_debit = AidListCheck.IsAidOnList(aid, aidlist);

            if (!is_debit)
                return EmvCardType.Default;

            return EmvCardType.Debit;
        }

        private bool ShouldTreatEmvCardAsDebit(ChipData cd)
        {
            return IsDebitCard(GetEmvCardType(cd));
        }

        /// <summary>
        /// QuickChip is refused for returns, for contactless EMV, and when there is no chip data or
        /// AID. rbacfg_quickchip_aids must be non-null even when "emvQuickChipAidList" supplies the
        /// list that is actually checked.
        /// </summary>
        private bool ShouldAllowQuickChip(ChipData cd, RbaChipDataParser cd_parse)
        {
            if (rbacfg_quickchip_aids == null)
                return false;

            if (_paymentState.PaymentMode == PaymentMode.Return)
                return false;

            if (cd_parse.IsContactlessEmv)
                return false;

            if (cd == null)
                return false;

            byte[] aid = cd.GetRawValue(ChipTags.DedicatedFileDFName);
            
            if (null == aid)
                return false;

            // The kernel setting overrides rbacfg_quickchip_aids, which is used only when the
            // setting is missing.
            string aidlist = MsrLibConfig.GetStringSetting(_kernel, "emvQuickChipAidList");
            if (aidlist == null)
                aidlist = rbacfg_quickchip_aids;
            if (null == aidlist)
                return false;

            return AidListCheck.IsAidOnList(aid, aidlist);
        }

        /// <summary>
        /// Needs the alternate Amex PIN option turned on and an AID that starts with the Amex AID
        /// prefix. Any missing input gives false.
        /// </summary>
        private bool ShouldUseAmexPinKey(ChipData cd)
        {
            if (!rbacfg_use_alternate_amex_pin)
                return false;

            if (cd == null)
                return false;

            byte[] aid = cd.GetRawValue(ChipTags.DedicatedFileDFName);
            
            if (null == aid)
                return false;

            return IsAmexAid(aid);
        }

        #region cards.dat access

        /// <summary>
        /// Allocates one slot for each payment type letter 'A' to 'Z' (26), but fetches only the
        /// first 8 entries in one batch request, as parameters "11"/"1" through "11"/"8". The
        /// remaining slots stay null and are filled one at a time by GetCardsDatConfig. If the
        /// batch read returns null, every slot stays null.
        /// </summary>
        private void ReadCardsDatConfigs()
        {
            rbacfg_cards_dat = new string[26];
            RbaConfigParam[] cardParams = new RbaConfigParam[8];
            string[] values;
            for (int i = 0; i < cardParams.Length; i++)
                cardParams[i] = new RbaConfigParam("11", (i + 1).ToString());

            values = GetConfigSettings(cardParams, DefaultTimeout, true);
            if (values != null)
                values.CopyTo(rbacfg_cards_dat, 0);
        }

        /// <summary>
        /// Maps a payment type letter to its cards.dat entry: for example 'C' gives index 2 and
        /// parameter "11"/"3". The first call triggers the batch read. Each missing slot is then
        /// fetched singly and cached. Throws for letters outside 'A' to 'Z' or when the device
        /// returns nothing.
        /// </summary>
        private string GetCardsDatConfig(char paymentType)
        {
            if (paymentType < 'A' || paymentType > 'Z')
                throw new Exception("Unknown payment type '" + paymentType.ToString() + "'!");

            // Computed before the cache is loaded; the range check above guarantees 0 to 25, which
            // fits the 26-slot array.
            int idx = paymentType - 'A';
            if (rbacfg_cards_dat == null)
                ReadCardsDatConfigs();

            string entry = rbacfg_cards_dat[idx];
            // The fetched value is stored even when null, so a failed fetch is retried on the next
            // call rather than remembered.
            if (entry == null)
                entry = rbacfg_cards_dat[idx] = GetConfigSetting(new RbaConfigParam("11", (idx + 1).ToString()), DefaultTimeout);

            if (entry == null)
                throw new Exception("Unable to fetch cards.dat entry for payment type '" + paymentType.ToString() + "'!");

            return entry;
        }

        #endregion

        /// <summary>
        /// Compares against the full flag value, which for this single-bit flag has the same effect
        /// as IsCompatFlagActive.
        /// </summary>
        public bool RequiresSetVariableResponse
        {
            get { return (_compatFlags & CompatFlags.RequiresSetVariableResponse) == CompatFlags.RequiresSetVariableResponse; }
        }

        #region Form text element modification tracking

        /// <summary>
        /// Records form text elements changed during a transaction so they can be put back at its
        /// end. The tracker is created with "PROMPT311" as its only entry.
        /// </summary>
        internal RbaLib.Upp.Utilities.ModifiedTextElementTracker ModifiedTextElements { get; } = new RbaLib.Upp.Utilities.ModifiedTextElementTracker(new string[] { "PROMPT311" });

        /// <summary>
        /// Leftover tracked elements at this point mean the previous transaction's
        /// end-of-transaction reset never ran, so a warning is logged before continuing.
        /// </summary>
        protected override void OnBeginTransaction()
        {
            if (ModifiedTextElements.Any)
                LogMessage(MsrLogLevel.Warning, "Warning: OnBeginTransaction called with {0} modified form text elements - did you remember to end the previous transaction?", ModifiedTextElements.Count);

            base.OnBeginTransaction();
        }

        /// <summary>
        /// Order matters: modified form text is reset first, then the line display is cleared and
        /// advertising mode entered. The deferred contactless restore runs last, outside any active
        /// custom form.
        /// </summary>
        protected override void OnEndTransaction()
        {
            if (ModifiedTextElements.Any)
            {
                // Only sends the update command when the tracker yields reset parameters. The
                // tracker is cleared either way, so elements without reset parameters are dropped.
                if (ModifiedTextElements.GetResetFormParameters().Length > 0)
                {
                    LogMessage(MsrLogLevel.Debug4, "OnEndTransaction(): Resetting {0} form text elements", ModifiedTextElements.Count);
                    SendMessage(BuildUpdateFormElementsCommand(ModifiedTextElements.GetResetFormParameters()));
                    LogMessage(MsrLogLevel.Verbose, "OnEndTransaction(): Form text elements reset");
                }

                ModifiedTextElements.Clear();
            }

            LogMessage(MsrLogLevel.Debug4, "OnEndTransaction(): Clearing line display");
            SoftReset(SoftResetType.ClearLineDisplay);
            LogMessage(MsrLogLevel.Verbose, "OnEndTransaction(): Entering advertising mode");
            EnterAdvertisingMode();

            EndDeferRestoreClessMode();
        }

        /// <summary>
        /// Passes safe=true, which skips the deferral check in RestoreClessMode, so a restore
        /// deferred during the transaction runs now.
        /// </summary>
        private void EndDeferRestoreClessMode()
        {
            if (_restoreClessDeferred)
            {
                LogMessage(MsrLogLevel.Verbose, "Ending deferred RestoreCless call");
                RestoreClessMode(true);
            }
        }

        #endregion

        #region Restore variable handlers

        private void RestoreClessMode() {RestoreClessMode(false);}
        /// <summary>
        /// Does nothing unless a restore is pending. When the firmware cannot reset contactless
        /// mode while a custom form is shown and a transaction is active, an unsafe call only marks
        /// the restore as deferred. Otherwise it writes _clessMode back to the contactless mode
        /// variable, throws if that fails, and clears both the pending and deferred flags.
        /// </summary>
        private void RestoreClessMode(bool safe)
        {
            if (_restoreClessMode)
            {
                if (!safe && CannotResetContactlessWithCustomFormActive && InTransaction)
                {
                    LogMessage(MsrLogLevel.Verbose, "Deferring cless restoration until safe");
                    _restoreClessDeferred = true;
                    return;
                }
                else if (!SetVariable(RequiresSetVariableResponse, RbaVar_ContactlessMode, _clessMode))
                    throw new Exception("Unable to restore contactless mode setting!");
                // Reached only after a successful SetVariable, so a failed restore stays pending
                // and is tried again later.
                _restoreClessDeferred = _restoreClessMode = false;
            }
        }

        /// <summary>
        /// Builds a single "70." command listing every saved prompt ID, separated by FS. For
        /// example, IDs "171" and "77" give "70.TPROMPT171,171&lt;FS&gt;TPROMPT77,77". An empty
        /// list sends nothing. A failed send throws and leaves the list in place.
        /// </summary>
        private void RestorePrompts()
        {
            if (_restorePrompts.Count == 0)
                return;
            StringBuilder sb = new StringBuilder("70.");
            bool first = true;
            foreach (string s in _restorePrompts)
            {
                if (first) first = false;
                else sb.Append(FS);
                sb.Append("TPROMPT" + s + "," + s);
            }

            if (!SendMessage(sb.ToString()))
                throw new Exception("Unable to restore prompts!");
            // Replaced only after a successful send, so the same prompts are restored on a retry.
            _restorePrompts = new List<string>();
        }

        /// <summary>
        /// Contactless mode is restored before prompts. If the contactless restore throws, the
        /// prompts are not restored in that call.
        /// </summary>
        private void UndoTemporaryChanges()
        {
            RestoreClessMode();
            RestorePrompts();
        }
        #endregion

        #region Key ID handling

        bool _isOnguardEnabled { get { return _didEnableEncryption; } }
        /// <summary>
        /// True when no OnGuard key is present or the AssumeUnencrypted kludge option is set.
        /// </summary>
        bool _assumeUnencrypted { get { return !_hasOnguardKey || (_kludges & KludgeOptions.AssumeUnencrypted) != 0; } }
        private bool _manualEntryKludge { get { return (_kludges & KludgeOptions.ManualEntryHack) != 0; } }

        #endregion

        /// <summary>
        /// Returns the fixed code page 28591 encoding used when converting messages to and from
        /// bytes.
        /// </summary>
        private static System.Text.Encoding GetRbaEncoding()
        {
            return Encoding.GetEncoding(28591);
        }

        #region Multi-sensory chime

        private readonly Dictionary<CardBrand, MultiSensoryChimeConfiguration> _multiSensoryChimeConfiguration = new Dictionary<CardBrand, MultiSensoryChimeConfiguration>();

        private const string VisaMultiSensoryForm = "MSVISA.K3Z";
        private const string MasterCardMultiSensoryForm = "MSMC.K3Z";
        private const string AmexMultiSensoryForm = "MSAMEX.K3Z";
        private const string DiscoverMultiSensoryForm = "MSDISCOVER.K3Z";

        #endregion

        #region EMV AID Stuff

        /// <summary>
        /// Per-AID EMV settings keyed by string. Created once and never replaced, so contents are
        /// changed in place.
        /// </summary>
        private readonly Dictionary<string, EmvAidConfiguration> _emvAidConfigurations = new Dictionary<string, EmvAidConfiguration>();
        private readonly EmvAidBrandMap _emvAidBrandMap = new EmvAidBrandMap();

        #endregion

        private ManualResetEvent _timerKillSignal = new ManualResetEvent(false);
        private UppPaymentType _paymentType = UppPaymentType.UNKNOWN;

        private readonly WaitCallback HardResetCallback;
        private readonly WaitCallback Handler_19x;
        private readonly WaitCallback Handler_86x;
        private readonly WaitCallback AuthorizeCallback;
        private readonly WaitCallback ChipMessageCallback;
        private readonly WaitCallback CardReadResponseCallback;
        private readonly WaitCallback SigCapResponseCallback;
        private readonly WaitCallback FormResponseCallback;
        private readonly WaitCallback TcResponseCallback;
        private readonly WaitCallback DataEntryResponseCallback;

        #region constants

        /// <summary>
        /// Flag values for multi-packet transfers; the comments give the hex form of each value.
        /// </summary>
        private const int PktType_FirstPacket = 2; //0x02
        private const int PktType_LastPacket = 1; //0x01

        /// <summary>
        /// Field positions inside a health statistics reply.
        /// </summary>
        private const int HealthStats_RbaVersion_Idx = 9;
        private const int HealthStats_PenStatus_Idx = 18;

        private const int MaxRawMessageSize = 247;
        private const int MaxMessageSize = 244;
        private const int Max62MessageSize = 4093;
        private const int P91_REQ_DATA_MAX = 1000;


        /// <summary>
        /// Set when device state has been saved so it can later be restored.
        /// </summary>
        private bool _state_saved = false;

        #region RBA constants

        // prompts
        private const int RbaPrompt_PleaseRemoveCard = 101;
        private const int RbaPrompt_TransactionCancelled = 353;
        private const int RbaPrompt_ProcessingPleaseWait = 2;
        private const string RbaPrompt_PleaseWaitForCashier = "171";
        private const int RbaPrompt_Approved = 21;
        private const int RbaPrompt_Declined = 22;
        private const int RbaPrompt_InvalidPin = 128;

        // RBA variables
        private const string RbaVar_CashBackAmount = "000305";
        private const string RbaVar_DefaultLanguage = "000409";
        private const string RbaVar_ContactlessMagstripeDeviceType = "000606";
        private const string RbaVar_DebitAccountSelection = "000416";

        #endregion

        #region unit data indexes

        /// <summary>
        /// Positions of fields inside unit data replies; only some are public for callers outside
        /// the class.
        /// </summary>
        public const int UNIT_DATA_MANUFACTURER = 0;
        public const int UNIT_DATA_DEVICE = 1;
        public const int UNIT_DATA_UNIT_SERIAL_NUMBER = 2;
        private const int UNIT_DATA_RAM_SIZE = 3;
        private const int UNIT_DATA_FLASH_SIZE = 4;
        private const int UNIT_DATA_DIGITIZER_VERSION = 5;
        private const int UNIT_DATA_SECURITY_MODULE_VERSION = 6;
        private const int UNIT_DATA_OS_VERSION = 7;
        public const int UNIT_DATA_APPLICATION_VERSION = 8;
        private const int UNIT_DATA_EFTL_VERSION = 9;
        private const int UNIT_DATA_EFTP_VERSION = 10;
        private const int UNIT_DATA_BATTERY_LEVEL = 11;
        private const int UNIT_DATA_CHARGE_STATUS = 12;
        public const int UNIT_DATA_MFR_SERIAL_NUMBER = 13;

        private string _fixedUnitData;

        #endregion

        #endregion constants

        #region cards.dat defs

        /// <summary>
        /// Character positions and expected values within a cards.dat entry string, such as one
        /// returned by GetCardsDatConfig.
        /// </summary>
        private const int CARDS_DAT_CARD_ENABLED_IDX = 0;
        private const char CARDS_DAT_CARD_ENABLED_TRUE = '1';
        private const int CARDS_DAT_SIGCAP_OPTION_IDX = 25;
        private const char CARDS_DAT_SIGCAP_OPTION_SIGN_AFTER_AUTH = '1';

        #endregion

        #region EMV Encryption

        private string _macSessionKey;
        private RbaSessionKeyManager _sessionKeyManager;

        #endregion

        #region MSR Payment keys

        private const int KEY_LENGTH_SINGLE = 16;
        private const int KEY_LENGTH_DOUBLE = 32;

        #endregion

        #region MSR Payment
        private string _clessMode;
        private const int AUTO_TC_BASE = 50;
        /// <summary>
        /// A file cache created with a capacity argument of 50.
        /// </summary>
        private FileCache _tcCache = new FileCache(50);

        #endregion

        #region sim properties

        private SimObjectBase simobj;

        #endregion

        #region variables

        #region general state

        private string keyId;

        private HardResetAction _hardResetAction;

        private ReferralResultAction _referralResultAction;

        private CardRemovalAction _cardRemovalAction;

        /// <summary>
        /// Reset to NoFallback at the start of each transaction's data clear.
        /// </summary>
        private FallbackMode _msrFallback = FallbackMode.NoFallback;

        private decimal? _approvedAmount = null;

        private bool _requiresSlowFileWrite;

        private HostResponseData _emvReferralHrd = null;

        #endregion

        private CompatFlags _compatFlags = CompatFlags.None;

        private bool _initialized = false;

        private RbaEventQueue _eventQueue;

        private bool _fakeTransOnly;
        private bool _quickChipCapable;
        private bool _fakeTransMode;

        private bool rbacfg_SaveStateOn20x;

        private PaymentOptions _paymentOptions;
        private bool _sigcapEnabled;
        private MsrOperationEventFields _paymentCompleteEventData;

        private bool _displayApprovedScreenAfterSignature = false;

        private bool rbacfg_AlternateOnDemandMode;

        private KludgeOptions _kludges;

        private PostTransactionBehavior rbacfg_PostTransactionBehavior = PostTransactionBehavior.DoNothing;

        private bool _didEnableEncryption;
        private bool _hasOnguardKey;
        private bool _cardInserted;
        private bool rbacfg_spinTheBinEnabled;
        private bool _emvEnabled = false;

        private bool _hasPinKey;
        private bool _hasAmexPinKey;
        private bool rbacfg_non_credit_enabled;
        private bool rbacfg_gc_enabled;
        private bool rbacfg_use_alternate_amex_pin;

        private string[] rbacfg_cards_dat;
        private bool rbacfg_online_pin_as_debit;
        private string rbacfg_debit_type_aids;
        private string rbacfg_quickchip_aids;
        private bool rbacfg_interac_enabled;
        private bool _have_interac_keys;

        /// <summary>
        /// -1 is the initial value before any configuration is read.
        /// </summary>
        private int rbacfg_AuthCompleteFormTimer = -1;

        private string rbacfg_default_language;

        private bool _pending3303;
        private ExternalAidSelector _externalAidSelector;

        private string _selectedLanguage;

        // do we need to restore the MSR/contactless mode after a transaction?
        private bool _restoreClessDeferred = false;
        /// <summary>
        /// Starts true, so the first RestoreClessMode call writes _clessMode back to the device.
        /// After a successful write it is cleared.
        /// </summary>
        private bool _restoreClessMode = true;
        private List<string> _restorePrompts = new List<string>();

        #region EMV-related state
        /// <summary>
        /// Read-only and reused: each transaction clears it in place instead of allocating a new
        /// one.
        /// </summary>
        private readonly EmvTagData _cachedChipData = new EmvTagData();
        private bool _handlingStbMessage;
        private bool _waitingFor04Response;
        private bool _waitingFor3301Status;
        private bool _clearQuickChipPauseAfter3301Status;
        private bool _wentOnline;

        private ChipData _dccChipData;
        private ChipData _quickchipChipData;
        private bool _quickchipPauseActive;

        private bool _useAmexPin;
        private RbaBinMap _binMap = null;

        // used for auto on-demand
        private string last_auth_sernum;
        private string last_auth_transnum;
        private decimal tender_amt;
        private decimal requested_auth_amount;

        // the eventual value of PaymentRequest.TransactionNetAmount.
        // in Freeway terms, txnAmt = onDemandTenderAmt+onDemandTipAmt+onDemandCashbackAmt.
        private decimal? tip_amt;
        private decimal? cashback_amt;

        private bool emvMode;
        private bool _ignoreOneReset;
        private bool _saw3305;

        // EMV Parsers: so we can look at the data that was input earlier
        private RbaChipDataParser emvp_02; // transaction parameters
        private RbaChipDataParser emvp_03; // completion parameters
        private RbaChipDataParser emvp_05; // request card read parameters / on-demand tender
        private RbaChipDataParser emvp_10; // on-demand tip

        private Emv3310Reason emv3310Reason;
        #endregion

        private PaymentState _paymentState;
        private bool _cancelSignaturePrompt;
        private char _forceCardType;
        private char _selectedCardType;

        /// <summary>
        /// A compile-time constant, so code branching on it always takes the same path.
        /// </summary>
        private const bool var_00130014 = true;
        private int _fakeTransDeathCounter;

        private CardReadEventCallbacks _crecb;
        private PaymentOptions _cre_skip_options;
        private readonly object _cre_skip_lock = new object();
        private bool _cre_skip_called;
        private bool _interac_card;
        private bool _fake_online_emv;
        private string _stbCounterAcctnumOverride;

        int _fallback_death_counter;
        #endregion variables

        #region properties

        /// <summary>
        /// Milliseconds; used as the standard wait for reply-based commands such as the offline
        /// check and cards.dat reads.
        /// </summary>
        internal const int DefaultTimeout = 15000;
        private const int InitialTimeout = 60000;
        #endregion properties

        #region	RBA variables

        // Custom prompts
        // EMV-specific prompts
        private const string RbaPrompt_UnableToProcessTransaction = "77";
        private const string RbaPrompt_HandCardToCashier = "126";
        private const string RbaPrompt_CallForAuth = "284";

        #region RBA strings

        /// <summary>
        /// ASCII file separator (0x1C) and group separator (0x1D), used as list and field
        /// delimiters inside command strings.
        /// </summary>
        private const char FS = '\u001C';
        private const char GS = '\u001D';
        private const string GS_string = "\u001D";
        internal const char FS_chr = FS;
        private const char RbaField_Separator = GS;
        private const char RbaField_ListSeparator = FS;

        private const char NO_FORCED_CARD_TYPE = '9';
        private const char INVALID_CARD_TYPE = '0';
        private const char CHIP_CARD_TYPE = '-';

        private const string TransactionInitiationMessage = "";
        private const string StandardEmvStatusBitMessage = "";
        private const string QuickChipPauseStatusBitMessage = "";

        private const string FormatSpecifier_Currency = "3";
        private const string FormatSpecifier_Freeform = "";
        #endregion

        #endregion

        #region constructors

        /// <summary>
        /// Wiring order matters: the event queue and all handler delegates exist before reading
        /// starts, and the receive callback is attached before StartRead. Any message that arrives
        /// at once therefore reaches MessageReceivedHandler. Bluetooth and TCP transports are
        /// marked for slow file writes.
        /// </summary>
        public RbaMsrDevice(TeliumStreamBase igstream, MsrDeviceCreateParams cp)
            : base(cp)
        {
            _eventQueue = new RbaEventQueue(this);

            // Each delegate is built once and kept readonly, so every later queue or thread-pool
            // hand-off reuses the same instance.
            HardResetCallback = new WaitCallback(HandleHardReset);
            Handler_19x = new WaitCallback(Handle19x);
            Handler_86x = new WaitCallback(Handle86x);
            AuthorizeCallback = new WaitCallback(HandleAuthorize);
            ChipMessageCallback = new WaitCallback(HandleChipMessage);
            CardReadResponseCallback = new WaitCallback(Handle23xResponse);
            SigCapResponseCallback = new WaitCallback(HandleSigCapResponse);
            FormResponseCallback = new WaitCallback(Handle24Response);
            TcResponseCallback = new WaitCallback(Handle25Response);
            DataEntryResponseCallback = new WaitCallback(Handle21or27Response);

            igstream.DeviceRemoved += new EventHandler(dev_DeviceRemoved);

            simobj = new SimObjectBase(logShim, igstream);
            SetupP2PEFailsafe();
            simobj.MessageReceivedCallback = new MessageReceivedCallback(MessageReceivedHandler);
            simobj.StartRead();

            if (igstream.Transport == MsrDeviceTransport.BT || igstream.Transport == MsrDeviceTransport.TCP)
                _requiresSlowFileWrite = true;
        }

        /// <summary>
        /// Failsafe stays on unless "nop2pefailsafe" is set to true; a missing setting counts as
        /// false.
        /// </summary>
        private void SetupP2PEFailsafe()
        {
            bool noFailsafe = MsrLibConfig.GetBoolSetting(_kernel, "nop2pefailsafe", false);
            simobj.P2PEFailsafe = !noFailsafe;
        }

        private void DeferHardReset()
        {
        }

        /// <summary>
        /// Hands out this instance for IRbaDevice and defers every other type to the base class.
        /// </summary>
        public override object GetInterface(Type t)
        {
            if (t == typeof(IRbaDevice))
                return this;
            return base.GetInterface(t);
        }

        /// <summary>
        /// Null when no operation is running or the current one is not a payment operation.
        /// </summary>
        private RbaMsrDevicePaymentOperation _paymentOperation
        {
            get { return CurrentOperation as RbaMsrDevicePaymentOperation; }
        }

        #endregion

        #region handle sim device events

        /// <summary>
        /// Resets the EMV and device-reported state of one transaction: parsers, QuickChip pause,
        /// cached chip tags, last authorization numbers and the pending completion event data.
        /// </summary>
        private void ClearDeviceTransactionStateData()
        {
            emvMode = false;
            emvp_02 = emvp_03 = emvp_05 = emvp_10 = null;
            _quickchipPauseActive = false;
            _quickchipChipData = null;

            _cachedChipData.Clear();
            last_auth_sernum = last_auth_transnum = null;
            _saw3305 = false;
            _interac_card = false;
            _fake_online_emv = false;

            _displayApprovedScreenAfterSignature = false;

            _paymentCompleteEventData = null;
        }

        /// <summary>
        /// Full per-transaction reset: clears callbacks and skip options, then device state through
        /// ClearDeviceTransactionStateData, then referral, fallback, card type, EMV wait flags and
        /// amounts. The fallback counter is set back to 3 and the selected card type to '?'.
        /// </summary>
        private void ClearTransactionData()
        {
            _fallback_death_counter = 3;
            _crecb = null;
            _cre_skip_options = null;
            _cre_skip_called = false;
            
            ClearDeviceTransactionStateData();

            _emvReferralHrd = null;
            _referralResultAction = ReferralResultAction.NotReferral;
            _msrFallback = FallbackMode.NoFallback;
            _selectedCardType = '?';
            _cardRemovalAction = CardRemovalAction.Ignore;
            _handlingStbMessage = false;
            _waitingFor04Response = false;
            _waitingFor3301Status = false;
            _clearQuickChipPauseAfter3301Status = false;

            _dccChipData = null;
            _quickchipChipData = null;
            
            tip_amt = cashback_amt = null;
            tender_amt = 0;
            // The payment state is cleared before the reference is dropped, so any other holder of
            // the same object also sees it emptied.
            if (_paymentState != null)
            {
                _paymentState.Clear();
                _paymentState = null;
            }
            _cancelSignaturePrompt = false;
            _wentOnline = false;
            emv3310Reason = Emv3310Reason.Unknown;
            _stbCounterAcctnumOverride = null;
            _useAmexPin = false;
            _approvedAmount = null;
        }


        #endregion

        #region low level wrapper methods

        #region MessageReceivedHandler

        /// <summary>
        /// Optional hook that sees each incoming message first. It is read into a local before use,
        /// so a concurrent change cannot null it between the check and the call.
        /// </summary>
        private MessageFilter _msgfilter;
        private readonly object _msgfilterSyncRoot = new object();

        /// <summary>
        /// Decodes the whole buffer with RbaEncoding and hands the text to the string overload.
        /// </summary>
        void MessageReceivedHandler(byte[] message)
        {
            
            string data = RbaEncoding.GetString(message, 0, message.Length);  
            MessageReceivedHandler(data);  
        }

        /// <summary>
        /// A filter that marks the message Handled consumes it. Otherwise the message is queued
        /// only after initialization; before that it is dropped, and only messages not starting
        /// with "00." are logged.
        /// </summary>
        void MessageReceivedHandler(string s)
        {
            MessageInfo info = new MessageInfo(s);
            var mf = _msgfilter;
            if (mf != null)
            {
                mf(info);
                if (info.Handled)
                    return;
            }
            if (_initialized)
                _eventQueue.PostEvent(info);
            else
            {
                // this can happen if a transaction is cancelled before *or during* the MSR query.
                // It's not bad, assuming that the device does what it's supposed to do.
                if (!s.StartsWith("00."))
                    LogMessage(MsrLogLevel.Debug1, "Ignoring message received while initializing device");
            }
        }
        #endregion

        #region wrapper methods


        /// <summary>
        /// Passes through simobj's last error code; LastErrorMessage does the same for its message
        /// text.
        /// </summary>
        public int LastError
        {
            get { return simobj.LastError; }
        }

        public string LastErrorMessage
        {
            get { return simobj.LastMessage; }
        }

        // protected because providing a public version might be redundant
        protected MsrErrorInfo GetLastErrorInfo()
        {
            return new MsrErrorInfo(LastError, LastErrorMessage, null);
        }

        public override string DevicePath
        {
            get
            {
                return simobj.DevicePath;
            }
        }
        #endregion wrapper methods

        #region basic other handlers
        void dev_DeviceRemoved(object sender, EventArgs e)
        {
            OnDeviceRemoved();
        }

        #endregion

        #endregion

        #region wrapper functions

        bool SendMessage(string message)
        {
            return SendMessage(message, SendMessageOptions.None);
        }

        /// <summary>
        /// Encodes the whole string with RbaEncoding and sends it in one call. The result is
        /// simobj's success flag.
        /// </summary>
        bool SendMessage(string message, SendMessageOptions opts)
        {
            byte[] message_bytes = RbaEncoding.GetBytes(message);
            return simobj.SendMessage(message_bytes, 0, message_bytes.Length, opts);            
        }


        bool SendMessage(byte[] message)
        {
            return SendMessage(message, 0, message.Length, SendMessageOptions.None);
        }

        bool SendMessage(byte[] message, SendMessageOptions opts)
        {
            return SendMessage(message, 0, message.Length, opts);
        }

        bool SendMessage(byte[] message, int offset, int count, SendMessageOptions opts)
        {
            return simobj.SendMessage(message, offset, count, opts);
        }

        /// <summary>
        /// Sends the message and passes each reply to msghandler until it returns true or timeoutMs
        /// runs out. The result reports which of these happened.
        /// </summary>
        bool SendMessageWaitReplyBase(string message, int timeoutMs, Predicate<string> msghandler)
        {
            SendMessageWaitReplyHandler h = new SendMessageWaitReplyHandler(this, message, timeoutMs, msghandler);
            return h.SendAndWait();
        }

        bool SendMessageWaitReplyBase(byte[] message, int timeoutMs, Predicate<string> msghandler, SendMessageOptions opts)
        {
            return new SendMessageWaitReplyHandler(this, message, timeoutMs, msghandler, opts).SendAndWait();
        }

        /// <summary>
        /// Returns the first reply for which testFunction is true, or null when none arrives in
        /// time or sending fails. The base call's bool result is not used, because a null response
        /// already signals failure.
        /// </summary>
        internal string SendMessageWaitReply(string message, int timeoutMs, Predicate<string> testFunction)
        {
            string response = null;
            SendMessageWaitReplyBase(message, timeoutMs, (s) =>
            {
                if (testFunction(s))
                {
                    response = s;
                    return true;
                }

                return false;
            });
            return response;
        }

        string SendMessageWaitReply(byte[] message, int timeoutMs, Predicate<string> testFunction, SendMessageOptions opts = SendMessageOptions.None)
        {
            string response = null;
            SendMessageWaitReplyBase(message, timeoutMs, (s) =>
            {
                if (testFunction(s))
                {
                    response = s;
                    return true;
                }

                return false;
            }, opts);
            return response;
        }

        /// <summary>
        /// The parse delegate writes into res on every attempt. On success result holds the
        /// matching reply's parsed value; otherwise it holds whatever the most recent attempt
        /// wrote, or default(T) if nothing arrived.
        /// </summary>
        bool SendWaitAndParseMessage<T>(string message, int timeoutMs, TryParseFunc<T> parseFunction, out T result)
        {
            T res = default(T);
            bool success = SendMessageWaitReplyBase(
                message, timeoutMs,
                (s) => parseFunction(s, out res));
            result = res;
            return success;
        }


        #endregion

        /// <summary>
        /// Stored in a user variable slot and read through this alias.
        /// </summary>
        private static string RbaVar_ApprovedAmount { get { return RbaVar_UserVariable25; } }
        /// <summary>
        /// Builds the variable name for a signature block; for example, index 3 gives "000703".
        /// Indexes outside 0 to 9 throw.
        /// </summary>
        private static string RbaVar_SigBlock(int blockIndex)
        {
            if (blockIndex < 0 || blockIndex > 9) throw new ArgumentOutOfRangeException("blockIndex", blockIndex, "blockIndex must be between 0 and 9");
            return "00070" + blockIndex.ToString("0");
        }


        /// <summary>
        /// Index 0 is 'A'. Letters within the table return their entry. 'H' reaches its own branch
        /// only when its index falls outside the table. Anything else gives "unknown" plus the
        /// character, for example '#' gives "unknown#".
        /// </summary>
        internal static string GetPaymentTypeName(char ch)
        {
            int idx = ch - 'A';

            if (idx >= 0 && idx < paymentTypeMap.Length)
                return paymentTypeMap[idx];
            else if (ch == 'H') // this one is intentionally not in the table
                return "credit";
            else
                return new StringBuilder("unknown", 8).Append(ch).ToString();
        }

        /// <summary>
        /// Inverse of GetPaymentTypeName: null or empty means no forced type ('9'), a name missing
        /// from the table gives '0', and table index 2 gives 'C'.
        /// </summary>
        private static char GetPaymentTypeChar(string freewayCardType)
        {
            if (String.IsNullOrEmpty(freewayCardType))
                return NO_FORCED_CARD_TYPE;

            int idx = Array.IndexOf<string>(paymentTypeMap, freewayCardType);
            if (idx < 0)
                return INVALID_CARD_TYPE;

            return (char)('A' + idx);
        }

        #region IOCTL Constants
        // these have off-sets from MSR Toolkit source and are not fully understood
        public const int IOCTL_RBA_READ_CONFIG_OLD = -2147401724;
        public const int IOCTL_RBA_WRITE_CONFIG_OLD = -2147385340;
        public const int IOCTL_RBA_WRITE_FILE_OLD = -2147385336;

        // These are normal IOControl codes adapted for recent firmware
        public const int IOCTL_RBA_READ_CONFIG = 4259845;
        public const int IOCTL_RBA_WRITE_CONFIG = 4259846;
        public const int IOCTL_RBA_WRITE_FILE = 4259850;
        public const int IOCTL_RBA_GOTO_ADVERTISING = 4259866;
        public const int IOCTL_RBA_SAVE_STATE = 4259870;
        public const int IOCTL_RBA_RESTORE_STATE = 4259874;
        public const int IOCTL_RBA_CLEAR_STATE = 4259878;
        public const int IOCTL_RBA_BEEP = 4259880;
        public const int IOCTL_RBA_RAW_COMMAND = 4259886;
        public const int IOCTL_RBA_READ_VARIABLE = 4259889;
        public const int IOCTL_RBA_WRITE_VARIABLE = 4259890;
        public const int IOCTL_RBA_FIND_FILE = 4259893;
        public const int IOCTL_RBA_DELETE_FILE = 4259898;
        public const int IOCTL_RBA_PRINT_MESSAGE = 4259902;
        public const int IOCTL_RBA_GET_CARD_INSERTED = 4259905;
        public const int IOCTL_RBA_CYCLE_OFFLINE = 4259910;
        public const int IOCTL_RBA_SET_EMV_CONTACT = 4259974;
        public const int IOCTL_RBA_CLEAR_SENSITIVE_DATA = 4259914;
        #endregion

        /// <summary>
        /// True when any bit of the given flag is set.
        /// </summary>
        bool IsCompatFlagActive(CompatFlags flag)
        {
            return (_compatFlags & flag) != 0;
        }

        /// <summary>
        /// Uses ordinal string comparison of the version text. For example, "2200" gets
        /// Suppress1401, ClessEmvMissingEncryptionIndicator, RBA20STB, ContactlessTrack2MayHave9F6E
        /// and CannotResetContactlessWithCustomFormActive, and MustUseSlowFileWrite if on a
        /// network. It does not get OnlineWithoutResponse, because it sorts after "20FF", nor
        /// DoesNotSupportFileRead. RequiresSetVariableResponse is also absent, because '2' sorts
        /// before '3' in the third character.
        /// </summary>
        static CompatFlags GetCompatFlags(string rba_version, bool isNetworkDevice)
        {
            CompatFlags res = CompatFlags.None;

            if (StringComparer.Ordinal.Compare(rba_version, "1700") >= 0)
                res |= CompatFlags.Suppress1401;

            if (StringComparer.Ordinal.Compare(rba_version, "1900") >= 0)
                res |= CompatFlags.ClessEmvMissingEncryptionIndicator;

            // Under ordinal comparison this range also admits versions such as "2050" or "20A0",
            // which sort before "20FF".
            if (StringComparer.Ordinal.Compare(rba_version, "1900") >= 0 &&
                StringComparer.Ordinal.Compare(rba_version, "20FF") <= 0)
                res |= CompatFlags.OnlineWithoutResponse;

            if (StringComparer.Ordinal.Compare(rba_version, "2000") >= 0)
                res |= CompatFlags.RBA20STB;

            if (StringComparer.Ordinal.Compare(rba_version, "1900") >= 0)
                res |= CompatFlags.ContactlessTrack2MayHave9F6E;

            if (StringComparer.Ordinal.Compare(rba_version, "2300") < 0)
                res |= CompatFlags.CannotResetContactlessWithCustomFormActive;

            if (StringComparer.Ordinal.Compare(rba_version, "2000") >= 0 & isNetworkDevice)
                res |= CompatFlags.MustUseSlowFileWrite;

            if (StringComparer.Ordinal.Compare(rba_version, "2100") < 0)
                res |= CompatFlags.DoesNotSupportFileRead;

            // Because 'i' sorts after every digit, all versions "2300" through "2399" fall below
            // "23i2"; "2400" is above it.
            if (StringComparer.Ordinal.Compare(rba_version, "23i2") >= 0)
                res |= CompatFlags.RequiresSetVariableResponse;

            return res;
        }

        bool CannotResetContactlessWithCustomFormActive
        {
            get { return (_compatFlags & CompatFlags.CannotResetContactlessWithCustomFormActive) != 0; }
        }

        /// <summary>
        /// Sends "00.0000" and then waits for the first reply starting with "11." to an "11."
        /// request. A reply starting "11.18" triggers a "30." send. Success is decided only by
        /// whether the reply starts with "11.00" or "11.15Offline". A failed first send or a
        /// timeout gives false.
        /// </summary>
        bool SetOffline()
        {
            if (!SendMessage("00.0000"))
                return false;

            string r = SendMessageWaitReply("11.", DefaultTimeout, (s) => s.StartsWith("11."));
            if (r != null && r.StartsWith("11.18"))
            {
                // Ignore Online Request
                SendMessage("30.");
            }

            return (r != null && (r.StartsWith("11.00") || r.StartsWith("11.15Offline")));
        }

    }
}
