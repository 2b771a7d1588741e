using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using MsrLib.Util;
using RbaLib.Upp.Barcode;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;

namespace RbaLib.Upp
{
    /// <summary>
    /// <para>
    /// MSR device driver implementation for UPP devices.
    /// </para>
    /// <para>
    /// This part of the class contains public and internal members, as well as
    /// a constructor and card read error handlers.
    /// </para>
    /// </summary>
    /// <remarks><para>
    /// BEWARE: Some MSR client apps call driver methods directly. These direct
    /// calls during operations have consequences, since most of these methods
    /// were not meant to be called while the device is processing messages, or
    /// while the event queue is being processed. MSR driver methods that
    /// modify device state in any fashion must not be called, from either the
    /// Windows form thread (because that can cause deadlocks in
    /// Device.DispatchQueuedEventsUntil()), or from within the active driver
    /// thread (because that can cause unexpected device state changes or data
    /// corruption). Instead, these activities must be marshalled into a
    /// different thread (e.g., into the UI thread or into the task execution
    /// thread) using semantics that wait until the main driver thread is free
    /// for more driver calls.
    /// </para></remarks>
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// This method is called when a message comes in with "23.18 - Cless Brand limit
        /// exceeded". It needs to end any transaction that is in process due to the limit
        /// being exceeded.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadContactlessBrandLimitExceeded(UppTransactionContext transactionContext,
                                                             CardReadResponse response)
        {
            // The failure result ends the current operation through the dispatch path, so it must
            // run on the driver thread handling this response.
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.Unspecified,
                                                                             "Cless Brand Transaction Limit Exceeded"));
        }


        /// <summary>
        /// This method is called when a message comes in with "23.19 - Max Cless Transaction
        /// Limit Exceeded". It needs to end any transaction that is in process due to the
        /// limit being exceeded.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadContactlessMaxLimitExceeded(UppTransactionContext transactionContext,
                                                           CardReadResponse response)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.Unspecified,
                                                                             "Max Cless Transaction Limit Exceeded"));
        }


        /// <summary>
        /// This method is called when a message comes in with "23.10 - Invalid prompt". It
        /// needs to end a transaction that is ongoing due to the error.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadInvalidPrompt(UppTransactionContext transactionContext,
                                             CardReadResponse response)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.InvalidPrompt,
                                                                           "Invalid prompt"));
        }


        /// <summary>
        /// This method is called when a message comes in with "23.11 - Encryption
        /// Failed". The current transaction is ended due to the error.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadEncryptionFailed(UppTransactionContext transactionContext,
                                                CardReadResponse response)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.SredEncryptionError,
                                                                              "Encryption Failed"));
        }


        /// <summary>
        /// This method is called when a message comes in with "23.12 - Bad Key Card", and
        /// needs to end the transaction due to the error.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadBadKeyCard(UppTransactionContext transactionContext,
                                          CardReadResponse response)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.Unspecified,
                                                                           "Bad key card"));
        }


        /// <summary>
        /// This method is called when the device sends a 23.9 error response
        /// indicating the last request was invalid.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadInvalidRequest(UppTransactionContext transactionContext,
                                              CardReadResponse response)
        {
            LogMessage(MsrLogLevel.Error, "Error: Card read returned 23.9, which is a general error.");
            // 23.9 is reported as a device error. The message covers both a malformed request and
            // a request rejected because an on-demand process is still running.
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError,
                      "Invalid 23.x request format and/or not allowed at this time because an on-demand " +
                                                                             "process is already running"));
        }


        /// <summary>
        /// This method is called when the device sends a 23.17 App Blocked
        /// response if the terminal can't read the card in the current reader.
        /// If a transaction is in progress, an operation failure event is sent.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadBadAppBlocked(UppTransactionContext transactionContext,
                                             CardReadResponse response)
        {
            if (response.CardSource == UppCardSource.EmvContactless ||
                response.CardSource == UppCardSource.MsdContactless)
            {
                // Contactless blocked cards get a retry on the remaining readers. Blocked cards on
                // other sources end the operation with AppBlocked.
                LogMessage(MsrLogLevel.Debug4, "Application blocked on contactless read - "
                           + "disabling the contactless reader and requesting the customer to insert their card");

                // The contactless app is blocked: disable the contactless
                // reader and prompt the consumer to insert or swipe the card,
                // then restart the card read.
                DisplayMessageWithDelay(UppFormPrompts.TAP_FAILED_INSERT_OR_SWIPE, "Tap failed insert or swipe card");
                // XOR toggles the contactless bit rather than clearing it. It only switches the
                // reader off here because this branch is reached from a contactless read, so the
                // bit is already set. Don't run this path twice for one read, or the second pass
                // would switch contactless back on.
                transactionContext.ActiveReaders ^= UppCardReader.Contactless;
                if (transactionContext.RequestType == UppRequestType.Payment)
                {
                    // The card read restarts from the beginning with the reduced reader set. The
                    // start state must match the request type so a payment is not resumed as a
                    // plain card read, or the reverse.
                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                }
                else
                {
                    StateMachine.SetStateInDispatch(UppStateId.CardReadStartCardRead);
                }
            }
            else
            {
                // ChipMode is always true here, and the entry mode comes from the card source that
                // reported the block.
                var eventFields = new MsrOperationEventFields
                {
                    OperationType = transactionContext.RequestType == UppRequestType.Payment
                                        ? MsrOperationType.Payment
                                        : MsrOperationType.CardRead,
                    Result = MsrOperationResult.AppBlocked,
                    ErrorMessage = "CABLK (App blocked)",
                    NotificationType = MsrEventNotificationType.OneWay,
                    EventType = MsrEventType.OperationFailed,
                    EntryMode = UppCardSourceExtensions.ConvertToEntryMode(response.CardSource),
                    ChipMode = true
                };

                AbortOperationInDispatch(eventFields);
            }
        }


        /// <summary>
        /// This method is called when a message comes in with
        /// "23.20 - Invalid VXPPLib form name". The current transaction
        /// is ended due to the error.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadInvalidFormName(UppTransactionContext transactionContext,
                                               CardReadResponse response)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError,
                                                                               "Invalid form name"));
        }


        /// <summary>
        /// This method is called when a message comes in with
        /// "23.29 - Switch Payment Interface". The transaction request
        /// may have to be resent with the different entry mode now that
        /// the interface has been switched.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadSwitchPaymentInterface(UppTransactionContext transactionContext,
                                                      CardReadResponse response)
        {
            // Contactless fall-forward retries with contact. A contact chip switch forces swipe
            // fallback. Any other source cannot be retried and aborts.
            if (response.CardSource == UppCardSource.EmvContactless ||
                response.CardSource == UppCardSource.MsdContactless)
            {
                // Contactless fallforward case.  Redisplay the insert card prompt
                // and send the contact request
                DisplayMessageWithDelay(UppFormPrompts.INSERT_CARD, "Insert Card");
                LogMessage(MsrLogLevel.Debug1, "Restarting card read after contactless fall forward");

                if (transactionContext.RequestType == UppRequestType.Payment)
                {
                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                }
                else
                {
                    StateMachine.SetStateInDispatch(UppStateId.CardReadStartCardRead);
                }
            }
            else if (response.CardSource == UppCardSource.EmvContact ||
                     response.CardSource == UppCardSource.EmvContactQuickChip)
            {
                // Chip fallback case.  Force technical fallback and retry the request
                transactionContext.FailedNonSwipeAttempts = ConfigurationManager.FallbackOnBadEmvReadLimit;
                transactionContext.FallbackMode = FallbackMode.Technical;
                if (transactionContext.RequestType == UppRequestType.Payment)
                {
                    StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
                }
                else
                {
                    StateMachine.SetStateInDispatch(UppStateId.CardReadStartCardRead);
                }
            }
            else
            {
                // unrecoverable case
                LogMessage(MsrLogLevel.Warning, "Received switched interface for unsupported card source {0}. " +
                           "Aborting", response.CardSource);
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.ReadError,
                                                                                "Unsupported switched interface " +
                                                                                "request"));
            }
        }


        /// <summary>
        /// This method is called when a message comes in with
        /// "23.33 - No AID Match". This means the Kernels can't find
        /// a valid AID for a transaction.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadNoAidMatch(UppTransactionContext transactionContext,
                                          CardReadResponse response)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.Unspecified,
                                                                            "No AID Match"));
        }


        /// <summary>
        /// Called when the device sends a 23.36 Reader Disabled
        /// response if the terminal disables a reader during
        /// polling due to a failure.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadReaderDisabled(UppTransactionContext transactionContext,
                                              CardReadResponse response)
        {
            // If a transaction is in progress, send an
            // operation failure event
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError,
                                                               "At least one specified reader is disabled"));

        }


        /// <summary>
        /// This method is called when the device sends a 23.40 Card Blocked
        /// response if the terminal can't read the card due to having already read the max number of times.
        /// If a transaction is in progress, an operation failure event is sent.
        /// </summary>
        /// <param name="transactionContext">The <see cref="UppTransactionContext"/> relevant to the offending transaction</param>
        /// <param name="response">Parsed <see cref="CardReadResponse"/></param>
        private void OnCardReadCardBlocked(UppTransactionContext transactionContext,
                                           CardReadResponse response)
        {
            AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError,
                                                                             "Card has been blocked"));
        }


        /// <summary>
        /// Returns whether the given transaction requires a configuration change to get a credit route
        /// </summary>
        /// <param name="transactionContext">The transaction being checked</param>
        /// <returns></returns>
        private bool IsCreditRequiredTransaction(UppTransactionContext transactionContext)
        {
            // Only CardVerify needs the temporary credit-preferred configuration; every other
            // payment mode keeps the configured routing.
            return transactionContext.PaymentOptions.PaymentMode == PaymentMode.CardVerify;
        }

        /// <summary>
        /// Makes changes to configuration to make a debit preferring config not prefer debit for auth only
        /// transactions
        /// </summary>
        /// <param name="transactionContext">The transaction being checked</param>
        /// <returns>True when either no change is made or a change was made and stored, false if change
        /// needed to be made and failed to do so</returns>
        private bool InitializeCreditPreferredTransaction(UppTransactionContext transactionContext)
        {
            List<ConfigurationSetting> oldSettings = new List<ConfigurationSetting>();
            List<ConfigurationSetting> newSettings = new List<ConfigurationSetting>();
            // Optimized QuickChip is turned off only for CardVerify, and only if it is currently
            // enabled. Old and new entries are always added in pairs so the two lists stay
            // index-aligned.
            if (ConfigurationManager.IsOptimizedQuickChipEnabled &&
                transactionContext.PaymentOptions.PaymentMode == PaymentMode.CardVerify)
            {
                oldSettings.Add(new ConfigurationSetting(UppConfigurationIds.OptimizedQuickChipEnabled, "1"));
                newSettings.Add(new ConfigurationSetting(UppConfigurationIds.OptimizedQuickChipEnabled, "0"));
            }
            CreditPreferredCheckDebitCardPreferences(oldSettings, newSettings);
            // Interac is disabled for the duration of the CardVerify, and its old value "1" is
            // recorded so it can be restored afterwards.
            if (ConfigurationManager.IsInteracEnabled)
            {
                oldSettings.Add(new ConfigurationSetting(UppConfigurationIds.IsInteracEnabled, "1"));
                newSettings.Add(new ConfigurationSetting(UppConfigurationIds.IsInteracEnabled, "0"));
            }
            if (ConfigurationManager.ExternalAidSelector != null)
            {
                List<string> creditPreferredAidList = ConfigurationManager.ExternalAidSelector.AidPriorityList.
                    Where(x => !IsDebitAid(x)).ToList();
                // A change is needed only when at least one debit AID was filtered out. If no AID
                // is debit, the counts match and the list is left untouched. Example: version "5"
                // with list A;B;C, where only B is debit, gives old "5:A;B;C" and new "5:A;C".
                if (creditPreferredAidList.Count != ConfigurationManager.ExternalAidSelector.AidPriorityList.Count)
                {
                    oldSettings.Add(new ConfigurationSetting(UppConfigurationIds.AidAutoSelectionList,
                        ConfigurationManager.ExternalAidSelector.ListVersion + ":" +
                        string.Join(";", ConfigurationManager.ExternalAidSelector.AidPriorityList.ToArray())));
                    // When every AID is debit, the new value is an empty string with no version
                    // prefix, rather than "version:" with an empty list.
                    if (creditPreferredAidList.Any())
                    {
                        newSettings.Add(new ConfigurationSetting(UppConfigurationIds.AidAutoSelectionList,
                        ConfigurationManager.ExternalAidSelector.ListVersion + ":" + string.Join(";", creditPreferredAidList.ToArray())));
                    }
                    else
                    {
                        newSettings.Add(new ConfigurationSetting(UppConfigurationIds.AidAutoSelectionList,
                        string.Empty));
                    }
                }
            }

            // An empty newSettings list means the configuration already prefers credit, so nothing
            // is saved or changed and the method reports success.
            if (newSettings.Any())
            {
                LogMessage(MsrLogLevel.Information, "Disabling debit preferred for CardVerify");
                // The current (old) values are written to the device's state file before anything
                // is changed. That way the pre-CardVerify configuration can still be recovered if
                // the driver stops mid-transaction. If this write fails, nothing has been changed
                // yet, so aborting is enough; the old values are reapplied only to keep the
                // manager consistent.
                if (!SaveStateFileToDevice(oldSettings))
                {
                    LogMessage(MsrLogLevel.Error, "Failed to write state file to the device");
                    ConfigurationManager.SetConfigurationValues(oldSettings.AsReadOnly());
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest,
                        "Error: Failed to write state file to the device"));

                    return false;
                }

                // The flag is set only after the state file has been saved, and before the new
                // values are applied. A failure in the next step therefore still leaves the
                // transaction marked as needing the stored state restored.
                transactionContext.ConfigurationStateStoredToDevice = true;
                if (ConfigurationManager.SetConfigurationValues(newSettings.AsReadOnly()))
                {
                    LogMessage(MsrLogLevel.Information, "Disabled debit preferred for CardVerify");
                    return true;
                }
                else
                {
                    // Restore the previous settings.
                    ConfigurationManager.SetConfigurationValues(oldSettings.AsReadOnly());
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest,
                        "Error: Failed to disable debit preferred settings for CardVerify"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds setting changes to disable debit preference for credit card verifys. Intended to update debit card preference settings in the UPP device.
        /// </summary>
        /// <param name="oldSettings">List that settings current values will be added to</param>
        /// <param name="newSettings">List that disabled settings values will be added to</param>
        private void CreditPreferredCheckDebitCardPreferences(List<ConfigurationSetting> oldSettings, List<ConfigurationSetting> newSettings)
        {
            // Each card brand's debit preference is paired with its own contactless configuration
            // ID. When adding a brand, add the matching pair here or it will keep preferring debit
            // during CardVerify.
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.MasterCardDebitCardPreferences, UppConfigurationIds.MasterCardContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.VisaDebitCardPreferences, UppConfigurationIds.VisaContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.InteracDebitCardPreferences, UppConfigurationIds.InteracContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.AmexDebitCardPreferences, UppConfigurationIds.AmexContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.DiscoverDebitCardPreferences, UppConfigurationIds.DiscoverContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.UsDebitDebitCardPreferences, UppConfigurationIds.UsDebitContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.UnionPayDebitCardPreferences, UppConfigurationIds.UnionPayContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.JcbDebitCardPreferences, UppConfigurationIds.JcbContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.Rfu1DebitCardPreferences, UppConfigurationIds.Rfu1ContactlessDebitCardPreferences, oldSettings, newSettings);
            CreditPreferredUpdateDebitCardPreferences(ConfigurationManager.Rfu2DebitCardPreferences, UppConfigurationIds.Rfu2ContactlessDebitCardPreferences, oldSettings, newSettings);
        }

        /// <summary>
        /// Adds setting changes to disable debit preference for all card types preference. Intended to handle one card type per-call
        /// </summary>
        /// <param name="currentSetting">Card preference that should be updated</param>
        /// <param name="configId">Configuration ID to update</param>
        /// <param name="oldSettings">List that settings current values will be added to</param>
        /// <param name="newSettings">List that allow values will be added to</param>
        private void CreditPreferredUpdateDebitCardPreferences(UppDebitCardPreference currentSetting, ConfigurationId configId, List<ConfigurationSetting> oldSettings, List<ConfigurationSetting> newSettings)
        {
            // Brands already at None are skipped, so only brands that actually change appear in
            // both lists. That keeps the restore set minimal.
            if (currentSetting != UppDebitCardPreference.NoPreference)
            {
                // The value is sent as the enum's integer value in decimal text, not as its name.
                oldSettings.Add(new ConfigurationSetting(configId, ((int)currentSetting).ToString()));
                newSettings.Add(new ConfigurationSetting(configId, ((int)UppDebitCardPreference.NoPreference).ToString()));
            }
        }
        #region Public Fields

        public UppCommManager CommManager { get; }

        public UppMessageQueue MessageQueue { get; }

        public UppConfigurationManager ConfigurationManager { get; }

        private UppStateMachine StateMachine { get; }

        /// <summary>
        /// Opaque string, used to open the device (VID, PID, serial number, etc).
        /// </summary>
        public override string DevicePath => CommManager.DevicePath;

        #endregion

        #region Non-Public Fields

        /// <summary>
        /// Whether to perform an authorize after an online emv refund is perfomed.
        /// If there is no "emvRefundSendsAuthorize" value in the rba.xml, then default returned is false.
        /// </summary>
        private bool AuthorizeEmvRefunds
        {
            get
            {
                // Absent from the configuration file, the setting defaults to false, so refunds
                // are not followed by an authorize.
                return MsrLibConfig.GetBoolSetting(_kernel, "emvRefundSendsAuthorize", false);
            }
        }

        internal ModifiedTextElementTracker ModifiedTextElements { get; } =
            new ModifiedTextElementTracker(new string[] { "PROMPT311", "PROMPTLINE1" });

        internal UppCompatibilityChecker Compatibility { get; } = new UppCompatibilityChecker();

        private readonly EmvAidBrandMap _emvAidBrandMap = new EmvAidBrandMap();

        private readonly UppEmvTransactionStepCollection DefaultEmvUpdateSteps =
            new UppEmvTransactionStepCollection(new UppEmvTransactionStep[]
            {
                UppEmvTransactionStep.LanguageSelection,
                UppEmvTransactionStep.ApplicationSelection,
                UppEmvTransactionStep.OfflinePinEntry,
                UppEmvTransactionStep.OnlinePinEntry
            });

        private readonly UppEmvTransactionStepCollection DefaultEmvContactlessSuspendSteps =
            new UppEmvTransactionStepCollection(new UppEmvTransactionStep[]
            {
                UppEmvTransactionStep.ContactlessCompletionStatus
            });

        #endregion

        #region Public Members

        /// <summary>
        /// Constructor.  Perform certain objects and event initializations.
        /// </summary>
        /// <param name="igstream">
        /// Interface Gateway stream that communicates with the OS that's communicating with the device.
        /// </param>
        /// <param name="cp">
        /// Fields with the core driver configuration fields.
        /// </param>
        public UppMsrDevice(TeliumStreamBase igstream, MsrDeviceCreateParams cp) : base(cp)
        {
            // The base constructor has already run with cp by the time these checks are made.
            if (igstream == null)
            {
                throw new ArgumentNullException(nameof(igstream));
            }

            if (cp == null)
            {
                throw new ArgumentNullException(nameof(cp));
            }

            // The message queue is created first because the communication manager is built on it.
            // The configuration manager, scanner and state machine all need the communication
            // manager or the queue, so this order is required.
            MessageQueue = new UppMessageQueue(logShim);
            MessageQueue.FatalReceiveError += OnMessageQueueFatalError;

            CommManager = new UppCommManager(igstream, logShim, MessageQueue);

            ConfigurationManager = new UppConfigurationManager(this, CommManager, logShim);

            _barcodeScanner = new BarcodeScanner(CommManager, ConfigurationManager, Compatibility, logShim);

            StateMachine = new UppStateMachine(logShim, MessageQueue, ConfigurationManager);

            // Device removal is hooked before the state machine is initialized, so a removal
            // during setup is still reported.
            CommManager.DeviceRemoved += DeviceRemovedHandler;

            InitializeStateMachine();
        }

        /// <summary>
        /// Public method for freeing the object and its resources.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (_isDisposed)
                {
                    return;
                }

                // The handler is detached before the communication manager is disposed, so no
                // message is delivered to a half-disposed driver.
                CommManager.MessageReceived -= OnMessageReceived;

                CommManager.Dispose();

                MessageQueue.Dispose();

                // The disposed flag is set only when every step succeeded. After a failure, which
                // is logged and swallowed here, a later Dispose call will try again.
                _isDisposed = true;
            }
            catch (Exception e)
            {
                LogMessage(MsrLogLevel.Warning, "simobj.Dispose() failed: {0}", e);
            }
        }

        /// <summary>
        /// This method should be called once for each instance of the driver class
        /// before any operation methods are called.  It sets the device offline and
        /// requests its status.
        /// </summary>
        public override void PreInitialize()
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.PreInitialize() called after disposal");
                return;
            }

            // Set the active thread of the message queue for the initialization.
            MessageQueue.DangerousSetActiveThread();

            LogMessage(MsrLogLevel.Debug1, "Trying to attach to UPP device: {0}", DevicePath);

            const int TIMEOUT = 60000;
            int startTime = Environment.TickCount;
            OfflineResponse.ReasonCode offlineReason;
            while (true)
            {
                try
                {
                    offlineReason = SetDeviceOffline();
                }
                catch (MsrFailureException ex)
                {
                    // Retry on timeout or send errors for up to one minute
                    if (ex.ErrorCode == 258 ||
                        ex.ErrorCode == 31)
                    {
                        // The subtraction is unchecked so that the elapsed time stays correct when
                        // Environment.TickCount wraps from int.MaxValue to negative. Retries
                        // continue only while less than TIMEOUT (60000 ms, one minute) has passed
                        // since the first attempt.
                        if (unchecked(Environment.TickCount - startTime) < TIMEOUT)
                        {
                            LogMessage(MsrLogLevel.Warning, "Timed out waiting for offline response, retrying");
                            continue;
                        }
                    }

                    // Any other error code, or a timeout after the minute has run out, is rethrown
                    // to the caller unchanged.
                    throw;
                }

                break;
            }

            if (offlineReason != OfflineResponse.ReasonCode.NoError)
            {
                LogMessage(MsrLogLevel.Error, "Error setting device offline: {0}", offlineReason);
            }
            LogMessage(MsrLogLevel.Verbose, "Device connection time: {0:0.000} S",
                       unchecked(Environment.TickCount - startTime) / 1000.0m);

            // The status request uses the same one-minute timeout as the offline retries.
            StatusResponse status = CommManager.SendAndReceive<StatusResponse>
                (
                    StatusRequest.Serialize(ConfigurationManager.DeviceEncoding, true),
                    StatusResponse.Filter, StatusResponse.Parse,
                    TIMEOUT, SendMessageOptions.None
                );
            if (status == null)
            {
                LogMessage(MsrLogLevel.Error,
                           "PreInitialize(): Device returned error in response to Status Request message");

                // A null status means the device answered with an error; the last communication
                // error is raised from here.
                CommManager.ThrowLastError("StatusRequest");
            }

            LogMessage(MsrLogLevel.Debug1, "Status: {0}: Current form: {1}", status.Status, status.CurrentFormName);
        }

        /// <summary>
        /// This method should be called once for each instance of the driver class
        /// after <see cref="PreInitialize"/> is called but before any operation
        /// methods are called.
        /// </summary>
        /// <param name="laneOpen">
        /// If <c>true</c>, lane open will be sent initially.  This should always be set for
        /// a driver running within a full host simulator.  However, for direct testing of
        /// a driver, it may be helpful to start the driver without sending lane open so
        /// that pin pad encryption can work.
        /// </param>
        public override void Initialize(bool laneOpen)
        {
            if (_isDisposed)
            {
                LogMessage(MsrLogLevel.Warning, "UppMsrDevice.Initialize() called after disposal");

                return;
            }

            LogMessage(MsrLogLevel.Debug1, "Performing main initialization of UPP device; laneOpen = {0}",
                       laneOpen);

            // A host support plugin is remembered only when one is set. A null value leaves any
            // earlier plugin in place.
            if (HostSupport != null)
            {
                _initHostSupportPlugin = HostSupport;
            }
            // Configuration must be initialized before the encoding and version are read from it.
            // Compatibility checks further down depend on the version set here.
            ConfigurationManager.Initialize();
            CommManager.UpdateEncoding(ConfigurationManager.DeviceEncoding);
            Compatibility.UpdateVersion(ConfigurationManager.GetUnitData(false).GetUppVersion());

            LogMessage(MsrLogLevel.Information, "Application ID: Name={0} Version={1}",
                       ConfigurationManager.ApplicationName,
                       ConfigurationManager.GetUnitData(false).ApplicationVersion.FormatApplicationVersion());

            // On-demand mode can be disabled with a config ID; log it for diagnostics.
            if (!ConfigurationManager.IsOnDemandModeEnabled)
            {
                // Logged at error level only; initialization continues with on-demand mode
                // disabled.
                LogMessage(MsrLogLevel.Error, "Error: On demand mode is disabled");
            }

            SetupInteracSupport();
            // The value is written only when it differs from the required default, which avoids
            // needless configuration writes to the device on every start.
            if (ConfigurationManager.ContactlessSuspendSteps != DefaultEmvContactlessSuspendSteps)
            {
                ConfigurationManager.SetConfigurationValue(UppConfigurationIds.ContactlessSuspendSteps, DefaultEmvContactlessSuspendSteps.Steps);
            }
            if (ConfigurationManager.OptimizedQuickChipStatusUpdateSteps != DefaultEmvUpdateSteps)
            {
                ConfigurationManager.SetConfigurationValue(UppConfigurationIds.OptimizedQuickChipStatusUpdateSteps, DefaultEmvUpdateSteps.Steps);
            }

            // With DCC support, the DCC step replaces the application selection and read
            // application data steps in QuickChip. Without it, those two steps are simply removed.
            if (Compatibility.SupportsSetDccEmvTags)
            {
                // Add the EMV DCC suspend step if the terminal supports it
                ConfigurationManager.EmvContactSuspendSteps =
                    ConfigurationManager.EmvContactSuspendSteps.Add(Compatibility.DccSuspendStep);

                UppEmvTransactionStepCollection newQuickChipSteps =
                    ConfigurationManager.OptimizedQuickChipSuspendSteps
                        .Remove(UppEmvTransactionStep.SetTagsApplicationSelection)
                        .Remove(UppEmvTransactionStep.ReadApplicationData)
                        .Add(Compatibility.DccSuspendStep);

                // The changed collection is written only if removing or adding actually altered
                // it.
                if (newQuickChipSteps != ConfigurationManager.OptimizedQuickChipSuspendSteps)
                {
                    ConfigurationManager.SetConfigurationValue(UppConfigurationIds.OptimizedQuickChipSuspendSteps, newQuickChipSteps.Steps);
                }
            }
            else
            {
                // Remove the application selection and read application data steps
                UppEmvTransactionStepCollection newQuickChipSteps =
                    ConfigurationManager.OptimizedQuickChipSuspendSteps
                        .Remove(UppEmvTransactionStep.SetTagsApplicationSelection)
                        .Remove(UppEmvTransactionStep.ReadApplicationData);

                if (newQuickChipSteps != ConfigurationManager.OptimizedQuickChipSuspendSteps)
                {
                    ConfigurationManager.SetConfigurationValue(UppConfigurationIds.OptimizedQuickChipSuspendSteps, newQuickChipSteps.Steps);
                }
            }

            // Check if cashback suspend step needs to be added
            if (ConfigurationManager.CashBackOptions.Enabled)
            {
                // Cashback is added to the contact suspend steps here. The QuickChip equivalent is
                // kept in step separately below.
                ConfigurationManager.EmvContactSuspendSteps =
                    ConfigurationManager.EmvContactSuspendSteps.Add(UppEmvTransactionStep.GetCashbackAmount);
            }

            // The on-demand forms step is always added for contact EMV when credit/debit selection
            // is on. For QuickChip it is added only if the terminal supports that suspend step,
            // and removed otherwise.
            if (ConfigurationManager.IsEmvCreditDebitSelectionOn)
            {
                ConfigurationManager.EmvContactSuspendSteps =
                    ConfigurationManager.EmvContactSuspendSteps.Add(UppEmvTransactionStep.SendOnDemandForms);

                if (Compatibility.QuickChipSupportsSuspendStepV)
                {
                    // QuickChip needs the on-demand forms suspend step as well
                    if (!ConfigurationManager.OptimizedQuickChipSuspendSteps.Contains(UppEmvTransactionStep.SendOnDemandForms))
                    {
                        UppEmvTransactionStepCollection newQuickChipSteps =
                            ConfigurationManager.OptimizedQuickChipSuspendSteps.Add(UppEmvTransactionStep.SendOnDemandForms);

                        ConfigurationManager.SetConfigurationValue(UppConfigurationIds.OptimizedQuickChipSuspendSteps,
                                                                   newQuickChipSteps.Steps);
                    }
                }
                else if (ConfigurationManager.OptimizedQuickChipSuspendSteps.Contains(UppEmvTransactionStep.SendOnDemandForms))
                {
                    // QuickChip doesn't support the suspend step but the collection has it included so we must
                    // remove it
                    UppEmvTransactionStepCollection newQuickChipSteps =
                        ConfigurationManager.OptimizedQuickChipSuspendSteps.Remove(UppEmvTransactionStep.SendOnDemandForms);

                    ConfigurationManager.SetConfigurationValue(UppConfigurationIds.OptimizedQuickChipSuspendSteps, newQuickChipSteps.Steps);
                }
            }
            else if (ConfigurationManager.OptimizedQuickChipSuspendSteps.Contains(UppEmvTransactionStep.SendOnDemandForms))
            {
                // EMV Credit Debit Selection is turned off but this step is still included with QuickChip so we must
                // remove it
                UppEmvTransactionStepCollection newQuickChipSteps =
                        ConfigurationManager.OptimizedQuickChipSuspendSteps.Remove(UppEmvTransactionStep.SendOnDemandForms);

                ConfigurationManager.SetConfigurationValue(UppConfigurationIds.OptimizedQuickChipSuspendSteps, newQuickChipSteps.Steps);
            }

            // Check if cashback suspend step needs to be added
            if (ConfigurationManager.CashBackOptions.Enabled)
            {
                // QuickChip steps are added or removed to mirror the cashback setting, so a step
                // left over from an earlier configuration is cleared when cashback is off.
                if (!ConfigurationManager.OptimizedQuickChipSuspendSteps.Contains(UppEmvTransactionStep.GetCashbackAmount))
                {
                    UppEmvTransactionStepCollection newQuickChipSteps =
                        ConfigurationManager.OptimizedQuickChipSuspendSteps.Add(UppEmvTransactionStep.GetCashbackAmount);

                    ConfigurationManager.SetConfigurationValue(UppConfigurationIds.OptimizedQuickChipSuspendSteps, newQuickChipSteps.Steps);
                }
            }
            else if (ConfigurationManager.OptimizedQuickChipSuspendSteps.Contains(UppEmvTransactionStep.GetCashbackAmount))
            {
                // Cashback is turned off but the Associated suspend step is still included with QuickChip
                // so we must remove it
                UppEmvTransactionStepCollection newQuickChipSteps =
                    ConfigurationManager.OptimizedQuickChipSuspendSteps.Remove(UppEmvTransactionStep.GetCashbackAmount);

                ConfigurationManager.SetConfigurationValue(UppConfigurationIds.OptimizedQuickChipSuspendSteps, newQuickChipSteps.Steps);
            }

            // Attempt to open and setup the barcode scanner if the device contains one
            if (_barcodeScanner.CanUseBarcodeScanner())
            {
                // Scan mode and lights are configured only after the scanner has been powered off
                // successfully. A failure in either step is logged but does not stop
                // initialization.
                if (_barcodeScanner.PowerOff())
                {
                    // Set reader single mode
                    LogMessage(MsrLogLevel.Debug4, "Forcing scan mode to single");
                    var scanModeResponse = CommManager.SendAndReceive<BarcodeReaderSetScanModeResponse>
                        (BarcodeReaderSetScanModeRequest.SerializeSingleBarcodeMessage(ConfigurationManager.DeviceEncoding),
                        BarcodeReaderSetScanModeResponse.Filter, BarcodeReaderSetScanModeResponse.Parse);
                    if (scanModeResponse.Status != BarcodeReaderSetScanModeResponse.StatusCode.Success)
                    {
                        LogMessage(MsrLogLevel.Debug4, "Failed to set scan mode to single");
                    }

                    // Turn off scanner lights
                    LogMessage(MsrLogLevel.Debug4, "Turning off scanner illumination");
                    var lightResponse = CommManager.SendAndReceive<BarcodeReaderSetLightResponse>
                        (BarcodeReaderSetLightRequest.SerializeLightsOff(ConfigurationManager.DeviceEncoding),
                        BarcodeReaderSetLightResponse.Filter, BarcodeReaderSetLightResponse.Parse);
                    if (lightResponse.Status != BarcodeReaderSetLightResponse.LightStatus.Success)
                    {
                        LogMessage(MsrLogLevel.Debug4, "Failed to turn off scanner illumination");
                    }
                }
                else
                {
                    // Scanner could not be reset
                    LogMessage(MsrLogLevel.Warning, "Warning: Could not reset barcode scanner");
                }
            }

            // Add AID brand mapping for all configured AIDs
            foreach(EmvAidConfiguration emvAid in ConfigurationManager.EmvAidConfigurations.Values)
            {
                // The brand map is built from the configured AIDs after all configuration writes
                // above are finished.
                _emvAidBrandMap.AddAidBrandEntry(emvAid.AID, emvAid.CardBrand);
            }
            
            ConfigurationManager.SetEmvContactlessFileToDefault();

            // The active thread is cleared before SetLaneOpen so that lane open and later
            // operations go through normal queue handling rather than the initialization thread.
            MessageQueue.DangerousClearActiveThread();
            SetLaneOpen(laneOpen);
            // The configuration change handler is subscribed last. Because of that, the many
            // configuration writes made during Initialize itself never raise it.
            ConfigurationManager.PropertyChanged += OnConfigurationChanged;
        }

        /// <summary>
        /// Legacy method to update a device's configuration.
        /// Intended to load and install a serialized condition appropriate for a device.
        /// </summary>
        /// <param name="deviceConfig">A serialized configuration object in the format appropriate for the driver/device</param>
        /// <returns>
        /// Serialized package (zip file) that can passed directly to this driver class' LoadDriverPackage()
        /// operation.
        /// </returns>
        public override byte[] GetDeviceConfigurationPackage(string deviceConfig)
        {
            // The cast requires the deserialized object to be a DeviceConfiguration; the overload
            // below then expects the UPP configuration type.
            return GetDeviceConfigurationPackage((DeviceConfiguration)UppLib.UppDeviceConfiguration.Deserialize(deviceConfig));
        }

        /// <summary>
        /// Method to update a device's configuration.
        /// Intended to load and install a serialized condition appropriate for a device.
        /// NOTE: The base driver class' LoadDriverPackage() method requires that the
        /// Device.LineStatus && Device.BeginDestroy events either be permanently disabled
        /// or at least temporarily disabled around any call to LoadDeviceConfiguration().
        /// Unfortunately, this method cannot perform any of that machinery.  The host
        /// application / test application developer must arrange for these events to
        /// be disabled before calling this method.
        /// </summary>
        /// <param name="config">Deserialized device configuration, or <c>null</c> to just perform a config package test.</param>
        /// <returns>
        /// Serialized package (zip file) that can passed directly to this driver class' LoadDriverPackage()
        /// operation.
        /// </returns>
        public override byte[] GetDeviceConfigurationPackage(DeviceConfiguration config)
        {
            var reader = new UppLib.UppDeviceConfigReader(this);
            // A null config returns the device's current configuration as a package, which is used
            // as a package test.
            return config == null
                     ? reader.GetDeviceConfigurationInMemory()
                     : reader.GetDeviceConfigurationInMemory(config as UppLib.UppDeviceConfiguration);
        }

        /// <summary>
        /// Checks to see if the device's configuration is different from the configuration provided.
        /// </summary>
        /// <param name="deviceConfig">The device configuration to check against</param>
        /// <returns>
        /// A <see cref="DeviceConfiguration"/> instance describing required changes.  Must be castable to
        /// the same type that is the parameter to this method.  If individual configurations are the
        /// same, <c>null</c> in place of those individual properties.  If the entire configuration
        /// object is the same then just return the same object instance as the parameter.
        /// If supposedly compatible objects aren't compatible, throw an exception.
        /// </returns>
        public override DeviceConfiguration CheckDeviceConfiguration(DeviceConfiguration deviceConfig)
        {
            UppLib.UppDeviceConfigReader reader = new UppLib.UppDeviceConfigReader(this);
            // A null deviceConfig returns the device's current configuration instead of a
            // comparison result.
            return deviceConfig == null
                ? reader.GetDeviceConfiguration()
                : reader.GetDeviceConfiguration(deviceConfig as UppLib.UppDeviceConfiguration);
        }

        #endregion
    }
}
