/*
 * Replays stored transactions in the background on a timer, and a caller can also start a pass at
 * once with ForceReplay. A pass reads the replayable record ids from the Hermes database and
 * handles them one by one. For each record it takes the handler lock, locks the row, decodes the
 * request and runs it through the handler. It then maps the OnlineResult to a new status and retry
 * time, and it unlocks the row with that result and the encoded response. A monitor lets only one
 * pass run at a time. Passes stop early on shutdown, on a failed handler lock, or on the first
 * NoResponse when halting is enabled; otherwise NoResponse only stops that record's request type.
 */
using PellaRen.StoreAndForwardComponent.Configuration;
using PellaRen.StoreAndForwardComponent.Enums;
using Hermes;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PellaRen.StoreAndForwardComponent
{
    /// <summary>
    /// Actively retries online transactions in the database at a given interval
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="R"></typeparam>
    public class SfcDaemon<T, R>
    {
        /// <summary>
        /// Carries the OnlineResult for the OnlineResponse event.
        /// </summary>
        internal sealed class OnlineResponseEventArgs : EventArgs
        {
            public OnlineResponseEventArgs(OnlineResult result)
            {
                Result = result;
            }

            public OnlineResult Result { get; }
        }

        /// <summary>
        /// Raised by ProcessResponse only for Reject and Complete results;
        /// StoreAndForwardController resets its consecutive offline counter on it.
        /// </summary>
        internal event EventHandler<OnlineResponseEventArgs> OnlineResponse;

        #region static properties

        /// <summary>
        /// Statically held instance for the daemon.  Initialized by calling Initialize within this class.
        /// </summary>
        public static SfcDaemon<T, R> Instance;

        #endregion
        readonly ISfcHandler<T, R> _handler;
        private readonly PellaRen.Components.OfflineTracker.ISfcLogger _logger;
        private readonly Hermes.ISafDatabase _hermesDatabase;
        private Timer _offlineTimer;
        private readonly ISfcConfiguration _configuration;
        /// <summary>
        /// When true, the first NoResponse result ends the whole pass; when false, only later
        /// records of the same request type are skipped during that pass.
        /// </summary>
        private readonly bool _haltOnFirstOfflineResponse;
        private readonly PellaRen.Components.OfflineTracker.IForceOffline _forceOfflineTracker;

        /// <summary>
        /// Taken with Monitor.TryEnter, so a timer tick or ForceReplay call that arrives while a
        /// pass is running returns at once and does not queue.
        /// </summary>
        private readonly object _replayLock = new object();
        /// <summary>
        /// Replay response time, in milliseconds, above which the daemon waits before the next
        /// record.
        /// </summary>
        public const int ReplayThrottleCutoff = 7000;
        private readonly ISfcDaemonTimeConfiguration _timeConfig;

        private SfcDaemon(ISfcConfiguration configuration, Hermes.ISafDatabase database, ISfcHandler<T, R> handler,
            PellaRen.Components.OfflineTracker.ISfcLogger logger,
            PellaRen.Components.OfflineTracker.IForceOffline forceOfflineTracker,
            bool haltOnFirstOfflineResponse = true, ISfcDaemonTimeConfiguration timeConfig = null)
        {
            _hermesDatabase = database;
            _configuration = configuration;
            _handler = handler;
            _logger = logger;
            _forceOfflineTracker = forceOfflineTracker;
            _haltOnFirstOfflineResponse = haltOnFirstOfflineResponse;
            // Without a supplied time configuration the daemon uses the real clock,
            // System.Threading.Timer and a random first-call delay.
            _timeConfig = timeConfig ?? new TimeConfig();
        }

        /// <summary>
        /// Static initialization function for this class.  Must be called before referencing Instance.
        /// </summary>
        internal static void Initialize(ISfcConfiguration configuration, Hermes.ISafDatabase database,
            ISfcHandler<T, R> handler,
            PellaRen.Components.OfflineTracker.IForceOffline forceOfflineTracker,
            PellaRen.Components.OfflineTracker.ISfcLogger logger,
            bool haltOnFirstOfflineResponse = true, ISfcDaemonTimeConfiguration timeConfig = null)
        {
            Instance = new SfcDaemon<T, R>(configuration, database, handler, logger, forceOfflineTracker, haltOnFirstOfflineResponse, timeConfig);
        }

        public static void Initialize(ISfcConfiguration configuration, SafDatabase<T, R> database,
            ISfcHandler<T, R> handler,
            PellaRen.Components.OfflineTracker.IForceOffline forceOfflineTracker,
            PellaRen.Components.OfflineTracker.ISfcLogger logger)
        {
            // The public overload fills configuration defaults before use and takes the Hermes
            // database from the SafDatabase wrapper; halting on the first offline response stays
            // at its default of true.
            configuration = SfcConfigurationUtility.CreateDefaultConfig(configuration, logger);
            Instance = new SfcDaemon<T, R>(configuration, database.HermesDatabase, handler, logger, forceOfflineTracker);
        }

        /// <summary>
        /// Start must come after Initialize, and Stop must come after Start, because the timer
        /// field is set only here.
        /// </summary>
        public void Start()
        {
            var seconds = _configuration.ReplayFrequencyInSeconds;
            int minutes = seconds / 60;
            // With ReplayFrequencyInSeconds set to 300, minutes is 5 and period is 300000 ms. The
            // default first delay is a random value from 60000 up to, but not including, 360000
            // ms. Each tick then calls Replay on a timer thread.
            var period = seconds * 1000;
            var delayBeforeFirstCall = _timeConfig.GenerateDelay(period);
            _offlineTimer = _timeConfig.CreateTimer(Replay, null, delayBeforeFirstCall, period);
            _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Debug, "Store-and-forward replay timer started, will check every {0} minutes ({1} ms) after a {2} ms delay.", minutes, period, delayBeforeFirstCall);
        }

        public void Stop()
        {
            _offlineTimer.Dispose();
        }

        /// <summary>
        /// Sleeps only after slow calls: a 9000 ms response gives a 4500 ms wait before the next
        /// record, while 7000 ms or less gives no wait.
        /// </summary>
        private static int ComputeThrottleTime(int responseTimeMS)
        {
            int throttleMS = 0;
            if (responseTimeMS > ReplayThrottleCutoff)
            {
                throttleMS = responseTimeMS / 2;
            }
            return throttleMS;
        }

        /// <summary>
        /// Runs a pass on the calling thread; if a pass is already running it returns at once.
        /// </summary>
        public void ForceReplay()
        {
            Replay(null);
        }

        internal void Replay(object state)
        {
            if (!Monitor.TryEnter(_replayLock))
            {
                _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Debug, "Replay in progress, new replay not allowed.");
                return;
            }
            try
            {
                // While the force-offline tracker reports offline, no records are read and the
                // pass ends until the next tick.
                if (_forceOfflineTracker.IsForceOffline(false, true))
                {
                    _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Debug, "Replay is forced offline, halting replay until next replay interval.");
                    return;
                }

                // A PoisonReplayLimit of zero or less means no limit, so int.MaxValue is passed to
                // the query.
                var limit = _configuration.PoisonReplayLimit > 0 ? _configuration.PoisonReplayLimit : int.MaxValue;

                // The id list is read once at the start of the pass; each record is read again
                // from the database as the loop reaches it.
                var records = _hermesDatabase.GetRecordsToReplay(_configuration.DeclineReplayCount, limit);

                if (records == null || records.Length == 0)
                {
                    return;
                }

                _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Debug, "Offline replay started");
                // Request types whose replay returned NoResponse during this pass, used only when
                // halting on the first offline response is off.
                HashSet<int> shutdownRequestTypes = new HashSet<int>();
                int throttleMS = 0;
                // Placeholder only; LockRecord replaces it with the value that UnlockRecord must
                // receive back.
                object userData = new object();

                for (int i = 0; i < records.Length; ++i)
                {
                    // The wait comes from the previous record's response time, so the first record
                    // never waits.
                    if (throttleMS != 0)
                    {
                        Thread.Sleep(throttleMS);
                    }
                    // Every early return or continue after a successful Lock still releases the
                    // lock with Unlock.
                    if (!_handler.Lock())
                    {
                        _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Warning, "Lock not acquired, aborting replay.");
                        return;
                    }

                    // Get a copy of the next candidate record.  Do not lock it yet.
                    var candidateRecord = _hermesDatabase.GetRecord(records[i]);
                    // Records of a type already found offline are skipped, but the handler lock
                    // taken just above is released first.
                    if ((candidateRecord != null) && shutdownRequestTypes.Contains(candidateRecord.requestTypeId))
                    {
                        _handler.Unlock();
                        continue;
                    }

                    // The starting status is always NoResponse, and StateChanged receives it as
                    // initialStatus for every record.
                    var initial = SafResponseStatus.NoResponse;
                    var final = SafResponseStatus.NoResponse;

                    T request = default;
                    // Defaults to now so that, if nothing overwrites it, the unlock schedules the
                    // record for immediate retry with status NoResponse.
                    DateTime? nextReplayTime = _timeConfig.UtcNow; // Gets a default value to allow for simple responses.
                    try
                    {
                        if (_handler.IsShuttingDown())
                        {
                            // If we are shutting down, always abort
                            _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Debug, "Shutdown reported, aborting replay.");
                            return;
                        }

                        // Starts as RecordAlreadyLocked so the finally block skips UnlockRecord if
                        // LockRecord throws, or if the row was already locked.
                        var current = SafErrorCode.RecordAlreadyLocked;
                        ReplayResult<R> result = ReplayResult<R>.NoResponse();
                        try
                        {
                            // Attempt to update the state of the row to indicate that it is going to be replayed.
                            current = _hermesDatabase.LockRecord(records[i], out userData, out SafRequestRecord record);
                            // A row that locked successfully but is ConfirmedByCoreMatch is not
                            // run. It is still unlocked below, with the default retry time and
                            // NoResponse status.
                            if (current == SafErrorCode.Ok && record.completionStatus != SafCompletionStatus.ConfirmedByCoreMatch) //lock the record (change the state)
                            {
                                // For example, with OfflineReplayDays at 3, a record created 4
                                // days ago is sent with archive set to true. A value of 0 never
                                // archives.
                                var archive = _configuration.OfflineReplayDays > 0 &&
                                                record.createDate.AddDays(_configuration.OfflineReplayDays) < _timeConfig.UtcNow;

                                // With DeclineReplayForceKeyed on and DeclineReplayForceKeyedCount
                                // at 2, a record rejected 3 times is replayed with forceKeyed set
                                // to true.
                                var forceKeyed = _configuration.DeclineReplayForceKeyed &&
                                                  record.rejectCount > _configuration.DeclineReplayForceKeyedCount;

                                request = _handler.DecodeRequest(record.requestData);
                                var sw = DateTime.UtcNow;

                                // This method runs the record.
                                result = _handler.RunTransaction(record, request, forceKeyed, archive);
                                // The elapsed wall-clock time of RunTransaction, cast to whole
                                // milliseconds, sets the wait before the next record.
                                throttleMS = SfcDaemon<T, R>.ComputeThrottleTime((int)((DateTime.UtcNow - sw).TotalMilliseconds));

                                ProcessResponse(result.OnlineResult, out nextReplayTime, out final);
                                _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Debug, "Replay Result: {0}", result.OnlineResult.ToString());

                                if (result.OnlineResult == OnlineResult.NoResponse)
                                {
                                    if (_haltOnFirstOfflineResponse)
                                    {
                                        _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Debug, "All Systems Offline, stopping replay.");
                                        // The return still runs the record unlock, the handler
                                        // Unlock and Monitor.Exit through the enclosing finally
                                        // blocks.
                                        return;
                                    }
                                    else
                                    {
                                        shutdownRequestTypes.Add(candidateRecord.requestTypeId);
                                        _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Debug, $"System Offline, stopping replay for type '{candidateRecord.requestTypeId}' requests.");
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception during decode, run or mapping is logged, and the record
                            // is saved as NoResponse with whatever retry time was set before the
                            // exception.
                            final = SafResponseStatus.NoResponse;
                            _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Error, "Exception: " + e.Message);
                        }
                        finally
                        {
                            if (current != SafErrorCode.RecordAlreadyLocked)
                            {
                                // Attempt to unlock the record.  Trap errors among several points until file locks can be implemented.
                                try
                                {
                                    // The replay result is stored as the record's new state. The
                                    // response is encoded only when present, and the real request
                                    // id returned by the transaction is saved with it.
                                    _hermesDatabase.UnlockRecord(records[i], userData,
                                                            new SafReplayResultData()
                                                            {
                                                                RetryAfter = nextReplayTime,
                                                                ResponseStatus = final,
                                                                ResponseDataFormat = ResponseDataFormat.Serialized,
                                                                ResponseData = (result.ResponseData == null) ? null : _handler.EncodeResponse(result.ResponseData),
                                                                RealRequestId = result.RequestId
                                                            });

                                    // replayScheduled is true whenever a retry time was set;
                                    // Complete, Archived and Error results without
                                    // AllowErrorResultReplay report false.
                                    _handler.StateChanged(request, initial, final, nextReplayTime.HasValue);
                                }
                                catch (Exception ex)
                                {
                                    // If the unlock or the state notification throws, subscribers
                                    // get the response data, which may be the default value, and
                                    // the error is logged.
                                    _handler.UnlockFailed(result.ResponseData);
                                    _logger.LogMessage("Unable to Unlock Record: {0}", ex.Message);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs for each record that got past the handler lock, including shutdown
                        // and halt returns.
                        _handler.Unlock();
                    }
                }
            }
            finally
            {
                // Pairs with the successful TryEnter; passes that were refused return before
                // reaching this try block.
                Monitor.Exit(_replayLock);
            }
        }

        /// <summary>
        /// Inspect the OnlineResult we received from the previous transaction attempt, determine how long of a delay to allow before retrying.
        /// Based upon the transaction type of original request and the OnlineResult.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="nextReplayTime"></param>
        /// <param name="nextStatus"></param>
        internal void ProcessResponse(OnlineResult result, out DateTime? nextReplayTime, out SafResponseStatus nextStatus)
        {
            // Reject and Failure retry after their own minute timers, and NoResponse uses the
            // failure timer. Skip retries at once. Complete records the online success and clears
            // the retry time. Archived clears the retry time. Error retries only when
            // AllowErrorResultReplay is set. Any other value throws, and the caller turns that
            // into a NoResponse save.
            switch (result)
            {
                case OnlineResult.Reject:
                    nextStatus = SafResponseStatus.Rejected;
                    nextReplayTime = _timeConfig.UtcNow.AddMinutes(_configuration.RejectReplayTimer);
                    OnlineResponse?.Invoke(this, new OnlineResponseEventArgs(result));
                    break;
                case OnlineResult.Failure:
                    nextStatus = SafResponseStatus.Failed;
                    nextReplayTime = _timeConfig.UtcNow.AddMinutes(_configuration.FailureReplayTimer);
                    break;
                case OnlineResult.NoResponse:
                    nextStatus = SafResponseStatus.NoResponse;
                    nextReplayTime = _timeConfig.UtcNow.AddMinutes(_configuration.FailureReplayTimer);
                    break;
                case OnlineResult.Complete:
                    nextStatus = SafResponseStatus.Succeeded;
                    nextReplayTime = null;
                    // Stores the time of a successful online result; OfflineLimitTracker reads it
                    // back through GetLastNonOfflineDate.
                    _hermesDatabase.RecordOnlineSuccess();
                    OnlineResponse?.Invoke(this, new OnlineResponseEventArgs(result));
                    break;
                case OnlineResult.Error:
                    nextStatus = SafResponseStatus.Failed;
                    nextReplayTime = _configuration.AllowErrorResultReplay ? _timeConfig.UtcNow.AddMinutes(_configuration.FailureReplayTimer) : (DateTime?)null;
                    break;
                case OnlineResult.Skip:
                    nextStatus = SafResponseStatus.NoResponse;
                    nextReplayTime = _timeConfig.UtcNow;
                    break;
                case OnlineResult.Archived:
                    nextStatus = SafResponseStatus.Archive;
                    nextReplayTime = null;
                    break;
                default:
                    throw new ArgumentException("Invalid OnlineResult: " + result.ToString());
            }
        }

        /// <summary>
        /// Default time source, timer factory and first-delay generator used when none is supplied.
        /// </summary>
        private sealed class TimeConfig : ISfcDaemonTimeConfiguration
        {
            public DateTime UtcNow => DateTime.UtcNow;

            public Timer CreateTimer(TimerCallback callback, object state, int dueTime, int period) => new Timer(callback, state, dueTime, period);

            /// <summary>
            /// Returns a delay of at least one minute and less than one minute plus one replay
            /// period.
            /// </summary>
            public int GenerateDelay(int periodMs) => new Random().Next(60000, periodMs + 60000);
        }
    }
}
