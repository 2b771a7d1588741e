using System;
using System.Linq;
using System.Text;
using MsrLib;
using MsrLib.Logging;
using AsyncCallback = System.AsyncCallback;
using IAsyncResult = System.IAsyncResult;
using Encoding = System.Text.Encoding;

namespace RbaLib
{
    /// <summary>
    /// Base for the driver-side session key store: loads keys into the terminal's working key
    /// registers, verifies host MACs against them, and persists the current set to lane config as
    /// "mac,macKey,pinKey,fieldKey".
    /// </summary>
    internal abstract class SessionKeyManager
    {
        /// <summary>
        /// The block that the persisted-key MAC is computed over; load and persist both build it
        /// the same way, so the stored MAC only checks if the field order stays identical.
        /// </summary>
        private struct PersistedKeyMacData
        {
            public string KeyString;
            public byte[] MacBlock;

            public PersistedKeyMacData(HostResponseData keyData)
            {
                // Field order is MAC key, PIN key, field key; it must match the order that
                // LoadPersistedSessionKeys splits back out after the leading MAC.
                KeyString = keyData.MacKey + "," + keyData.PinKey + "," +
                    keyData.FieldKey;
                MacBlock = Encoding.ASCII.GetBytes (KeyString);
            }
        }

        /// <summary>
        ///  Indicates whether keys loaded via LoadKeys are new MsrLib-generated keys, or existing
        ///  keys that we've loaded from lane config. This is important because we don't want to
        ///  write out the keys as new keys if they're the same ones we just persisted!
        /// </summary>
        public enum KeyLoadSource
        {
            KeyExchange,
            LocalStorage,
        }

        /// <summary>
        /// Starts true so a fresh instance always needs keys until a load succeeds.
        /// </summary>
        private bool _keysNeeded = true;
        /// <summary>
        /// Set only when a load attempt at device init failed; lets TryLoadSavedKeys retry storage
        /// exactly once before falling back to a key exchange.
        /// </summary>
        private bool _tryToLoadPersistedSessionKeys;

        private HostResponseData _curKeyData;

        // This must be implemented to get the class to load
        // persisted session keys (!).
        protected abstract IMsrDeviceDriver Device { get; }

        protected IMsrLogger Logger {
            get { return Device.LogTarget; }
        }

        /// <summary>
        ///  Instructs the session key manager to request and load new keys before the next
        ///  MSR operation.
        /// </summary>
        public bool KeysNeeded {
            get { return _keysNeeded; }
            set { _keysNeeded = value; }
        }

        public void DeviceInitialized ()
        {
            // Keys already loaded are left alone; a failed load here defers one more attempt to
            // TryLoadSavedKeys.
            if (_keysNeeded && !LoadPersistedSessionKeys ()) {
                _tryToLoadPersistedSessionKeys = true;
            }
        }

        public void ClearKeys ()
        {
            _keysNeeded = true;
            // Also stops the deferred storage retry, so cleared keys force a real key exchange.
            _tryToLoadPersistedSessionKeys = false;
        }

        /// <summary>
        ///  If KeysNeeded is false, returns true immediately.
        ///  Else, attempt to load persisted session keys from LocalStorage, and if that succeeds,
        ///  return true, otherwise return false.  This is used as the first step for running an
        ///  operation, pre-cache-buffer.
        /// </summary>
        public bool TryLoadSavedKeys ()
        {
            if (!_keysNeeded) return true;
            if (_tryToLoadPersistedSessionKeys) {
                // Cleared before the attempt, so a failing stored entry is tried at most once per
                // init or clear.
                _tryToLoadPersistedSessionKeys = false;
                if (LoadPersistedSessionKeys ()) return true;
            }
            return false;
        }

        private bool LoadPersistedSessionKeys ()
        {
            var ld = Device;
            var logger = Logger;

            var sessKeyString = ld.LocalStorageHelper.GetLaneConfigSetting ("sessionKeys");
            if (sessKeyString == null) {
                logger.LogMessage (MsrLogLevel.Information, "No P.session keys");
                return false;
            }

            // A stored key in any field that contains a comma gives a different part count and the
            // entry is rejected.
            var keyParts = sessKeyString.Split (new char[] { ',' });
            // Exactly four parts: the MAC followed by the three keys, as written by
            // PersistSessionKeys.
            if (keyParts.Length != 4) {
                logger.LogMessage (MsrLogLevel.Information, "P.session key data is invalid");
                return false;
            }

            logger.LogMessage (MsrLogLevel.Debug1,
                "Got P.session key data, verifying MAC...");

            var keyData = new KeyData ();
            keyData.Mac = keyParts [0];
            keyData.MacKey = keyParts [1];
            keyData.PinKey = keyParts [2];
            keyData.FieldKey = keyParts [3];

            try {
                // A null operation means a MAC failure here posts no KeyExchangeFailed event.
                if (LoadKeysInternal (keyData, KeyLoadSource.LocalStorage, null)) {
                    logger.LogMessage (MsrLogLevel.Information,
                        "P.session keys loaded and verified.");
                    return true;
                }

                logger.LogMessage (MsrLogLevel.Information,
                    "P.session keys have invalid MAC");
                return false;
            }
            catch (Exception e) {
                logger.LogMessage (MsrLogLevel.Information,
                    "P.session keys could not be loaded due to an exception: {0}", e);
                return false;
            }
        }

