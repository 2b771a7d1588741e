/*
 * TransactionEvent carries an event type, its data and an optional state target.
 * FlowEventManager<T> hands queued events out one at a time. Wait blocks on a ManualResetEventSlim
 * gate until an event is posted or events are disabled. It then moves the queue head into a single
 * current event, numbered by an incrementing sequence number. That event is returned by each Wait
 * until AcknowledgeEvent receives its number. Shared fields change under a lock on the gate, and a
 * reference count keeps the gate alive until Dispose and every in-flight Wait are done with it.
 */
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WelsaLor.TransFlow
{
    public class TransactionEvent
    {
        /// <summary>
        /// Only this constructor sets CollectedStateChangeTarget; the other leaves it null.
        /// </summary>
        [Obsolete]
        public TransactionEvent(TransactionEventType eventType, TransactionState? nextState, Events.TransactionEventData eventData)
        {
            EventType = eventType;
            EventData = eventData;
            this.CollectedStateChangeTarget = nextState;
        }

        public TransactionEvent(TransactionEventType eventType, Events.TransactionEventData eventData)
        {
            EventType = eventType;
            EventData = eventData;
        }

        public TransactionEventType EventType { get; set; }

        public TransactionState? CollectedStateChangeTarget { get; set; }

        public Events.TransactionEventData EventData { get; set; }
    }

    public class FlowEventManager<T>  : IDisposable where T : class
    {
        public const int ForceAcknowledge = -1; // To acknowledge any current event

        private bool _eventsEnabled;

        /// <summary>
        /// Starts set, so a Wait before EventsEnabled returns at once. EventsEnabled resets it only
        /// when nothing is queued or current.
        /// </summary>
        private readonly ManualResetEventSlim _eventReady = new ManualResetEventSlim(true);
        private Queue<T> _eventQueue { get;  } = new Queue<T>();
        /// <summary>
        /// The delivered event still awaiting acknowledgement. It is null when none is current.
        /// </summary>
        private T _lastEvent = null;
        /// <summary>
        /// Incremented only in LoadNextEvent. Constructed with 0, the first loaded event is
        /// numbered 1 and the next 2.
        /// </summary>
        private int _lastEventSeqnum;
        /// <summary>
        /// The initial reference belongs to the owner and is dropped by Dispose. Each Wait holds
        /// one more for its blocking call, and whichever release reaches zero disposes the gate.
        /// </summary>
        private int _refCount = 1;
        private bool _disposed;

        private object WaitSyncRoot { get { return _eventReady; } }

        public FlowEventManager(int eventSeqnumStart)
        {
            _lastEventSeqnum = eventSeqnumStart;
        }

        private T CurrentEvent { get { return _lastEvent; } }
        private int CurrentEventSeqnum { get { return _lastEventSeqnum; } }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException("FlowEventManager");
        }

        private void AddRef()
        {
            lock (WaitSyncRoot)
            {
                ThrowIfDisposed();
                _refCount++;
            }
        }

        private bool ReleaseAndCheckDisposed()
        {
            lock (WaitSyncRoot)
            {
                // Returns _disposed so a waiter woken by Dispose knows to skip loading an event.
                if (--_refCount == 0)
                    _eventReady.Dispose();
                return _disposed;
            }
        }

        public void Dispose()
        {
            lock (WaitSyncRoot)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    // Setting the gate before dropping the owner's reference wakes every blocked
                    // Wait. Those waiters then return true with a null event.
                    _eventReady.Set();
                    ReleaseAndCheckDisposed();
                }
            }
        }

        public T AcknowledgeEvent(int ackSeqNum)
        {
            lock (WaitSyncRoot)
            {
                // With current number 3, an ack of 2 returns null and leaves the event current. An
                // ack of 3, or ForceAcknowledge while an event is current, returns it and clears
                // it.
                if (ackSeqNum == _lastEventSeqnum || (ackSeqNum == ForceAcknowledge && _lastEvent != null))
                {
                    var result = _lastEvent;
                    _lastEvent = null;
                    if (_eventQueue.Count == 0 && _eventsEnabled)
                        _eventReady.Reset(); // If there are still events to report, then _eventReady remains set
                    return result;
                }
                else
                    return null;
            }
        }

        public bool PrepareForWait(int ackSeqNum, out T evt, out int seqnum)
        {
            // A matching ack clears the current event, and only Wait loads the next one. So this
            // returns false after a match and true with the same event after a mismatch.
            AcknowledgeEvent(ackSeqNum);
            return GetUnacknowledgedEvent(out evt, out seqnum);
        }

        public bool GetUnacknowledgedEvent(out T evt, out int seqnum)
        {
            lock (WaitSyncRoot)
            {
                if (_disposed)
                {
                    evt = null;
                    seqnum = 0;
                    return false;
                }
                evt = CurrentEvent;
                seqnum = CurrentEventSeqnum;
                return evt != null;
            }
        }

        public void SetEventsEnabled(bool enabled)
        {
            if (enabled)
                EventsEnabled();
            else
                EventsDisabled();
        }

        public void EventsEnabled()
        {
            _eventsEnabled = true;
            if (!IsEventQueued)
                _eventReady.Reset();
        }

        public void EventsDisabled()
		{
            _eventsEnabled = false;
            _eventReady.Set();
        }

        public bool AreEventsEnabled
        {
            get { return _eventsEnabled; }
        }

        private bool Wait(int timeout, CancellationToken cancelToken)
        {
            try
            {
                // A cancelled wait returns false, just like a timeout.
                return _eventReady.Wait(timeout, cancelToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is supposed to be a normal event
            }
            return false;
        }

        public bool IsEventQueued { get { return _lastEvent != null || _eventQueue.Count > 0; } }
        public bool IsNewEventQueued { get { return _eventQueue.Count > 0; } }

        private bool LoadNextEvent()
        {
            // An unacknowledged event is never replaced, so the sequence number advances only
            // after acknowledgement.
            if (_lastEvent != null)
                return true;

            if (_eventQueue.Count == 0)
                return false;

            _lastEvent = _eventQueue.Dequeue();
            _lastEventSeqnum++;
            return true;
        }

        private void PostEvent(T e)
        {
            if (e == null)
                throw new ArgumentNullException("e");
            lock (WaitSyncRoot)
            {
                _eventQueue.Enqueue(e);
                _eventReady.Set();
            }
        }

        public void PostNotificationEvent(T e)
        {
            PostEvent(e);
        }

        public void PostCallbackEvent(T e)
        {
            PostEvent(e);
            // Disabling events leaves the gate set, so later Waits return at once and keep
            // delivering events without blocking.
            this.EventsDisabled();
        }

        public void ReplacePendingEvent(T newEvent)
        {
            lock (WaitSyncRoot)
            {
                // Drops queued events only; an unacknowledged current event stays. PostEvent
                // re-enters the same lock on this thread.
                _eventQueue.Clear();
                PostEvent(newEvent);
            }
        }

        public void ClearPendingEvents()
        {
            lock (WaitSyncRoot)
            {
                _eventQueue.Clear();
                // The gate is reset only when no event is current, so a pending unacknowledged
                // event is still delivered.
                if (_lastEvent == null)
                    _eventReady.Reset();
            }
        }

        public bool Wait(int timeout, CancellationToken cancelToken, out T result, out int seqnum)
        {
            result = null;
            seqnum = 0;
            AddRef();
            bool eventReady;
            try
            {
                eventReady = Wait(timeout, cancelToken);
            }
            finally
            {
                if (ReleaseAndCheckDisposed())
                    eventReady = true;
            }
            // Returns false on timeout or cancellation. A Dispose during the wait yields true with
            // a null result and seqnum 0.
            if (!eventReady) // Wait time  expired
                return false;
            lock (WaitSyncRoot)
            {
                if (!_disposed)
                {
                    LoadNextEvent();
                    result = CurrentEvent;
                    seqnum = CurrentEventSeqnum;
                }
                return true;
            }
        }
    }
}
