/*
 * Uses a shared persisted status so only one PAL package update runs at a time. Setup claims the
 * status under a persisted-data lock. Teardown releases it under the same lock, but only if this
 * service still holds the claim. Setup signals problems by throwing, while teardown only logs them
 * locally.
 */
using System;
using System.Globalization;
using PellaRen.Common.Extensions;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Jobs;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;

namespace PellaRen.RemoteUpdateCore.Utilities
{
    internal static class PalLocking
    {        
        /// <summary>
        /// Returns true once the claim is written and throws in every other case. A null lock means
        /// the lock was not obtained within lockWaitTimeout.
        /// </summary>
        internal static bool SetupPalPackageUpdateBarrier(this IPalPersistedData palPersistedData, int lockWaitTimeout)
        {
            using (var pdLock = palPersistedData.AcquireLock(lockWaitTimeout))
            {
                if (pdLock == null) throw new InvalidOperationException("Failed to set up PAL package update barrier");
                
                var packageStatus = palPersistedData.PackageUpdateStatus;
                // A blank status or '0' counts as free. Any other value, including a leftover
                // 'RemoteUpdateService' claim, is treated as an update in progress.
                if (!string.IsNullOrWhiteSpace(packageStatus))
                {
                    int packageStatusInt;
                    if (int.TryParse(packageStatus, out packageStatusInt) && packageStatusInt == 0)
                    {
                        // this is the normal condition for not currently updating
                        // no-op
                    }
                    else
                    {
                        // some concurrency issue has occurred - it is not safe to update PAL packages
                        throw new InvalidOperationException($"Another PAL package update process is currently in progress with the status: {packageStatus}");
                    }
                }

                // Writes the owner marker that teardown checks, together with a UTC timestamp in
                // round-trip ISO 8601 form.
                palPersistedData.PackageUpdateStatus = "RemoteUpdateService";
                palPersistedData.PackageUpdateTimestamp =
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
            return true;
        }

        internal static void TearDownPalPackageUpdateBarrier(this IPalPersistedData palPersistedData, int lockWaitTimeout, ILogger logger, Command command)
        {
            // Every failure, including not getting the lock, is logged locally and swallowed, so
            // teardown never throws to its caller.
            try
            {
                using (var pdLock = palPersistedData.AcquireLock(lockWaitTimeout))
                {
                    if (pdLock == null) throw new InvalidOperationException("Failed to tear down PAL package update barrier");

                    var status = palPersistedData.PackageUpdateStatus;
                    // Only the marker written by setup is reset to '0'; any other status is left
                    // as found.
                    if (status.Equals("RemoteUpdateService"))
                    {
                        palPersistedData.PackageUpdateStatus = "0";
                    }
                    else
                    {
                        throw new InvalidOperationException($"Encountered an unexpected PAL package update status: {status}");
                    }
                }
            }
            catch (Exception e)
            {
                // Report this exception to the local log file only
                logger.LogError($"A local error has occurred for command {command.Id}. It was not reported to AMA by design: {e.GetFlattenedMessage(true, "|")}");
            }
        }
    }
}