        private bool ForceMacKeyDesync ()
        {
            return false;
        }

        private bool ForcePinKeyDesync ()
        {
            return false;
        }

        private bool TestMacFailure ()
        {
            return false;
        }

        private static string CorruptKey (string s)
        {
            // Replaces every character with 'F' while keeping the length, so the key still has a
            // valid shape but no longer matches the host.
            return new string ('F', s.Length);
        }

        private byte[] GetKeyLoadResponseMacBlock (PaymentState state)
        {
            return Device.HostSupport.MacCalculator.GetKeyLoadResponseMacBlock (state);
        }

        private string GetMacTerminalId ()
        {
            string terminalId = null;
            var hostSupport = Device.HostSupport;
            if (hostSupport != null) {
                terminalId = hostSupport.GetMacTerminalId ();
            }
            // The host support object's terminal id wins; the device's own id is used only when
            // host support is absent or returns null.
            return terminalId ?? Device.GetMacTerminalId ();
        }

        private static PaymentState GetOrCreatePaymentState (MsrOperation op)
        {
            PaymentState paymentState = null;
            var paymentOp = op as IMsrPaymentOperation;
            if (paymentOp != null) {
                paymentState = paymentOp.PaymentState;
            }
            return paymentState ?? new PaymentState ();
        }
        /// <summary>
        /// Loads and verifies a full key set. The MAC key goes in first, the MAC is checked, and
        /// only then are the PIN and field keys loaded and the set marked current. Returns false on
        /// a MAC mismatch, leaving KeysNeeded unchanged.
        /// </summary>
        protected virtual bool LoadKeysInternal (HostResponseData keyData,
            KeyLoadSource keySource, MsrOperation currentOperation)
        {
            var logger = Logger;

            // Create a dummy payment state to compute MAC value.
            var paymentState = new PaymentState();
            paymentState.HostControlData = keyData.HostControlData;
            paymentState.TerminalId = this.GetMacTerminalId ();
            paymentState.MacKey = keyData.MacKey;
            paymentState.PinKey = keyData.PinKey;
            paymentState.FieldKey = keyData.FieldKey;

            var forceMacKeyDesync = this.ForceMacKeyDesync ();
            var forcePinKeyDesync = this.ForcePinKeyDesync ();
            // Corruption happens after the payment state was filled, so the MAC block still holds
            // the host's values while the terminal gets the altered key.
            if (forceMacKeyDesync) {
                logger.LogMessage (MsrLogLevel.Warning, "LoadKeysInternal(): Corrupting MAC key");
                keyData.MacKey = CorruptKey (keyData.MacKey);
            }

            if (forcePinKeyDesync) {
                logger.LogMessage (MsrLogLevel.Warning, "LoadKeysInternal(): Corrupting PIN key");
                keyData.PinKey = CorruptKey (keyData.PinKey);
            }

            // Must load the MAC key before VerifyMac!
            LoadWorkingKey (SessionKeyType.MacKey, keyData.MacKey);

            byte[] macBlock;
            // A key exchange checks the host's response MAC; stored keys check the MAC computed
            // when they were persisted.
            if (keySource == KeyLoadSource.KeyExchange) {
                macBlock = this.GetKeyLoadResponseMacBlock (paymentState);
            }
            else {
                // Probably re-loading session keys from local storage.
                macBlock = GetPersistedKeyMacBlock (keyData).MacBlock;
            }

            var macResult = VerifyMac (macBlock, keyData.Mac);
            // With a forced MAC key desync the failure is ignored on purpose, so the corrupted key
            // stays loaded and the mismatch shows up later against the host.
            if (macResult != null && !forceMacKeyDesync) {
                logger.LogMessage (MsrLogLevel.Error,
                    "LoadKeys(): MAC Verification failed! " + macResult);

                // Only fire this event for key exchanges, because we don't want
                // to ask for keys after e.g. a stored payment load.
                if (currentOperation != null) {
                    // Notify the user.
                    var eventFields = new MsrOperationEventFields ();
                    eventFields.EventType = MsrEventType.KeyExchangeFailed;
                    eventFields.ErrorMessage = "MAC result " + macResult;
                    eventFields.NotificationType =
                        MsrEventNotificationType.Informational;
                    currentOperation.PostAsyncEvent (eventFields);
                }

                return false;
            }

            // Loaded only after the MAC passed, so a bad set never replaces the PIN or field keys.
            LoadWorkingKey (SessionKeyType.PinKey, keyData.PinKey);
            LoadWorkingKey (SessionKeyType.FieldKey, keyData.FieldKey);
            _keysNeeded = false;
            // Kept as the fallback set that VerifyTransactionResponseMac restores when a key
            // change fails its MAC.
            _curKeyData = keyData;

            // Notify host support object of our key change.
            if (Device.HostSupport != null) {
                Device.HostSupport.AfterKeyLoad (paymentState, keyData,
                    keySource == KeyLoadSource.KeyExchange);
            }

            // Keys loaded from storage are not written back, which would only rewrite the same
            // entry.
            if (keySource == KeyLoadSource.KeyExchange) {
                // Only store a persisted session key if we're doing a
                // new key exchange.
                PersistSessionKeys (keyData);
            }

            return true;
        }

