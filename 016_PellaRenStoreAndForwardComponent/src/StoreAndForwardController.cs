/*
 * Connects the store-and-forward parts for one request and response type and starts background
 * replay. If an offline limit configuration is given, handler events keep the OfflineLimitTracker
 * amount in step: added records raise it, and the state changes chosen by the rule in
 * SfcHandler_ReportStateChanged lower it. A counter of consecutive offline events goes up on each
 * stored record and resets whenever the daemon reports a Reject or Complete replay result. The
 * daemon is created and its timer started inside the constructor.
 */
using PellaRen.StoreAndForwardComponent.Configuration;

namespace PellaRen.StoreAndForwardComponent
{
    public class StoreAndForwardController<T, R>
    {
        private readonly PellaRen.Components.OfflineTracker.AtomicCounter _consecutiveOfflineEvents;
        private readonly ISfcHandler<T,R> _sfcHandler;
        private readonly OfflineLimitTrackerConfiguration _offlineLimitConfig;

        public StoreAndForwardController(ISfcConfiguration config,
            IOfflineLimitTrackerConfiguration offlineLimitConfig,
            ISfcHandler<T, R> sfcHandler, SafDatabase<T, R> database, PellaRen.Components.OfflineTracker.IForceOffline forceOfflineTracker,
            int maximumConsecutiveOfflineEvents, PellaRen.Components.OfflineTracker.ISfcLogger logger)
        {
            // Connect Up Database, Handler, Configuration, and Instance
            {
                _sfcHandler = sfcHandler;
                // Without a limit configuration the tracker is not initialized and the amount
                // handlers are never attached, so those handlers only run when
                // OfflineLimitTracker.Instance exists.
                if (offlineLimitConfig != null)
                {
                    sfcHandler.ReportRecordAdded += SfcHandler_ReportRecordAdded;
                    sfcHandler.ReportStateChanged += SfcHandler_ReportStateChanged;
                    _offlineLimitConfig =
                        OfflineLimitTrackerConfigurationUtility.CreateDefaultConfig(offlineLimitConfig, logger);
                    OfflineLimitTracker.Initialize(_offlineLimitConfig, database, logger);
                }

                var counter = new PellaRen.Components.OfflineTracker.AtomicCounter(logger, "Offline Events", maximumConsecutiveOfflineEvents);
                _consecutiveOfflineEvents = counter;
                // Stored records and replay responses move the same counter: up on each successful
                // AddRecord, and reset by the daemon's OnlineResponse event.
                database.RecordAdded += (sender, e) => counter.Increment();
                SfcDaemon<T, R>.Initialize(config, database, sfcHandler, forceOfflineTracker, logger);
                SfcDaemon<T, R>.Instance.OnlineResponse += (sender, e) => counter.Reset();
            }

            // Configure and enable replay
            SfcDaemon<T, R>.Instance.Start();
        }

        public PellaRen.Components.OfflineTracker.IReadOnlyAtomicCounter ConsecutiveOfflineEvents => _consecutiveOfflineEvents;

        public long ResetConsecutiveOfflineEvents()
        {
            return _consecutiveOfflineEvents.Reset();
        }

        private void SfcHandler_ReportStateChanged(T message, Hermes.SafResponseStatus initialStatus, Hermes.SafResponseStatus newStatus, bool replayScheduled)
        {
            // The amount is released in two cases: the record started below Rejected and no replay
            // is scheduled, or it changed to Rejected from a lower status. Both checks depend on
            // the numeric order of SafResponseStatus values. Because the daemon always reports
            // NoResponse as the initial status, the amount is in practice released when a record
            // is finished or newly rejected.
            if ((initialStatus < Hermes.SafResponseStatus.Rejected && !replayScheduled) || (newStatus == Hermes.SafResponseStatus.Rejected && initialStatus < newStatus))
            {
                // No limits apply if currently rejected and is an forced archive OR currently succeeded OR currently archived.
                OfflineLimitTracker.Instance.DecrementAmount(_sfcHandler.GetApprovedAmount(message));
            }
        }
        private void SfcHandler_ReportRecordAdded(T message)
        {
            OfflineLimitTracker.Instance.IncrementAmount(_sfcHandler.GetApprovedAmount(message));
        }
    }
}
