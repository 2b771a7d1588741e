/*
 * Replays queued events to the server on a timer. A pass runs after a random initial delay and
 * then every retry interval, or on demand through PumpProcessQueue. It purges old messages and
 * files, then sends messages from the head of the queue one at a time through SendEvent. A failed
 * send ends the pass after recording a retry or dead-lettering the message, so later messages wait
 * for the next pass. Dispose stops the timer, waits for any running pass, then disposes the queue.
 */
using System;
using System.Net;
using System.Threading;

namespace PellaRen.AssetManagement.Client.Queue {
    internal sealed class QueueReplayer : IDisposable {
        #region Constant(s)
        private const long NotDisposed = 0;
        private const long Disposed = 1;
        private const int QueueMinimumInitialDelayMinutes = 1;
        #endregion Constant(s)

        #region Private Member(s)
        /// <summary>
        /// Static, so a pass is skipped whenever any replayer in the process is already running
        /// one.
        /// </summary>
        private static readonly object QueueSyncRoot = new object();
        private readonly object _disposeLock;
        private readonly int _queueDueTime;
        private readonly int _queueRetryTimer;
        private readonly int _offlineReplayThrottleMs;
        private readonly int _messageRetryCount;
        private readonly IEcosystemEventMessageQueue _queue;
        private readonly IFileCache _cache;
        private readonly Timer _queueTimer;
        private long _disposeRequested;
        #endregion Private Member(s)

        #region Public Delegate(s)
        public delegate AssetManagementResponse SendEventDelegate(AmaMessage message);
        #endregion Public Delegate(s)

        #region Ctor
        /// <summary>
        /// QueueReplayer Constructor
        /// </summary>
        /// <param name="queue">Queue for event retrys</param>
        /// <param name="cache">Cache for files</param>
        public QueueReplayer(IEcosystemEventMessageQueue queue, IFileCache cache, SendEventDelegate sendEventDelegate) {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            SendEvent = sendEventDelegate ?? throw new ArgumentNullException(nameof(sendEventDelegate));
            AssetManagementSettings settings = AssetManagementSettings.GetSettings();
            // Random.Next(max) returns 0 to max−1 ms, and the one-minute floor only raises that
            // upper bound. For example, a configured 5 minutes gives 300000, so the first pass
            // runs 0 to 299999 ms after construction; a configured 0 gives up to 59999 ms.
            _queueDueTime = new Random().Next(Math.Max(QueueMinimumInitialDelayMinutes * 1000 * 60, settings.QueueMaximumInitialDelayMinutes * 1000 * 60));
            _queueRetryTimer = settings.QueueRetryMinutes * 1000 * 60;
            _offlineReplayThrottleMs = settings.QueueReplayThrottleMs;
            _messageRetryCount = settings.QueueMessageRetryCount;

            _disposeLock = new object();
            _disposeRequested = NotDisposed;

            // The timer starts at once, and its callbacks run on thread-pool threads.
            _queueTimer = new Timer(ProcessQueue, null, _queueDueTime, _queueRetryTimer);
        }
        #endregion Ctor

        #region Public Method(s)
        public SendEventDelegate SendEvent { get; internal set; }
        public bool Running { get; private set; }

        /// <summary>
        /// Returns immediately; the queued pass does nothing if another pass holds QueueSyncRoot.
        /// </summary>
        public void PumpProcessQueue() => ThreadPool.QueueUserWorkItem(ProcessQueue);

        private void ProcessQueue(object _) {
            bool lockTaken = false;
            try {
                // With no timeout TryEnter returns at once, and lockTaken tells the finally block
                // whether Exit is owed.
                Monitor.TryEnter(QueueSyncRoot, ref lockTaken);
                if (lockTaken) {
                    RunOfflineMessages();
                }
            }
            finally {
                if (lockTaken)
                    Monitor.Exit(QueueSyncRoot);
            }
        }

        #endregion Public Method(s)


        #region Private Method(s)
        /// <summary>
        /// Executes the process to run offline messages (i.e. loading the queue and replaying messages)
        /// </summary>
        private void RunOfflineMessages() {
            bool DisposeRequested() => Interlocked.Read(ref _disposeRequested) != NotDisposed;

            // The pass runs entirely under _disposeLock, so Dispose blocks here until it ends
            // before disposing the queue.
            lock (_disposeLock) {
                if (DisposeRequested())
                    return;

                Running = true;
                try {
                    _queue.PurgeOldMessages();
                    _cache.PurgeOldFiles();

                    // Peek does not remove the head; the success path removes it, which is what
                    // advances the loop. Checking for disposal on each iteration ends a long pass
                    // early.
                    for (AmaMessage message = _queue.Peek(); !DisposeRequested() && message != null; message = _queue.Peek()) {
                        AssetManagementResponse response = SendEvent(message);
                        // Only 200, 201 and 202 count as delivered.
                        if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created) {
                            // Event successful store the stuff
                            _queue.AddSuccessEvent(message);
                            _queue.Remove(message);
                        }
                        else if (message.RetryCount < _messageRetryCount) {
                            // With a limit of 3, a failing message at RetryCount 1 is raised to 2
                            // and the pass ends. Once it fails at RetryCount 3, it goes to the
                            // dead queue. With a limit of zero or less it is neither counted nor
                            // moved, and it stays at the head.
                            _queue.IncrementRetryCount(message);
                            return;
                        }
                        else {
                            // Don't retry events when _messageRetryCount <= zero
                            if (_messageRetryCount <= 0)
                                break;

                            // Message failed to send and we have retried enough, move it over to the DEAD Queue
                            _queue.MoveDeadMessage(message, response.StatusCode.ToString());
                            // Ending here leaves the rest of the queue for the next timer tick or
                            // pump.
                            return;
                        }

                        // The throttle applies only after a delivered message.
                        Thread.Sleep(_offlineReplayThrottleMs);
                    }
                }
                finally {
                    Running = false;
                }
            }
        }

        public void Dispose() {
            // Only the first call gets past the exchange. The same flag makes a running pass stop
            // at its next loop check.
            if (Interlocked.Exchange(ref _disposeRequested, Disposed) == Disposed)
                return;

            // Stopping the timer first prevents new passes from starting while the queue is
            // disposed.
            _queueTimer.Dispose();

            lock (_disposeLock) {
                // The cache is not disposed here.
                _queue.Dispose();
            }
        }
        #endregion Private Method(s)
    }
}
