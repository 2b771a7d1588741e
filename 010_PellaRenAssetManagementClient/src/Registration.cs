/*
 * Keeps this machine's registration credentials under a fixed key in the 64-bit HKLM registry
 * view. ActivationLock writes registration data and the auto-activation flag. RegistrationLock
 * loads the stored values and rotates the password in two steps: it saves a pending nextPassword,
 * then promotes it. Both derive from CredentialLockBase, whose one shared named lock serializes
 * these operations across processes. The RegistrationChanged event starts a WMI registry watcher
 * on its first subscriber and stops it when the last one leaves.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PellaRen.AssetManagement.Client {
    internal static class Registration {
        #region Private Registry Struct Strings
        private const string RegistrationIdRegistryValue = "registrationId";
        private const string PasswordRegistryValue = "password";
        private const string PasswordDateRegistryValue = "passwordDate";
        private const string NextPasswordRegistryValue = "nextPassword";
        private const string ActivationUrlRegistryValue = "activationUrl";
        /// <summary>
        /// This name is passed to the shared inter-process lock, so every process using it contends
        /// for the same lock.
        /// </summary>
        private const string RegistrationMutexName = "PellarenAtlasDmpRegistration";
        private const string RegistrationRegistryKey = "SOFTWARE\\Pellaren\\Atlas\\DMP\\Registration";
        #endregion

        /// <summary>
        /// Gets the base registry hive for this DLL
        /// </summary>
        private static RegistryKey _hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        public sealed class ActivationLock : CredentialLockBase {
            #region Static Members
            /// <summary>
            /// Stored as the registrationId to mark auto-activation disabled;
            /// RegistrationLock.Initialize treats that value as missing registration.
            /// </summary>
            public static readonly Guid Flag_DisableAutoActivation = Guid.Empty;

            /// <summary>
            /// Always locks at construction. The lock can time out without throwing, so callers
            /// check Locked.
            /// </summary>
            public static ActivationLock AcquireLock(int timeoutInMilliseconds) {
                return new ActivationLock(timeoutInMilliseconds);
            }
            #endregion Static Members

            #region Constructor(s)
            internal ActivationLock(int timeoutInMilliseconds) : base(true, timeoutInMilliseconds) { }
            #endregion Constructor(s)

            #region Initializer
            /// <summary>
            /// Ensures the key exists and can be opened for writing, closing both handles at once.
            /// Registry errors escape to TryInitialize, which wraps them.
            /// </summary>
            protected override Exception Initialize() {
                using (_hklm64.CreateSubKey(RegistrationRegistryKey, RegistryKeyPermissionCheck.ReadSubTree)) { }
                using (_hklm64.OpenSubKey(RegistrationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue)) { } // The first time this is run, we need to set this so that we can cache it at all
                return null;
            }
            #endregion Initializer

            /// <summary>
            /// Throws ObjectDisposedException unless the lock is held. The timestamp uses the
            /// round-trip "o" format that RegistrationLock parses. Deleting nextPassword discards
            /// any pending rotation.
            /// </summary>
            public void SaveRegistrationData(string registrationId, string password, string activationUrl) {
                AssertLocked();
                using (var rk = _hklm64.OpenSubKey(RegistrationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue)) {
                    rk.SetValue(RegistrationIdRegistryValue, registrationId);
                    rk.SetValue(PasswordRegistryValue, password);
                    rk.SetValue(ActivationUrlRegistryValue, activationUrl);
                    rk.SetValue(PasswordDateRegistryValue, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    rk.DeleteValue(NextPasswordRegistryValue, false);
                }
            }

            /// <summary>
            /// Disabling overwrites the stored registration id with the flag. Re-enabling deletes
            /// the value only when it still equals the flag, so a real id is kept.
            /// </summary>
            public void DisableAutoActivation(bool disable) {
                AssertLocked();
                using (var rk = _hklm64.OpenSubKey(RegistrationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue | RegistryRights.QueryValues)) {
                    if (disable)
                        rk.SetValue(RegistrationIdRegistryValue, Flag_DisableAutoActivation);
                    else if (rk.GetValue(RegistrationIdRegistryValue)?.ToString() == Flag_DisableAutoActivation.ToString())
                        rk.DeleteValue(RegistrationIdRegistryValue);
                }
            }

            /// <summary>
            /// Compares string forms, because the registry returns the stored value as an object.
            /// </summary>
            public bool IsAutoActivationDisabled() {
                AssertLocked();
                string regId = GetRegistrationId();
                return regId != null && regId.ToString() == Flag_DisableAutoActivation.ToString();
            }

            #region Read access values

            /// <summary>
            /// Returns null when the value is absent.
            /// </summary>
            public string GetRegistrationId() {
                AssertLocked();
                using (var rk = _hklm64.OpenSubKey(RegistrationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue | RegistryRights.QueryValues))
                    return rk.GetValue(RegistrationIdRegistryValue)?.ToString();
            }

            #endregion
        }

        /// <summary>
        /// OpenWriteLock locks immediately, while OpenReadLock does not. With a read lock,
        /// GenerateNewPassword throws until Lock succeeds, but Initialize and the properties work
        /// without it.
        /// </summary>
        public sealed class RegistrationLock : CredentialLockBase {
            #region Static Members
            public static RegistrationLock OpenWriteLock(int timeoutInMilliseconds) => new RegistrationLock(true, timeoutInMilliseconds);

            public static RegistrationLock OpenReadLock(int timeoutInMilliseconds) => new RegistrationLock(false, timeoutInMilliseconds);
            #endregion Static Members

            #region Constructor(s)
            internal RegistrationLock(bool lockImmediately, int timeoutInMilliseconds) : base(lockImmediately, timeoutInMilliseconds) { }
            #endregion Constructor(s)

            #region IComponent Initialization
            /// <summary>
            /// Reports failure by returning an exception instead of throwing. The properties are
            /// filled before validation, so they hold whatever was read even when this fails. An
            /// unparsable date becomes DateTime.MinValue; a blank one leaves the default.
            /// </summary>
            protected override Exception Initialize() {
                using (var rk = _hklm64.OpenSubKey(RegistrationRegistryKey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues)) {
                    if (rk == null)
                        return new Exception("Not found: HKLM\\" + RegistrationRegistryKey);
                    RegistrationId = (string)rk.GetValue(RegistrationIdRegistryValue);
                    ActivationUrl = (string)rk.GetValue(ActivationUrlRegistryValue);
                    Password = (string)rk.GetValue(PasswordRegistryValue);
                    NewPassword = (string)rk.GetValue(NextPasswordRegistryValue);
                    string lastPasswordChanged = (string)rk.GetValue(PasswordDateRegistryValue);

                    if (!string.IsNullOrWhiteSpace(lastPasswordChanged)) {
                        LastPasswordChange = DateTime.TryParseExact(lastPasswordChanged, "o",
                                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime dtPwDate)
                            ? dtPwDate
                            : DateTime.MinValue;
                    }

                    // A blank id, the disabled-activation flag or a blank password all count as
                    // unregistered.
                    if (string.IsNullOrWhiteSpace(RegistrationId)
                        || RegistrationId == ActivationLock.Flag_DisableAutoActivation.ToString()
                        || string.IsNullOrWhiteSpace(Password)) {
                        return new Exception("Missing registration data");
                    }
                }

                return null;
            }
            #endregion IComponent Initialization

            /// <summary>
            /// Does nothing while a password is already pending. The new value is 32 hex digits
            /// from a fresh Guid. It is written to nextPassword before the property is set, so a
            /// later Initialize reads it back as NewPassword.
            /// </summary>
            public void GenerateNewPassword() {
                AssertLocked();
                if (NewPassword == null) {
                    string newPw = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var rk = hklm.OpenSubKey(RegistrationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue))
                        rk.SetValue(NextPasswordRegistryValue, newPw);
                    NewPassword = newPw;
                }
            }

            /// <summary>
            /// Promotes the pending password to current, stamps the change time and clears the
            /// pending value in both the registry and memory. It returns false when nothing is
            /// pending.
            /// </summary>
            public bool SaveNewPassword() {
                if (NewPassword != null) {
                    using (var rk = _hklm64.OpenSubKey(RegistrationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue)) {
                        LastPasswordChange = DateTime.UtcNow;
                        rk.SetValue(PasswordRegistryValue, NewPassword);
                        rk.SetValue(PasswordDateRegistryValue, LastPasswordChange.ToString("o", CultureInfo.InvariantCulture));

                        rk.DeleteValue(NextPasswordRegistryValue, false);
                        Password = NewPassword;
                        NewPassword = null;

                        return true;
                    }
                }

                return false;
            }

            #region Read data access, readonly

            public string RegistrationId { get; private set; }
            public string Password { get; private set; }

            public string NewPassword { get; private set; }

            public DateTime LastPasswordChange { get; private set; }

            public string ActivationUrl { get; private set; }
            #endregion
        }

        /// <summary>
        /// Guards watcher creation and teardown together with changes to the subscriber list.
        /// </summary>
        private static readonly object _registryWatcherLock = new object();
        private static readonly string _registrationRegistryKey = RegistrationRegistryKey;
        private static Action _registrationChanged;
        private static ManagementEventWatcher _managementEventWatcher;

        /// <summary>
        /// The first subscriber starts the watcher, and removing the last one stops it. A later
        /// subscriber starts a new watcher.
        /// </summary>
        public static event Action RegistrationChanged {
            add {
                lock (_registryWatcherLock) {
                    CreateWatcherIfNeeded();
                    _registrationChanged += value;
                }
            }

            remove {
                lock (_registryWatcherLock) {
                    _registrationChanged -= value;
                    if (_registrationChanged == null) {
                        StopWatcher();
                    }
                }
            }
        }

        private static void GetRegistryHKLM64() {
            if (_hklm64 == null) {
                _hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
        }

        /// <summary>
        /// Not created on Unix platforms, so subscribers there are never called. Backslashes are
        /// doubled to escape them inside the WQL string literal. The provider context requests the
        /// 64-bit registry, matching the Registry64 view used for reads and writes.
        /// </summary>
        private static void CreateWatcherIfNeeded() {
            if (_managementEventWatcher == null && !Common.IsUnixPlatform) {
                var watcher = new ManagementEventWatcher(new WqlEventQuery(
                    "SELECT * FROM RegistryKeyChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = '" +
                    _registrationRegistryKey.Replace("\\", "\\\\") + "'")) {
                    Scope = {
                        Path = { NamespacePath = @"ROOT\Default" },
                        Options = { Context = { { "__ProviderArchitecture", 64 }, { "__RequiredArchitecture", true } } }
                    }
                };
                watcher.EventArrived += OnManagementEventWatcherEventArrived;

                watcher.Start();
                _managementEventWatcher = watcher;
            }
        }

        /// <summary>
        /// Clearing the field lets the next subscriber create a fresh watcher.
        /// </summary>
        private static void StopWatcher() {
            _managementEventWatcher?.Stop();
            _managementEventWatcher = null;
        }

        /// <summary>
        /// Runs on a WMI callback thread. It invokes whichever subscribers are registered at that
        /// moment.
        /// </summary>
        private static void OnManagementEventWatcherEventArrived(object sender, EventArrivedEventArgs e) {
            _registrationChanged?.Invoke();
        }

        /// <summary>
        /// A class for coordinating mutually exclusive access to a credential operation class, such as <see cref="Registration.ActivationLock"/> and
        /// <see cref="Registration.RegistrationLock"/>.
        /// </summary>
        public abstract class CredentialLockBase : IDisposable {
            private bool _locked;
            private bool _initialized;

            protected abstract Exception Initialize();

            /// <summary>
            /// When asked to lock, the constructor waits up to the timeout. A failed lock leaves
            /// Locked false instead of throwing.
            /// </summary>
            protected CredentialLockBase(bool lockImmediately, int timeoutInMilliseconds) {
                if (lockImmediately)
                    Lock(timeoutInMilliseconds);
            }

            public bool Locked => _locked;

            /// <summary>
            /// Allow Initialize() to be ran after the class be instantiated as sometimes it is needed
            /// </summary>
            public bool TryInitialize(out Exception exception, bool reset = false) {
                if (!_initialized || reset) {
                    try {
                        exception = Initialize();
                    }
                    catch (Exception ex) {
                        exception = new Exception("Unhandled exception: " + ex.Message, ex);
                    }
                    _initialized = exception == null;
                } else
                    exception = null;
                return _initialized;
            }

            /// <summary>
            /// Locks a mutex for exclusive access to Read and Write operations on Pellaren Registration
            /// </summary>
            /// <param name="timeoutInMilliseconds">The number of milliseconds to wait for a lock. See <see cref="Mutex.WaitOne(int)"/> for more information.</param>
            /// <returns>True if the operation was successful,</returns>
            public bool Lock(int timeoutInMilliseconds) => _locked = CredentialLock.Instance.Lock(timeoutInMilliseconds);

            /// <summary>
            /// Releases the lock on a mutex, allowing subsequent requests for a lock to proceed
            /// </summary>
            public void Unlock() {
                if (_locked) {
                    _locked = false;
                    CredentialLock.Instance.Release();
                }
            }

            public void Dispose() => Unlock();

            /// <summary>
            /// Also throws after Unlock or Dispose, since both clear _locked.
            /// </summary>
            protected void AssertLocked() {
                if (!_locked)
                    throw new ObjectDisposedException(GetType().Name);
            }

            /// <summary>
            /// One instance per process, so every lock object shares the same named lock.
            /// </summary>
            protected sealed class CredentialLock : InterProcessLock {
                #region Static Members
                private static readonly object _lock = new object();
                private static CredentialLock _instance;

                /// <summary>
                /// The fast path returns the published instance without locking. Otherwise the
                /// instance is created under _lock and published with Interlocked.Exchange.
                /// </summary>
                public static CredentialLock Instance {
                    get {
                        var instance = _instance;
                        if (instance != null)
                            return instance;
                        lock (_lock) {
                            instance = _instance;
                            if (instance != null)
                                return instance;
                            instance = new CredentialLock(RegistrationMutexName);
                        }

                        Interlocked.Exchange(ref _instance, instance);
                        return instance;
                    }
                }
                #endregion

                private CredentialLock(string name) : base(name) { }
            }
        }
    }
}
