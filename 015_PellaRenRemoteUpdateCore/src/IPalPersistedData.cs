using System;

namespace PellaRen.RemoteUpdateCore
{
    /// <summary>
    /// The PAL engine's persisted state, shared with the payment service under its package lock.
    /// </summary>
    public interface IPalPersistedData
    {
        string DeviceProfileDirectory { get; }

        string PackageUpdateStatus { get; set; }

        string PackageUpdateTimestamp { get; set; }

        IDisposable AcquireLock(int timeoutInMilliseconds);

        string Export();
    }
}
