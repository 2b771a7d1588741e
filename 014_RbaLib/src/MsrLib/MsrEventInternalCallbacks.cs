using System;
using System.Linq;
using MsrLib.Logging;

namespace MsrLib
{
    /// <summary>
    /// Event callbacks are used between MsrManager and HardwareDriver to indicate that state changes associated 
    /// with the MSR session have occurred or are desired.  These callbacks are distinct from the MsrManager
    /// callback which gets called when the core state is updated (and will have its own threading issues).
    /// 
    /// Notably, Complete, Abort, and Interrupt are rigorously managed to ensure that each route through the 
    /// libraries has a synchronized end-of-life (exactly once, but not at the same time).  Since these callbacks 
    /// are commonly used to update the status of listening objects (such as configuring UI items), this 
    /// synchronization makes the state of these objects correct.
    /// 
    /// NET::CALLBACK THREADING NOTES
    /// These are internal callbacks, and are serialized.  Each one can only be called exactly once, including 
    /// between each other.  Calling these methods in a different thread will block until the main thread has gotten 
    /// through the processing the request.  Additionally, once this callback method has return, it is guaranteed
    /// that the main thread has finished processing the request.
    /// 
    /// Calling these methods from the main thread (e.g. on a callback recursively, or on the external callback)
    /// will blow up with an InvalidOperationException (see the Complete, Interrupt and Abort methods to see which
    /// transitions are allowed).
    /// 
    /// DON'T CALL THESE METHODS ON THE MSRMANAGER CALLBACK.  There is no guarantee that the event processing portion
    /// has finished processing when you get that callback, so these methods may or may not throw and in any case you'll
    /// be confusing what's happening.
    /// </summary>
    public class MsrEventInternalCallbacks : IMsrEventCallbacks
    {
        protected readonly IMsrLogger _logger;
        private readonly object _syncRoot = new object();
        protected readonly IMsrOperation _operation;

        /// <summary>
        /// Starts in Waiting. Complete and Aborted are terminal states. Interrupted can still move
        /// to either of them.
        /// </summary>
        protected MsrEventState _eventState = MsrEventState.Waiting;
        private readonly bool _canInterrupt;
        /// <summary>
        /// Records whether the most recent DoAbort came from RaceAborted. When set, Complete on an
        /// aborted event returns quietly instead of throwing.
        /// </summary>
        private bool _raceAborted = false;

        private OperationAbortCallback _abortCallback;

        /// <summary>
        /// Event processing has been completed.  No callbacks have been called yet.  (You'll
        /// get callbacks after this, but not once you're done handling this event.)
        /// 
        /// This callbacks follows "EventComplete" on the external callbacks object, but all
        /// state changes should have been made in the MsrManager.
        /// </summary>
        public Action<MsrEventInternalCallbacks> EventComplete;

        /// <summary>
        /// Opposite of IsAborted and IsComplete; usefull for finding out if a callback is expected
        /// to either become (IsComplete || IsAborted)
        /// </summary>
        public bool IsInProgress
        {
            get { return !IsCompleted; }
        }
        
