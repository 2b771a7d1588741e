/*
 * Serializes package updates across processes through one named inter-process lock, and reads and
 * writes three string values under a fixed machine-wide registry key. The caller holds the lock
 * through the object AcquireLock returns and releases it by disposing that object, so a using
 * block fits.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace Atlas.PalEngine
{
    /// <summary>
    /// Helper class for accessing values from the registry that are used by the
    /// PAL runtime.
    /// </summary>
    public static class PalRegistry
    {

        public sealed class PackageUpdateLock : IDisposable
        {
            public static PackageUpdateLock AcquireLock(int timeoutInMilliseconds)
            {
                // Returns null when the lock is not obtained within the timeout; callers must
                // check for it.
                if (!PalRegistryLock.Instance.Lock(timeoutInMilliseconds)) return null;
                return new PackageUpdateLock();
            }

            public void Dispose()
            {
                PalRegistryLock.Instance.Release();
            }

            private sealed class PalRegistryLock : PalInterProcessLock
            {
                private static readonly object _lock = new object();
                private static PalRegistryLock _instance;

                /// <summary>
                /// Created once per process on first use. Later calls take the unlocked read, and
                /// the lock only guards creation.
                /// </summary>
                public static PalRegistryLock Instance
                {
                    get
                    {
                        var inst = _instance;
                        if (inst != null) return inst;
                        lock(_lock)
                        {
                            inst = _instance;
                            if (inst != null) return inst;
                            inst = new PalRegistryLock(PackageUpdateMutexName);
                        }
                        Interlocked.Exchange(ref _instance, inst);
                        return inst;
                    }
                }

                private PalRegistryLock(string name)
                    : base(name)
                {
                }
            }
        }

        /// <summary>
        /// Registry.GetValue returns null when the key or value is absent. A stored value that is
        /// not a string makes the cast throw.
        /// </summary>
        public static string DeviceProfileDirectory { get { return (string)Registry.GetValue(PalRegistryKey, DeviceProfileDirectoryName, null); } 
                                       set { Registry.SetValue(PalRegistryKey, DeviceProfileDirectoryName, value); } }

        public static string PackageUpdateStatus { get { return (string)Registry.GetValue(PalRegistryKey, PackageUpdateStatusName, null); } 
                                set { Registry.SetValue(PalRegistryKey, PackageUpdateStatusName, value); } }
        
        public static string PackageUpdateTimestamp { get { return (string)Registry.GetValue(PalRegistryKey, PackageUpdateTimestampName, null); } 
                                   set { Registry.SetValue(PalRegistryKey, PackageUpdateTimestampName, value); } }

        /// <summary>
        /// Every process uses this same name, which is what makes the lock shared across processes.
        /// </summary>
        private const string PackageUpdateMutexName = "PellarenAtlasPalPackageUpdate";
        private const string PackageUpdateStatusName = "PackageUpdateStatus";
        private const string PackageUpdateTimestampName = "PackageUpdateTimestamp";
        private const string DeviceProfileDirectoryName = "DeviceProfileDirectory";
        private const string PalRegistryKey = @"HKEY_LOCAL_MACHINE\Software\Pellaren\Atlas\PAL";
    }
}