        public bool LoadKeys (HostResponseData keyData, MsrOperation currentOperation)
        {
            return this.LoadKeysInternal (keyData, KeyLoadSource.KeyExchange, currentOperation);
        }

        // Terminate the payment with a specified result, but also notify the
        // client if any payment in progress had a completion event posted.
        protected abstract void TerminatePayment (MsrOperationEventFields eventData);

        /// <summary>
        /// OneWay notification: the client is told the operation failed and no reply is expected.
        /// </summary>
        private MsrOperationEventFields CreateCancelResult (MsrOperationResult reason, string errorMessage)
        {
            return new MsrOperationEventFields {
                EventType = MsrEventType.OperationFailed,
                NotificationType = MsrEventNotificationType.OneWay,
                Result = reason,
                ErrorMessage = errorMessage,
            };
        }

        /// <summary>
        /// Verifies a transaction response MAC and applies any key change it carries. On a mismatch
        /// or exception the working keys are rolled back where possible, the payment is terminated
        /// and false is returned.
        /// </summary>
        public bool VerifyTransactionResponseMac (HostResponseData result,
            PaymentState _paymentState)
        {
            // If we get a non-MAC host response before we're ready, ignore it.
            if (result.Mac == null) {
                // A response with no MAC counts as verified and nothing in the payment state is
                // touched.
                return true;
            }

            var logger = Logger;
            var hostSupport = Device.HostSupport;
            var mc = hostSupport.MacCalculator;
            // Always need this information.
            _paymentState.MacValue = result.Mac;
            _paymentState.MacKey = result.MacKey;
            _paymentState.PinKey = result.PinKey;
            _paymentState.FieldKey = result.FieldKey;
            _paymentState.HostControlData = result.HostControlData;
            _paymentState.ApprovalCode = result.ApprovalCode;
            _paymentState.ApprovedAmount = result.ApprovedAmount;

            try {
                var keysChanged = false;
                // New keys are loaded tentatively, since the response MAC may be computed under
                // the new MAC key; only keys the host actually sent are replaced.
                if (hostSupport.AreKeysChanged (_paymentState, result)) {
                    // Host is changing some keys in this operation.
                    _paymentState.KeysChanged = keysChanged = true;
                    // Load the new keys, or old key(s) if they aren't changing,
                    // to test whether the new keys work for MAC.
                    if (result.MacKey != null) {
                        LoadWorkingKey (SessionKeyType.MacKey, result.MacKey);
                    }
                    if (result.PinKey != null) {
                        LoadWorkingKey (SessionKeyType.PinKey, result.PinKey);
                    }
                    if (result.FieldKey != null) {
                        LoadWorkingKey (SessionKeyType.FieldKey, result.FieldKey);
                    }
                }
                else {
                    // Host and lane both think we don't need more keys.
                    _paymentState.NewKeysPending = false;
                }

                var macBlock = mc.GetTransactionResponseMacBlock (_paymentState);
                var macResult = VerifyMac (macBlock, result.Mac);
                // Debugging assist: If testMacFailure is enabled, just
                // pretend we failed MAC verification, to test error handling
                // elsewhere.
                if (this.TestMacFailure ()) {
                    logger.LogMessage (MsrLogLevel.Warning, "testMacFailure is set, forcing MAC failure");
                    macResult = "(forced failure)";
                }

                if (macResult != null) {
                    logger.LogMessage (MsrLogLevel.Error,
                        "Host response MAC mismatch! " + macResult);

                    // Restore original keys and just give up.
                    if (_curKeyData != null) {
                        // Without _curKeyData no set was ever loaded, so there is nothing to
                        // restore.
                        try {
                            if (result.MacKey != null)
                                LoadWorkingKey (SessionKeyType.MacKey, _curKeyData.MacKey);
                        }
                        catch {
                            logger.LogMessage (MsrLogLevel.Warning,
                                "Unable to restore old MAC key");
                            // If we can't put our keys back, we're done. Need new
                            // keys!
                            _keysNeeded = true;
                        }
                        try {
                            if (result.PinKey != null)
                                LoadWorkingKey (SessionKeyType.PinKey, _curKeyData.PinKey);
                        }
                        catch {
                            logger.LogMessage (MsrLogLevel.Warning,
                                "Unable to restore old PIN key");
                            // If we can't put our keys back, we're done. Need new
                            // keys!
                            _keysNeeded = true;
                        }
                        try {
                            if (result.FieldKey != null)
                                LoadWorkingKey (SessionKeyType.FieldKey, _curKeyData.FieldKey);
                        }
                        catch {
                            logger.LogMessage (MsrLogLevel.Warning,
                                "Unable to restore old field key");
                            // If we can't put our keys back, we're done. Need new
                            // keys!
                            _keysNeeded = true;
                        }
                    }

                    if (hostSupport.AfterBadAuthResponse (_paymentState, result) == HostSupportAction.RequestKeys) {
                        _keysNeeded = true;
                    }

                    // Done after KeysNeeded is updated so whoever the termination wakes sees the
                    // final key state.
                    this.TerminatePayment (
                        CreateCancelResult (
                            MsrOperationResult.MacMismatch,
                            "Host response MAC mismatch")
                    );

                    return false;
                }
                else {
                    logger.LogMessage (MsrLogLevel.Verbose, "Host response MAC verified");
                    // A changed set is persisted only after the MAC passed under it, so storage
                    // never holds an unverified key set.
                    if (keysChanged) {
                        // Bring everything up to date.
                        if (result.MacKey != null) {
                            // _curKeyData is never null on this path only if a set was loaded
                            // before; a key change with no prior load fails here and goes to the
                            // catch below.
                            _curKeyData.MacKey = result.MacKey;
                        }
                        if (result.PinKey != null) {
                            _curKeyData.PinKey = result.PinKey;
                        }
                        if (result.FieldKey != null) {
                            _curKeyData.FieldKey = result.FieldKey;
                        }

                        _paymentState.PinKey = _curKeyData.PinKey;
                        _paymentState.MacKey = _curKeyData.MacKey;
                        _paymentState.FieldKey = _curKeyData.FieldKey;
                        if (hostSupport != null) {
                            hostSupport.AfterKeyLoad (_paymentState, result, false);
                        }
                        PersistSessionKeys (_curKeyData);
                    }
                    // Clear both flags so the next operation starts without a pending key change.
                    _paymentState.KeysChanged = false;
                    _paymentState.NewKeysPending = false;
                    hostSupport.AfterAuthorize (_paymentState, result);
                }
            }
            catch (Exception e) {
                // The tentative keys are not rolled back here, unlike on a MAC mismatch.
                if (hostSupport.AfterBadAuthResponse (_paymentState, result) == HostSupportAction.RequestKeys) {
                    this._keysNeeded = true;
                }
                logger.LogMessage (MsrLogLevel.Error,
                    "Error doing MAC stuff: {0}", e);

                // Have to do this last because it will signal a waiting thread
                // that's going to check some member variables.
                TerminatePayment (
                    CreateCancelResult (
                        MsrOperationResult.DriverError,
                        e.Message)
                );

                return false;
            }
            return true;
        }

