namespace RbaLib.Upp
{
    using System;
    using MsrLib;
    using MsrLib.Logging;

    /// <summary>
    /// The dispatch thread of a UPP device: work posted with Invoke runs one item at a time, in
    /// order, on a pool thread. A caller may take the thread over with SeizeDispatchThread, or mark
    /// its own thread as the dispatch thread for the initialization sequence.
    /// </summary>
    internal sealed class UppMessageQueue : IDisposable
    {
        private readonly LogShim _logger;
        private readonly EventQueue<QueuedAction> _queue;
        private volatile bool _isDisposed;

        /// <summary>
        /// Raised when posted work throws; the queue stops running the items behind it until
        /// the next Invoke.
        /// </summary>
        public event EventHandler FatalReceiveError;

        public UppMessageQueue(LogShim logger)
        {
            _logger = logger ?? throw new ArgumentNullException("logger");
            _queue = new EventQueue<QueuedAction>(Dispatch, DispatchFailed);
        }

        /// <summary>Posts <paramref name="action"/> to the dispatch thread.</summary>
        public void Invoke(Action action)
        {
            Invoke(action, null);
        }

        /// <summary>
        /// Posts <paramref name="action"/> to the dispatch thread; <paramref name="description"/>
        /// names it in the log if it fails.
        /// </summary>
        public void Invoke(Action action, string description)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            if (_isDisposed)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Message queue disposed, dropping {0}", description ?? "posted work");
                return;
            }

            _queue.PostEvent(new QueuedAction(action, description));
        }

        /// <summary>
        /// Lets the calling thread act as the dispatch thread while the queue is idle; check
        /// IsLockAcquired and dispose the lock to give the thread back.
        /// </summary>
        public EventQueue.Lock SeizeDispatchThread()
        {
            return _queue.SeizeDispatchThread();
        }

        public void DangerousSetActiveThread()
        {
            _queue.DangerousSetActiveThread();
        }

        public void DangerousClearActiveThread()
        {
            _queue.DangerousClearActiveThread();
        }

        /// <summary>Throws when the caller is not on the dispatch thread.</summary>
        public void VerifyRunningFromDispatchThread()
        {
            if (!_queue.IsOnDispatchThread)
                throw new InvalidOperationException("UPP device call made outside of the dispatch thread");
        }

        public void Dispose()
        {
            _isDisposed = true;
            _queue.Clear();
        }

        private void Dispatch(QueuedAction item)
        {
            item.Action();
        }

        private void DispatchFailed(QueuedAction item, Exception ex, EventQueue<QueuedAction> queue)
        {
            _logger.LogMessage(MsrLogLevel.Error, "Error dispatching {0}: {1}", item.Description ?? "posted work", ex);

            FatalReceiveError?.Invoke(this, EventArgs.Empty);
        }

        private sealed class QueuedAction
        {
            public readonly Action Action;
            public readonly string Description;

            public QueuedAction(Action action, string description)
            {
                Action = action;
                Description = description;
            }
        }
    }
}
