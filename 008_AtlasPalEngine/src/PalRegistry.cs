/*
 * Holds the registry value names and key path used for package update state, and serializes
 * package updates across threads and processes through one shared named lock. A caller gets a
 * PackageUpdateLock from AcquireLock and disposes it to release the lock. A null result means the
 * wait timed out or failed, and nothing is held.
 */
using Microsoft.Win32;
using System;
using System.Threading;

namespace Atlas.PalEngine
{
    public static class PalRegistry
    {
        /// <summary>
        /// On Unix this same name is also opened as the lock file's path by the base constructor.
        /// </summary>
        private const string PackageUpdateMutexName = @"PellarenAtlasPalPackageUpdate";

        public const string PackageUpdateStatusName = "PackageUpdateStatus";
        public const string PackageUpdateTimestampName = "PackageUpdateTimestamp";
        public const string DeviceProfileDirectoryName = "DeviceProfileDirectory";
        public const string PalRegistryKey = @"HKEY_LOCAL_MACHINE\Software\Pellaren\Atlas\PAL";

        public sealed class PackageUpdateLock : IDisposable
        {
            // This is a singleton lock.
            private sealed class PalRegistryLock : PalInterProcessLock
            {
                private PalRegistryLock(string name) : base(name) { }

                private static PalRegistryLock _instance;
                private static readonly object _lock = new object();

                /// <summary>
                /// The outer null test skips _lock once the instance exists. The inner test stops a
                /// thread that waited on _lock from building a second lock, which on Unix would
                /// open the file again.
                /// </summary>
                public static PalRegistryLock Instance
                {
                    get
                    {
                        if (_instance == null)
                        {
                            lock (_lock)
                            {
                                if (_instance == null)
                                {
                                    var instance = new PalRegistryLock(PackageUpdateMutexName);
                                    // Ensure that while we are in constructor(for unix style lock), another thread does not enter here.
                                    Interlocked.Exchange(ref _instance, instance);
                                }
                            }
                        }
                        return _instance;
                    }
                }
            }
            /// <summary>
            /// Waits up to timeoutInMilliseconds, with Timeout.Infinite meaning no limit. It
            /// returns null rather than throwing when the lock is not obtained, so callers must
            /// check for null before disposing.
            /// </summary>
            public static PackageUpdateLock AcquireLock(int timeoutInMilliseconds)
            {
                if (!PalRegistryLock.Instance.Lock(timeoutInMilliseconds))
                {
                    return null;
                }
                return new PackageUpdateLock();
            }

            /// <summary>Release the lock</summary>
            public void Dispose() {
                // Releases the same singleton acquired in AcquireLock; on Unix the file byte is
                // unlocked before the mutex.
                PalRegistryLock.Instance.Release();
            }
        }
    }
}
