/*
 * Runs a database purge on a background timer. The constructor starts a System.Threading.Timer
 * that fires at once and then every 1440 minutes, passing POSInternalRequestType.DatabasePurge as
 * the callback state. Each tick tries the purge monitor without waiting, so a tick that arrives
 * while a purge is still running is dropped. The tick that gets the monitor takes the service stop
 * lock and, unless that lock reports shutdown, sends the request type through
 * InputBase.RunSpecialRequest with an empty POSRequest.
 */
using System.Threading;
using Atlas.Utilities;
using MsrLib.Logging;
using Newtonsoft.Json;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Offline
{
    public class DatabasePurgeDaemon
    {
        private readonly Logger         _logger;
        private readonly ServiceStopLock _serviceStopLock;
        /// <summary>
        /// Kept in a field so the timer stays referenced, and keeps firing, as long as the daemon
        /// itself is referenced.
        /// </summary>
        private readonly Timer          _offlineTimer;
        private readonly object         _purgeSyncroot = new object();

        internal DatabasePurgeDaemon(Logger logger, ServiceStopLock serviceStopLock)
        {
            this._logger = logger;
            this._serviceStopLock = serviceStopLock;

            var minutes = 1440;
            if (minutes > 0)
            {
                // 1440 minutes × 60 × 1000 gives 86,400,000 ms between ticks, and a due time of 0
                // starts the first purge right away.
                var ms = minutes * 60 * 1000;
                _offlineTimer = new Timer(PurgeDaemonFunc, POSInternalRequestType.DatabasePurge, 0, ms);
                this._logger.LogMessage(MsrLogLevel.Notice, "Database Purge timer started, will check every {0} minutes ({1} ms)", minutes, ms);
            }
            else
            {
                this._logger.LogMessage(MsrLogLevel.Debug, "WARNING: Database Purge timer timer disabled, no cleanup will be performed.");
            }
        }

        private void PurgeDaemonFunc(object state)
        {
            var lockTaken = false;
            try
            {
                // Timer callbacks run on pool threads and can overlap, so a tick that finds the
                // lock held returns instead of waiting for it.
                Monitor.TryEnter(_purgeSyncroot, ref lockTaken);
                if (!lockTaken)
                {
                    return;
                }

                var requestType = (POSInternalRequestType)state;

                RunDatabasePurge(requestType);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_purgeSyncroot);
                }
            }
        }

        private void RunDatabasePurge(POSInternalRequestType requestType)
        {
            // The using block disposes the lock only after the purge request returns, so the whole
            // request runs while the lock is held.
            using (var serviceLock = _serviceStopLock.Lock())
            {
                if (serviceLock.IsShutdown)
                {
                    return;
                }

                var controller = new InputBase(new HttpRequestContext(null, "PurgeRoutine"));
                controller.RunSpecialRequest(new POSRequest(), requestType);
            }
        }

        private string GetBackwardCompatibleSetting(string key, string alternateKey)
        {
            return ConfigurationManagerEx.GetStringSetting(key) ?? ConfigurationManagerEx.GetStringSetting(alternateKey);
        }
    }
}
