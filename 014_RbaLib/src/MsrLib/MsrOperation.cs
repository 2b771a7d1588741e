/*
 * Base state machine for a card-reader operation that device code drives by posting events. A
 * client consumes it through AsyncEvent alone or, when an Event handler is subscribed, by calling
 * Run to pump events on its own thread. Two stages advance from Setup toward Complete: the async
 * stage follows what the device side has posted, and the sync stage follows what Run has
 * delivered. Posting, pumping, aborting and disposal coordinate through eventSyncRoot and the
 * pending, progress and current event slots, with a ManualResetEvent telling Run that an event is
 * ready. Event must be subscribed before Begin, which creates that signal only in synchronous
 * mode.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
namespace MsrLib
{
    // MsrOperation -- public facing state machine
    internal abstract class MsrOperation : IMsrOperation, IDisposable, IMsrOperationInternal
    {
        #region Fields
        /// <summary>
        /// Reuses the logger directly when it is already a LogShim and wraps it otherwise; the
        /// logging helpers read its target.
        /// </summary>
        protected readonly LogShim _logShim;
        protected readonly IMsrDeviceInstance _deviceInstance;

        /// <summary>
        /// Follows what the device side has posted. It can reach Complete while the sync stage
        /// still waits for Run to deliver the final event.
        /// </summary>
        private MsrOperationStage _asyncStage = MsrOperationStage.Setup;
        /// <summary>
        /// Follows what Run has delivered. Begin moves it out of Setup, which is what _begun tests.
        /// </summary>
        private MsrOperationStage _syncStage = MsrOperationStage.Setup;

        private bool _disposed;

        private string _hardAbortMessage; // becomes non-null when Abort is called, and cleared when the operation is complete

        /// <summary>
        /// The completion handles are created lazily on first request and stay null until then. The
        /// event-waiting handle is created in Begin, and only in synchronous mode.
        /// </summary>
        private ManualResetEvent _asyncOperationCompleteSignal;
        private ManualResetEvent _operationCompleteSignal;
        private ManualResetEvent _eventWaitingSignal;

        /// <summary>
        /// The event the Event handler is currently processing. While it is non-null, newly posted
        /// events wait in _pendingEvent without raising the signal.
        /// </summary>
        private MsrEventInternalCallbacks _currentEvent;
        /// <summary>
        /// Holds at most one event posted before Begin; Begin replays it, and a later pre-Begin
        /// event replaces it.
        /// </summary>
        private MsrOperationEventFields _preBeginEvent;
        /// <summary>
        /// The next event for Run to deliver. A second non-progress event is merged into it through
        /// MergeEvents rather than queued.
        /// </summary>
        private MsrOperationEventFields _pendingEvent;
        /// <summary>
        /// Holds only the latest progress report. A newer one overwrites it, and any other posted
        /// event discards it.
        /// </summary>
        private MsrOperationEventFields _progressReportEvent;

        // protect against multiple calls to Run (responsibility of the caller code to not call Run until _eventWaitingSignal is set)
        private int _running;

        private object _tag;
        private string _reversalReasonCode;

        public abstract MsrOperationType OperationType { get; }
        protected abstract bool DoBegin();

        /// <summary>
        /// Guards the stage fields, event slots, abort message and signals. IMsrOperationInternal
        /// callers obtain it through EventSyncRoot.
        /// </summary>
        protected readonly object eventSyncRoot = new object();

        protected MsrOperation(MsrLib.Logging.IMsrLogger logger, IMsrDeviceInstance deviceInstance)
        {
            _logShim = logger as LogShim ?? new LogShim(logger);
            _deviceInstance = deviceInstance;
        }


        object IMsrOperationInternal.EventSyncRoot
        {
            get { return eventSyncRoot; }
        }
        #endregion

        #region Logging
        protected void LogMessage(MsrLib.Logging.MsrLogLevel level, string message)
        {
            // WillLog is checked first so that formatting is skipped at disabled levels.
            var target = _logShim._logTarget;
            if (target != null && target.WillLog(level))
                target.LogMessage(level, message);
        }

        protected void LogMessage(MsrLib.Logging.MsrLogLevel level, string format, params object[] args)
        {
            var target = _logShim._logTarget;
            if (target != null && target.WillLog(level))
                target.LogMessage(level, format, args);
        }
        #endregion

        #region Properties
        protected bool Begun { get { return _begun; } }
        protected MsrOperationStage AsyncStage { get { return _asyncStage; } }
        protected bool IsTeardownStarted { get { return _asyncStage >= MsrOperationStage.Teardown; } }

        private bool _begun { get { return _syncStage != MsrOperationStage.Setup; } }
        private bool _syncComplete { get { return _syncStage == MsrOperationStage.Complete; } }

        /// <summary>
        /// Gets a value indicating whether the operation has completed.
        /// </summary>
        public bool AsyncCompleted { get { return _asyncOperationComplete; } }

        /// <summary>
        /// Gets a value indicating whether the operation has completed, whether asynchronously or synchronously.
        /// </summary>
        public bool Completed { get { return AsyncOnly ? AsyncCompleted : _syncComplete; } }

        public string AbortMessage { get { return _hardAbortMessage; } }
        #endregion

        #region WaitHandle support
        /// <summary>
        /// Double-checked creation: the unlocked read covers the common case, and the locked
        /// re-check stops two threads creating two handles. The handle starts signalled if the
        /// operation already finished, so a late caller does not block.
        /// </summary>
        private WaitHandle GetAsyncOperationCompleteSignalImpl()
        {
            if (_asyncOperationCompleteSignal != null)
                return _asyncOperationCompleteSignal;

            lock (eventSyncRoot)
            {
                if (_asyncOperationCompleteSignal != null)
                    return _asyncOperationCompleteSignal;

                _asyncOperationCompleteSignal = new ManualResetEvent(_asyncOperationComplete);
            }
            return _asyncOperationCompleteSignal;
        }

        private WaitHandle GetOperationCompleteSignalImpl()
        {
            if (_operationCompleteSignal != null)
                return _operationCompleteSignal;

            lock (eventSyncRoot)
            {
                if (_operationCompleteSignal != null)
                    return _operationCompleteSignal;

                _operationCompleteSignal = new ManualResetEvent(_syncComplete);
            }
            return _operationCompleteSignal;
        }

        /// <summary>
        /// Gets a WaitHandle-derived object that becomes signalled when an asynchronous operation has completed.
        /// The returned object has the same lifetime as the `MsrOperation`.
        /// </summary>
        public WaitHandle AsyncOperationCompleteSignal { get { return GetAsyncOperationCompleteSignalImpl(); } }

        /// <summary>
        /// Gets a WaitHandle-derived object that becomes signalled when an operation has completed, regardless of
        /// whether it is performing in synchronous or asynchronous mode.
        /// The returned object has the same lifetime as the `MsrOperation`.
        /// </summary>
        public WaitHandle OperationCompleteSignal { get { return GetOperationCompleteSignalImpl(); } }

        /// <summary>
        /// Gets a WaitHandle-derived object that becomes signalled when  there is an event waiting in synchronous mode.
        /// An event is 'waiting' when the event is registered and can be processed via calls to MsrOperation.Run().
        /// </summary>
        public WaitHandle EventWaitingSignal { get { return _eventWaitingSignal; } }
        #endregion

        #region Lifetime
        /// <summary>
        /// Runs only once, under the lock. An unfinished operation is aborted first, and a pending
        /// event is handed to a pool-thread pump. The handles are then closed;
        /// SetAsyncOperationComplete, SetOperationComplete and SetSyncEventWaiting skip them once
        /// _disposed is set.
        /// </summary>
        public void Dispose()
        {
            lock (eventSyncRoot)
            {
                if (_disposed)
                    return;

                _disposed = true;

                if (!AsyncCompleted)
                {
                    Abort("Object disposed");
                    
                    // schedule a separate task to process any event that is pending
                    if (_pendingEvent != null)
                        ThreadPool.QueueUserWorkItem(DisposePendingEvent);
                }

                if (_asyncOperationCompleteSignal != null)
                    _asyncOperationCompleteSignal.Close();

                if (_operationCompleteSignal != null)
                    _operationCompleteSignal.Close();

                if (_eventWaitingSignal != null)
                    _eventWaitingSignal.Close();
            
                Dispose(true);
            }
        }

        /// <summary>
        /// Runs on a pool thread after Dispose. PumpSyncEvent sees _disposed, so the handler is not
        /// invoked, but the event's callbacks still get DefaultComplete.
        /// </summary>
        private void DisposePendingEvent(object unused)
        {
            PumpSyncEvent();
        }

        protected void Dispose(bool disposing)
        {
        }
        #endregion

#region Async operation completion
        private bool _asyncOperationComplete { get { return _asyncStage == MsrOperationStage.Complete; } }
        /// <summary>
        /// Synchronous mode depends on whether Event has a subscriber at each check, so adding or
        /// removing a handler mid-operation changes the path later events take.
        /// </summary>
        private bool AsyncOnly { get { return Event == null; } }

        protected virtual void OnAsyncOperationCompleted()
        {
        }

        /// <summary>
        /// Handlers are queued to the thread pool because this is reached from PostEventCore while
        /// eventSyncRoot is held, so client code never runs under that lock.
        /// </summary>
        private void RaiseAsyncOperationCompletedEvent()
        {
            var eh = AsyncOperationCompleted;
            if (eh != null)
                ThreadPool.QueueUserWorkItem(InvokeEventHandler, eh);
        }

        private void InvokeEventHandler(object _eh)
        {
            ((EventHandler) _eh).Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The stage is set first, so the hook and any waiter released by the handle already see
        /// Complete. With no Event handler nothing will pump, so the sync side completes here too.
        /// </summary>
        private void SetAsyncOperationComplete()
        {
            _asyncStage = MsrOperationStage.Complete;

            OnAsyncOperationCompleted();

            lock (eventSyncRoot)
            {
                if (!_disposed && _asyncOperationCompleteSignal != null)
                    _asyncOperationCompleteSignal.Set();
            }

            RaiseAsyncOperationCompletedEvent();

            if (AsyncOnly)
                SetOperationComplete();
        }

        private void SetOperationComplete()
        {
            _syncStage = MsrOperationStage.Complete;

            lock (eventSyncRoot)
            {
                if (!_disposed && _operationCompleteSignal != null)
                    _operationCompleteSignal.Set();
            }
        }

        private void SetSyncEventWaiting()
        {
            lock (eventSyncRoot)
            {
                if (!_disposed && _eventWaitingSignal != null)
                    _eventWaitingSignal.Set();
            }
        }
#endregion

        #region Event and callback handling
        /// <summary>
        /// Gives an event a default callback object when it has none. Observer events must arrive
        /// with their own callbacks, and posting one without callbacks throws
        /// InvalidOperationException.
        /// </summary>
        private void EnsureCallbackObject(MsrOperationEventFields f)
        {
            if (f.EventCallbacks == null)
            {
                switch (f.EventType)
                {
                    case MsrEventType.ObserverStep:
                    case MsrEventType.ObserverComplete:
                        throw new InvalidOperationException(string.Format(
                            "Cannot post async event {0} without an associated callback object", f.EventType.ToString()));
                }

                f.EventCallbacks = new MsrEventInternalCallbacks(this, _logShim, false);
            }
        }

        public virtual void PostAsyncEvent(MsrOperationEventFields f)
        {
            PostEventCore(f);
        }

        public virtual void PostProgressReport(MsrProgressReportStep step)
        {
            var f = new MsrOperationEventFields
            {
                EventType = MsrEventType.ProgressReport,
                Progress = step,
                NotificationType = MsrEventNotificationType.Informational,
            };

            PostEventCore(f);
        }

        /// <summary>
        /// Central posting path. After the callbacks and operation type are filled in, under the
        /// lock it: drops the event after disposal, after async completion, or when an abort
        /// suppresses it; parks it before Begin; converts teardown failures; applies the reversal
        /// code; advances the async stage; previews to AsyncEvent; and, in sync mode, queues the
        /// event for Run.
        /// </summary>
        private void PostEventCore(MsrOperationEventFields f)
        {
            EnsureCallbackObject(f);

            if (f.OperationType == MsrOperationType.Unknown)
                f.OperationType = OperationType;

            lock (eventSyncRoot)
            {
                if (_disposed)
                {
                    f.EventCallbacks.DefaultComplete();
                    return;
                }

                if (_asyncOperationComplete) // this can happen in certain race conditions
                    return;

                if (ShouldSuppress(f))
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "(SafeAbort) Suppressing '{0}' event raised after abort",
                        DescribeEvent(f));
                    return;
                }

                // Events posted before Begin are parked here, and Begin replays the last one
                // through this method.
                if (!_begun)
                {
                    _preBeginEvent = f;
                    return;
                }

                // Once teardown has started, a failure that does not complete the operation is
                // dropped. One that does complete it is re-typed as DeviceIdle and keeps its
                // completion flag.
                if (f.EventType == MsrEventType.OperationFailed && IsTeardownStarted)
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "Suppressing OperationFailed event raised during teardown, OperationComplete = {0}",
                        f.OperationComplete);
                    if (!f.OperationComplete)
                        return;
                    f.EventType = MsrEventType.DeviceIdle;
                }

                // A stored reversal code is cleared by any event without a result. Otherwise it is
                // copied onto result-bearing events that lack one, except progress reports.
                if (f.Result == MsrOperationResult.Unspecified)
                {
                    _reversalReasonCode = null;
                }
                else if (f.ReversalReasonCode == null && _reversalReasonCode != null && f.EventType != MsrEventType.ProgressReport)
                {
                    f.ReversalReasonCode = _reversalReasonCode;
                }

                // A completing event finishes the async side. Any other event with a result moves
                // the stage to Teardown and clears the abort message, so later events are no
                // longer suppressed and SoftAbortCore ignores further requests.
                if (f.OperationComplete)
                {
                    SetAsyncOperationComplete();
                }
                else if (f.Result != MsrOperationResult.Unspecified)
                {
                    _asyncStage = MsrOperationStage.Teardown;
                    ClearAbortFlag();
                }

                // AsyncEvent gets a preview of every accepted event in both modes, synchronously
                // under the lock. An exception from it is logged and does not stop queueing.
                var asyncHandler = AsyncEvent;
                if (asyncHandler != null)
                {
                    try
                    {
                        asyncHandler(this, MsrOperationEventArgs.CreatePreview(f));
                    }
                    catch (Exception ex)
                    {
                        LogMessage(MsrLib.Logging.MsrLogLevel.Error, "{0}: Unhandled exception during AsyncEvent ({2}) notification: {1}", 
                            GetType().Name, ex, f);
                    }
                }

                if (!AsyncOnly)
                {
                    // Only the newest progress report is kept.
                    if (f.EventType == MsrEventType.ProgressReport)
                    {
                        if (_progressReportEvent != null)
                            LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "Ovewriting pending progress event: {0}", _progressReportEvent.Progress);
                        _progressReportEvent = f;
                    }
                    else
                    {
                        // A non-progress event discards any waiting progress report.
                        if (_progressReportEvent != null)
                        {
                            LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "Clearing pending progress event: {0}", _progressReportEvent.Progress);
                            _progressReportEvent = null;
                        }

                        // Only one non-progress event can wait at a time. If MergeEvents returns
                        // false, the pending event is kept unchanged and a Critical message is
                        // logged.
                        if (_pendingEvent != null)
                        {
                            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Attempting to merge new event {0} onto pending event {1}",
                                DescribeEvent(f), DescribeEvent(_pendingEvent));
                            if (!MergeEvents(ref _pendingEvent, f))
                                LogMessage(MsrLib.Logging.MsrLogLevel.Critical, 
                                    "{0}: MergeEvents() was unable to combine pending event ({1}) with new event ({2}). The operation state may be problematic.", 
                                    GetType().Name, DescribeEvent(_pendingEvent), DescribeEvent(f));
                        }
                        else
                        {
                            _pendingEvent = f;
                        }
                    }

                    // While the handler is still processing an earlier event, the signal stays
                    // down. SetResponseReceived raises it once that event completes.
                    if (_currentEvent == null)
                        SetSyncEventWaiting();
                }
            }
        }

        protected static string DescribeEvent(MsrOperationEventFields f)
        {
            return f.EventType.ToString();
        }

        /// <summary>
        /// Combines a new event with one still waiting for Run, returning false when the two cannot
        /// be combined. A completing event after a result-bearing one only marks the waiting event
        /// complete, and a completing DeviceIdle does the same. A result-bearing event replaces a
        /// waiting ResponseRequired event. Example: a pending Aborted failure followed by a
        /// completing error keeps the Aborted event, now marked complete.
        /// </summary>
        protected virtual bool MergeEvents(ref MsrOperationEventFields originalEvent, MsrOperationEventFields newEvent)
        {
            if (newEvent.OperationComplete && originalEvent.Result != MsrOperationResult.Unspecified)
            {
                // Example behavior of exchanging two events:
                // We ask tech to do something. Tech starts emitting events and we notify the app.
                // While tech is performing its job, user calls Abort(). Since tech hasn't responded to us quite yet,
                // we emit an 'OperationFailed' event saying the operation was aborted.
                // Then, _after_ we send that notification, the tech finishes, gets an error, and sends a notification
                // saying it was aborted.
                // When this happens, we just merge the new event into the abort event.

                originalEvent.OperationComplete = true;
                return true;
            }

            if (newEvent.OperationComplete && newEvent.EventType == MsrEventType.DeviceIdle)
            {
                originalEvent.OperationComplete = true;
                return true;
            }

            if (originalEvent.NotificationType == MsrEventNotificationType.ResponseRequired &&
                newEvent.Result != MsrOperationResult.Unspecified)
            {
                originalEvent = newEvent;
                return true;
            }

            return false;
        }

        public event EventHandler AsyncOperationCompleted;

        /// <summary>
        /// Always posts a completing event. During teardown it is an informational DeviceRemoved;
        /// before teardown it is an OperationFailed with result DeviceRemoved. The nested lock in
        /// PostEventCore re-enters, because Monitor locks are reentrant.
        /// </summary>
        public virtual void DeviceRemoved()
        {
            lock (eventSyncRoot)
            {
                var f = new MsrOperationEventFields();

                if (IsTeardownStarted)
                {
                    f.EventType = MsrEventType.DeviceRemoved;
                    f.NotificationType = MsrEventNotificationType.Informational;
                }
                else
                {
                    f.EventType = MsrEventType.OperationFailed;
                    f.Result = MsrOperationResult.DeviceRemoved;
                    f.NotificationType = MsrEventNotificationType.OneWay;
                }

                f.OperationType = OperationType;
                f.OperationComplete = true;
                PostAsyncEvent(f);
            }
        }

        public IMsrDeviceInstance DeviceInstance { get { return _deviceInstance; } }
#endregion
        #region Running an operation (thread pool or sync mode)
        private bool WasAbortCalled { get { return _hardAbortMessage != null; } }

        private void ClearAbortFlag()
        {
            _hardAbortMessage = null;
        }

        /// <summary>
        /// Only the first abort message is kept, and a null message is stored as "Aborted" so that
        /// WasAbortCalled still becomes true. Returns false if a message is already set.
        /// </summary>
        private bool SetAbortCalled(string message)
        {
            if (_hardAbortMessage != null)
                return false;

            _hardAbortMessage = message ?? "Aborted";
            return true;
        }

        /// <summary>
        /// Performs synchronous operation dispatch. The `Event` handler must be set; otherwise
        /// an InvalidOperationException is thrown.
        ///
        /// If operation is complete (either because of an error or because the operation has finished),
        /// the method will return without waiting.
        /// </summary>
        /// <param name="cancel">
        /// Processing is canceled when this object becomes signalled. If this parameter is `null`, no
        /// explicit cancellation is requested.
        /// </param>
        /// <param name="timeout">
        /// If no event is raised before the cancellation token and this time has elapsed, the Run
        /// method returns with a result of `RunResult.Timeout`.
        /// </param>
        /// <returns>
        /// A `MsrOperationRunResult` structure describes the outcome of the method call.
        /// </returns>
        public MsrOperationRunResult Run(WaitHandle cancel, int timeout, bool runToCompletion)
        {
            // Checks run in order: disposal, mode, then stage. A completed operation returns
            // Complete at once, and calling before Begin throws. Each loop waits for the signal
            // and pumps one event. It stops on completion, on the first event unless
            // runToCompletion is set, on cancel, or on timeout.
            if (_disposed)
                throw new ObjectDisposedException("MsrOperation");

            if (AsyncOnly)
                throw new InvalidOperationException("Operation is not running in synchronous mode ('Event' handler not set)");

            switch (_syncStage)
            {
            case MsrOperationStage.Running:
            case MsrOperationStage.Teardown:
                break;
            case MsrOperationStage.Setup:
                throw new InvalidOperationException("Begin() has not yet been called");
            case MsrOperationStage.Complete:
                return MsrOperationRunResult.Complete;
            }

            // CompareExchange admits one caller at a time. A concurrent second caller ends the
            // critical region it opened and throws, leaving _running held by the first caller. The
            // finally block releases it on every exit path.
            Thread.BeginCriticalRegion();
            int result = Interlocked.CompareExchange(ref _running, 1, 0);
            if (result != 0)
            {
                Thread.EndCriticalRegion();
                Trace.Assert(result == 0, "Multiple threads calling into Run() at the same time");
                throw new Exception("Multiple threads calling into Run() at the same time");
            }

            MsrOperationRunResult rv;
            try
            {
                for (;;)
                {
                    if (cancel != null)
                    {
                        // WaitAny returns the lowest signalled index, so cancellation wins when it
                        // and an event are both signalled. The timeout applies to each wait, not
                        // to the whole call.
                        int signalled = WaitHandle.WaitAny(new WaitHandle[] { cancel, _eventWaitingSignal }, timeout);
                        if (signalled == 0)
                        {
                            rv = MsrOperationRunResult.CancelSignaled;
                            break;
                        }

                        if (signalled == WaitHandle.WaitTimeout)
                        {
                            rv = MsrOperationRunResult.Timeout;
                            break;
                        }
                    }
                    else if (!_eventWaitingSignal.WaitOne(timeout))
                    {
                        rv = MsrOperationRunResult.Timeout;
                        break;
                    }

                    // A false result means nothing was pending, so the loop goes back to waiting
                    // without counting it as processed.
                    if (PumpSyncEvent())
                    {
                        if (_syncComplete)
                        {
                            rv = MsrOperationRunResult.Complete;
                            break;
                        }

                        if (!runToCompletion)
                        {
                            rv = MsrOperationRunResult.EventProcessed;
                            break;
                        }
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
                Thread.EndCriticalRegion();
            }
            return rv;
        }

        /// <summary>
        /// After an abort, an event is dropped only if its callbacks report CanInterrupt; events
        /// that cannot be interrupted are still delivered.
        /// </summary>
        protected bool ShouldSuppress(MsrOperationEventFields f)
        {
            return WasAbortCalled && ShouldSuppressIfAborted(f);
        }

        private bool ShouldSuppressIfAborted(MsrOperationEventFields f)
        {
            return f.EventCallbacks.CanInterrupt;
        }

        /// <summary>
        /// If the event waiting for Run can be interrupted, it is removed from the queue, the
        /// signal is lowered, and its callbacks are aborted with the message. The abort then
        /// travels through that event instead of AbortCore.
        /// </summary>
        private bool AbortViaPendingEvent(string message)
        {
            lock (eventSyncRoot)
            {
                var f = _pendingEvent;

                if (f != null && ShouldSuppressIfAborted(f))
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "(SafeAbort) Aborting via pending event '{0}'",
                        DescribeEvent(f));
                    _pendingEvent = null;
                    _eventWaitingSignal.Reset();
                    f.EventCallbacks.Abort(message);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Takes one event under the lock, preferring a real pending event over a progress report,
        /// marks it current and hooks its completion. It then calls the handler outside the lock,
        /// so the handler can call back into the operation. DefaultComplete follows the handler,
        /// while an exception aborts the event's callbacks instead.
        /// </summary>
        private bool PumpSyncEvent()
        {
            MsrOperationEventFields f;
            MsrEventInternalCallbacks callbacks;
            EventHandler<MsrOperationEventArgs> handler = Event;
            bool suppress;

            lock (eventSyncRoot)
            {
                f = _pendingEvent;
                _pendingEvent = null;
                // Skipped after Dispose, because the handle has been closed.
                if (!_disposed)
                    _eventWaitingSignal.Reset();

                if (f == null)
                {
                    f = _progressReportEvent;
                    _progressReportEvent = null;
                }

                if (f == null)
                {
                    if (!WasAbortCalled)
                        LogMessage(MsrLib.Logging.MsrLogLevel.Critical, "MsrOperation.PumpSyncEvent(): No event was pending?!?");
                    return false;
                }

                callbacks = f.EventCallbacks;
                // The first delivered result moves the sync side into Teardown, and from then on
                // an abort no longer suppresses deliveries.
                if (f.Result != MsrOperationResult.Unspecified && _syncStage == MsrOperationStage.Running)
                    _syncStage = MsrOperationStage.Teardown;

                suppress = _disposed;
                // A disposed operation never invokes the handler. After an abort, interruptible
                // events are also skipped while the sync side is still Running.
                if (WasAbortCalled && _syncStage == MsrOperationStage.Running && ShouldSuppressIfAborted(f))
                    suppress = true;

                // When this event's callbacks complete, _currentEvent is cleared and the signal is
                // raised again if another event arrived in the meantime.
                callbacks.PostEventComplete += _currentEvent_PostEventComplete;

                _currentEvent = callbacks;
            }

            if (handler != null) // should always be true for sync, since we checked above
            {
                try
                {
                    if (!suppress)
                        handler(this, MsrOperationEventArgs.Create(f));
                    callbacks.DefaultComplete();
                }
                catch (Exception ex)
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Error,
                        "MsrOperation: Unhandled exception during Event ({1}) notification: {0}", ex, f);
                    callbacks.DefaultAbort("Unhandled exception in event handler");
                }
            }
            else if (f.NotificationType == MsrEventNotificationType.ResponseRequired)
            {
                // this condition shouldn't happen, but is possible if the user changes the Event property
                // in the middle of processing...
                if (f.OperationComplete)
                    LogMessage(MsrLib.Logging.MsrLogLevel.Critical,
                        "MsrOperation.PumpSyncEvent(): Event {0} is flagged as both ResponseRequired and OperationComplete!",
                        f.OperationComplete);

                // Without a handler, a ResponseRequired event is aborted through DefaultAbort;
                // other event types get no callback call here.
                callbacks.DefaultAbort("No event handler to process " + f.EventType.ToString() + " event!");
            }

            // This runs after the handler returns, so Run sees _syncComplete only once the final
            // event has been delivered.
            if (f.OperationComplete)
                SetOperationComplete();

            return true;
        }


        private void _currentEvent_PostEventComplete(MsrEventInternalCallbacks obj)
        {
            // Signal that we processed the event. (Safe to call recursively)
            SetResponseReceived();
        }
        #endregion

        #region Events
        public event EventHandler<MsrOperationEventArgs> AsyncEvent;
        public event EventHandler<MsrOperationEventArgs> Event;
#endregion

        public object Tag { get { return _tag; } set { _tag = value; } }

        /// <summary>
        /// An operation must be started by a call to `Begin` before an event can be processed or any of the status
        /// properties can be examined.
        /// </summary>
        public virtual void Begin()
        {
            // Order matters: both stages move to Running and the sync signal exists before the
            // parked pre-Begin event is replayed, so PostEventCore queues it normally. If the
            // replay completes the operation, DoBegin is skipped.
            lock (eventSyncRoot)
            {
                if (_disposed)
                    throw new ObjectDisposedException("MsrOperation");

                if (_begun)
                    throw new InvalidOperationException("Begin() already called");

                if (_asyncStage == MsrOperationStage.Setup)
                    _asyncStage = MsrOperationStage.Running;
                
                _syncStage = MsrOperationStage.Running;

                // The signal is created only when Event is already subscribed at this point.
                if (!AsyncOnly)
                    _eventWaitingSignal = new ManualResetEvent(false);

                var f = _preBeginEvent;
                if (f != null)
                {
                    _preBeginEvent = null;
                    PostEventCore(f);
                }

                if (!AsyncCompleted)
                {
                    bool succeeded;
                    try
                    {
                        succeeded = DoBegin();
                    }
                    catch (Exception ex)
                    {
                        succeeded = false;
                        LogMessage(MsrLib.Logging.MsrLogLevel.Error,
                            "Exception thrown while starting operation: {0}", ex);
                    }

                    // A false return or an exception from DoBegin becomes a completing DriverError
                    // failure, posted through the normal event path.
                    if (!succeeded)
                        FailOperation(MsrOperationResult.DriverError, true, "Unable to begin operation");
                }
            }
        }
        #region Teardown
        /// <summary>
        /// Called when the current event's callbacks finish. Clears the in-flight slot and, if
        /// another event queued up while the handler ran, raises the signal that PostEventCore held
        /// back.
        /// </summary>
        private void SetResponseReceived()
        {
            lock (eventSyncRoot)
            {
                LogMessage(MsrLib.Logging.MsrLogLevel.Debug4,
                    "[v2.1] SetResponseReceived(): currentEvent = {0}, pendingEvent = {1}",
                    _currentEvent == null ? "null" : _currentEvent.ToString(),
                    _pendingEvent == null ? "null" : _pendingEvent.EventType.ToString()
                );

                if (_currentEvent != null)
                {
                    _currentEvent = null;
                    if (_pendingEvent != null)
                        SetSyncEventWaiting();
                }
            }
        }
        #endregion
        #region Aborting
        /// <summary>
        /// Snapshots _currentEvent under the operation lock, then locks the event's own SyncRoot to
        /// read its state. Returns true when the event was already aborted or has just been
        /// aborted. Returns false when no event is in flight or it has completed, so Abort falls
        /// back to SoftAbortCore.
        /// </summary>
        private bool TryAbortCurrentEvent(string message)
        {
            MsrEventInternalCallbacks ev;

            lock (eventSyncRoot)
            {
                ev = _currentEvent;
            }

            if (ev != null)
            {
                lock (ev.SyncRoot)
                {
                    var state = ev.EventState;

                    if (state == MsrEventState.Aborted)
                    {
                        LogMessage(MsrLib.Logging.MsrLogLevel.Warning,
                            "Ignoring redundant Abort call (in-progress event is already aborted)");
                        return true;
                        
                    }
                    else if (state != MsrEventState.Complete)
                    {
                        ev.Abort(message);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Hard abort: interrupting the event currently being handled is enough on its own. Only
        /// when there is no such event does it take the soft path used by RequestAbort.
        /// </summary>
        public void Abort(string message)
        {
            if (message == null)
                message = "Abort() called";

            if (TryAbortCurrentEvent(message))
            {
                LogMessage(MsrLib.Logging.MsrLogLevel.Debug1,
                    "(SafeAbort) Abort() completed by aborting in-progress event");
                return;
            }

            SoftAbortCore(message);
        }

        /// <summary>
        /// Never aborts the in-flight event; it goes straight to the soft path.
        /// </summary>
        public void RequestAbort(string message)
        {
            if (message == null)
                message = "RequestAbort() called";

            SoftAbortCore(message);
        }

        /// <summary>
        /// Ignored during teardown or when an abort message is already recorded. Before Begin it
        /// fails the operation through PreBeginAbortCore. Otherwise it prefers aborting an
        /// interruptible queued event and falls back to the subclass's AbortCore, which runs after
        /// the lock is released.
        /// </summary>
        private void SoftAbortCore(string message)
        {
            lock (eventSyncRoot)
            {
                if (IsTeardownStarted)
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "(SafeAbort) Ignoring abort request during teardown");
                    return;
                }

                if (!SetAbortCalled(message))
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "(SafeAbort) Ignoring abort call when abort already in progress");
                    return;
                }

                if (!_begun)
                {
                    PreBeginAbortCore(message);
                    return;
                }

                if (AbortViaPendingEvent(message))
                    return;
            }

            AbortCore(message);
        }

        protected abstract void AbortCore(string message);
#endregion

        /// <summary>
        /// The default posts a completing Aborted failure through the normal posting path.
        /// </summary>
        protected virtual void PreBeginAbortCore(string message)
        {
            // this operation never ran
            FailOperation(MsrOperationResult.Aborted, true, message);
        }

        /// <summary>
        /// Stores the code for result events posted later, and also stamps it on the event already
        /// waiting for Run, if there is one.
        /// </summary>
        protected void SetReversalNeeded(string reasonCode)
        {
            lock (eventSyncRoot)
            {
                _reversalReasonCode = reasonCode;
                if (_pendingEvent != null)
                    _pendingEvent.ReversalReasonCode = reasonCode;
            }
        }

        #region FailOperation
        public MsrOperationDeviceData GetDeviceData()
        {
            return new MsrOperationDeviceData(this);
        }

        public void FailOperation(MsrOperationResult result, bool markCompleted, string errorMessage)
        {
            MsrOperationEventFields f = new MsrOperationEventFields();
            FailOperation(f, result, markCompleted, errorMessage);
        }

        /// <summary>
        /// Builds a OneWay failure, defaulting the event type to OperationFailed and the operation
        /// type to this operation's, then posts it. markCompleted decides whether the failure ends
        /// the operation.
        /// </summary>
        public void FailOperation(MsrOperationEventFields f, MsrOperationResult result, bool markCompleted, string errorMessage)
        {
            if (f.OperationType == MsrOperationType.Unknown)
                f.OperationType = OperationType;

            if (f.EventType == MsrEventType.Unknown)
                f.EventType = MsrEventType.OperationFailed;

            f.Result = result;
            f.OperationComplete = markCompleted;
            f.ErrorMessage = errorMessage;
            f.NotificationType = MsrEventNotificationType.OneWay;

            PostAsyncEvent(f);
        }
#endregion  // FailOperation
    }
}