        private PersistedKeyMacData GetPersistedKeyMacBlock (HostResponseData keyData)
        {
            return new PersistedKeyMacData (keyData);
        }

        /// <summary>
        /// Stores the keys with their MAC under the current MAC key, so a later load can detect
        /// tampering or a key the terminal no longer holds. If the MAC cannot be computed, nothing
        /// is stored and the old entry stays.
        /// </summary>
        private void PersistSessionKeys (HostResponseData keyData)
        {
            var keyMacData = this.GetPersistedKeyMacBlock (keyData);
            string mac;
            try {
                mac = this.CalculateMac (keyMacData.MacBlock);
            }
            catch (Exception ex) {
                Logger.LogMessage (MsrLogLevel.Error, "Error computing MAC for new keys: {0}", ex);
                return;
            }
            
            var localStorage = Device.LocalStorageHelper;
            localStorage.StoreLaneConfigSetting (
                "sessionKeys",
                mac + "," + keyMacData.KeyString);

            // Commit makes the new entry durable; without it the setting may only sit in memory.
            localStorage.Commit ();
        }


        // Load a single key into the Telium's working key registers.
        protected abstract void LoadWorkingKey (SessionKeyType keyType, string keyData);

        // Verify the protocol MAC of given data.
        // Returns null if the MAC verified, else returns the MAC verification result.
        protected abstract string VerifyMac (byte[] data, string mac);

        // Calculate the protocol MAC of given data.
        protected abstract string CalculateMac (byte[] data);
    }
}