        /// <summary>
        /// True if the callback has been completed or aborted (e.g. if the event complete callback has
        /// or would have returned).
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                lock (_syncRoot)
                {
                    return (_eventState == MsrEventState.Aborted || _eventState == MsrEventState.Complete);
                }
            }
        }

        public bool IsCompletedSuccessfully
        {
            get
            {
                lock (_syncRoot)
                {
                    return (_eventState == MsrEventState.Complete);
                }
            }
        }

        /// <summary>
        /// Use this to get or set the external callback to invoke in the case of a Default_Abort()
        /// </summary>
        public OperationAbortCallback AbortCallback
        {
            get
            {
                return _abortCallback;
            }
            set
            {
                _abortCallback = value;
            }
        }

        public IMsrOperation Operation
        {
            get { return _operation; }
        }

        /// <summary>
        /// When operation is null, no abort callback is set, so a non-race abort invokes a null
        /// delegate unless AbortCallback is assigned first.
        /// </summary>
        public MsrEventInternalCallbacks(IMsrOperation operation, IMsrLogger logger, bool canInterrupt)
        {
            _operation = operation;

            if (operation != null)
            {
                _abortCallback = operation.RequestAbort;
            }
            _canInterrupt = canInterrupt;
            _logger = logger;
        }

        public event Action<MsrEventInternalCallbacks> PostEventComplete;

        /// <summary>
        /// EventComplete always runs before PostEventComplete.
        /// </summary>
        protected void RaiseEventComplete()
        {
            this.OnEventComplete();
            this.OnPostEventComplete();
        }

        protected virtual void OnEventComplete()
        {
            var handler = EventComplete;
            if (handler != null)
                handler(this);
        }

        protected virtual void OnPostEventComplete()
        {
            var handler = PostEventComplete;
            if (handler != null)
                handler(this);
        }

        /// <summary>
        /// The operation-specific abort routine.  Compensating fixes for aborts should go here (and only here).  Do not 
        /// call back on Default_Abort() and do not set any state in the manager (the caller does this).
        /// </summary>
        protected virtual void AbortOperation(string message, bool raceAbort)
        {
            if (!raceAbort)
            {
                AbortCallback(message);
            }
        }

        protected delegate void Action();

        /// <summary>
        /// Aborts the event if it is still waiting.
        /// 
        /// NET::Not callable from the MsrEvent.* callbacks (nor recursively)
        /// 
        /// - Returns without doing anything if the event is no longer waiting
        /// 
        /// </summary>
        public virtual void DefaultAbort(string message)
        {
            // Locking before the Waiting check means the check and the Abort call happen
            // atomically against other threads. The lock is reentrant, so Abort can take it again.
            lock (this.SyncRoot)
            {
                if (this.EventState == MsrEventState.Waiting)
                {
                    Abort(message);
                }
                // Otherwise, the event is complete (or already aborted), do nothing
            }
        }

        /// <summary>
        /// Completes the event if it is still waiting.
        /// 
        /// NET::Not callable from the MsrEvent.* callbacks (nor recursively)
        /// 
        /// NET::Doesn't do anything if the event is already completed
        /// </summary>
        public void DefaultComplete()
        {
            lock (this.SyncRoot)
            {
                if (this.EventState == MsrEventState.Waiting)
                {
                    this.Complete();
                }
                // Otherwise, the event is aborted (or already complete) do nothing
            }
        }

        public object SyncRoot
        {
            get { return _syncRoot; }
        }
        
        /// <summary>
        /// True if the event can be interrupted back to an awaiting operation.
        /// </summary>
        public bool CanInterrupt
        {
            get { return _canInterrupt; }
        }
        
        /// <summary>
        /// The current state of the event
        /// </summary>
        public MsrEventState EventState
        {
            get { return _eventState; }
        }

        /// <summary>
        /// Runs a and then the completion handlers. If either throws, the state is rolled back, the
        /// event is aborted unless a was given (an abort already in progress), and the original
        /// exception is rethrown. An exception thrown during that abort is only logged.
        /// </summary>
        protected void TryRaiseEventComplete(Action a, MsrEventState rollbackState)
        {
            try
            {
                if (a != null)
                    a();
                this.RaiseEventComplete();
            }
            catch (Exception e)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Unhandled exception doing event-complete processing: {0}", e);
                // Rolling back to the previous state is what lets the Abort call below pass its
                // Waiting/Interrupted check.
                this._eventState = rollbackState;

                try
                {
                    if (a == null)
                        this.Abort("Internal library error");
                }
                catch (Exception e2)
                {
                    _logger.LogMessage(MsrLogLevel.Critical, "*** CRITICAL *** Double fault while doing event-complete processing: {0}", e2);
                }

                throw;
            }
        }

        //
        // DO NOT CHANGE THIS WITHOUT REVIEWING MsrEventResultCallbacks.SetResult
        //
        public virtual void Complete()
        {
            // A second Complete call is a no-op. Aborted is the only state that reaches the throw
            // below, unless that abort was a race abort.
            lock (this.SyncRoot)
            {
                if (EventState == MsrEventState.Complete)
                {
                    return;
                }

                MsrEventState rollbackState = this.EventState;
                if (rollbackState == MsrEventState.Interrupted || rollbackState == MsrEventState.Waiting)
                {
                    // The state is set before the handlers run, so any handler that reads
                    // EventState already sees Complete.
                    this._eventState = MsrEventState.Complete;
                    this.TryRaiseEventComplete(null, rollbackState);
                    /* DO NOT SET STATE */
                }
                else
                {
                    if (this._raceAborted)
                        return;
                    throw new InvalidOperationException("Complete() called on invalid event state " + EventState.ToString());
                }
            }
        }

        /// <summary>
        /// Indicate that the message flow has been interrupted (e.g. that there's another message about
        /// to be generated because of this message)  Some events can't interrupt, but the decision to
        /// allow them to interrupt is made externally.
        /// </summary>
        public virtual void Interrupt()
        {
            // This is checked before taking the lock because CanInterrupt is readonly.
            if (!CanInterrupt)
            {
                throw new NotSupportedException("This event cannot be used to interrupt the process flow.");
            }

            lock (this.SyncRoot)
            {
                if (_eventState == MsrEventState.Waiting)
                {
                    _eventState = MsrEventState.Interrupted;
                }
                else if (_eventState == MsrEventState.Interrupted)
                {
                    // Nothing to do: already interrupted
                }
                else
                {
                    throw new InvalidOperationException("Interrupt() called on invalid event state " + EventState.ToString());
                }
            }
        }

        public void Abort(string message)
        {
            DoAbort("Abort", message, false);
        }

        private void DoAbort(string method, string message, bool raceAbort)
        {
            lock (this.SyncRoot)
            {
                // This flag is set even when the event is already aborted, so a later race abort
                // changes how Complete reacts.
                this._raceAborted = raceAbort;
                if (EventState == MsrEventState.Aborted)
                {
                    return;

                }

                MsrEventState rollbackState = this.EventState;
                if (rollbackState == MsrEventState.Waiting || rollbackState == MsrEventState.Interrupted)
                {
                    // The state is set before AbortOperation and the handlers run. On failure,
                    // TryRaiseEventComplete restores rollbackState.
                    _eventState = MsrEventState.Aborted;
                    this.TryRaiseEventComplete(
                        () => { this.AbortOperation(message, raceAbort); },
                            rollbackState);
                    /* DO NOT SET STATE */
                }
                else
                {
                    throw new InvalidOperationException(method + "() called on invalid event state " + EventState.ToString());
                }
            }
        }

        /// <summary>
        /// Similar to <see cref="Abort(string)"/>, but intended to convey that we are aborting because 
        /// of an external abort that occurred after this event was set.
        /// 
        /// The callbacks object will be Aborted, but the actual operation will not be aborted,
        /// since the desired abort has already happened - what's set is what will cause this object
        /// to be aborted.
        /// 
        /// See <see cref="MsrManager.ProcessEvent"/>
        /// </summary>
        public virtual void RaceAborted()
        {
            DoAbort("RaceAborted", "pre-existing abort", true);
        }
    }
}
