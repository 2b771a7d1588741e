/*
 * Delivers posted events of type T one at a time, in the order they were posted, on thread-pool
 * threads through a dispatch callback. PostEvent enqueues under the lock on the queue and starts a
 * worker only while the base _threadRunning flag is false. The worker dequeues and dispatches
 * until the queue is empty. SeizeDispatchThread lets a caller take the same exclusive role while
 * the queue is idle. Disposing the returned Lock calls ResumeQueue, which restarts dispatch for
 * anything posted in the meantime. A callback exception goes to the failure callback and ends the
 * current loop.
 */
using System;

namespace MsrLib {
    internal sealed class EventQueue<T> : EventQueue
    {
        private readonly EventDispatchCallback DispatchEvent;
        private readonly EventDispatchFailedCallback DispatchFailed;
        private System.Collections.Generic.Queue<T> _queue = new System.Collections.Generic.Queue<T>();

        public EventQueue(EventDispatchCallback dispatchCallback, EventDispatchFailedCallback dispatchFailedCallback)
        {
            if (dispatchCallback == null)
                throw new ArgumentNullException("dispatchCallback");
            if (dispatchFailedCallback == null)
                throw new ArgumentNullException("dispatchFailedCallback");

            DispatchEvent = dispatchCallback;
            DispatchFailed = dispatchFailedCallback;
        }

        /// <summary>
        /// Grants the dispatch role only when no worker runs and nothing is queued, and marks the
        /// caller's thread active. A repeated call from the thread that already dispatches or holds
        /// the role gets an AlreadyOnThread lock, whose Dispose does nothing. Any other caller gets
        /// the shared failed lock.
        /// </summary>
        public Lock SeizeDispatchThread()
        {
            lock (_queue)
            {
                if (!_threadRunning && _queue.Count <= 0)
                {
                    Lock result = new Lock (this, LockState_Acquired);

                    _threadRunning = true;
                    SetActiveThread();

                    return result;
                }

                if (IsRunningOnDispatchThread())
                    return new Lock (this, LockState_AlreadyOnThread);
                
                return CreateFailedLock();
            }
        }

        /// <summary>
        /// Runs from Lock.Dispose for an acquired lock. It hands pending events to a fresh pool
        /// worker, leaving _threadRunning true, or clears the flag so that the next PostEvent
        /// starts a worker.
        /// </summary>
        protected sealed override void ResumeQueue()
        {
            lock (_queue)
            {
                ClearActiveThread();
                if (_queue.Count > 0)
                    System.Threading.ThreadPool.QueueUserWorkItem (DispatchEvents); // still have messages, dispatch them
                else
                    _threadRunning = false;
            }
        }

        public void PostEvent(T evt)
        {
            lock (_queue)
            {
                _queue.Enqueue (evt);
                // The flag is set under the same lock as the enqueue, so two concurrent posts
                // start one worker between them rather than one each.
                if (_threadRunning == false)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem (DispatchEvents);
                    _threadRunning = true;
                }
            }
        }

        private void DispatchEvents(object unused)
        {
            T current_event;
            for (;;)
            {
                // Only the dequeue runs under the lock; the callback runs outside it, so other
                // threads can keep posting while a handler runs.
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _threadRunning = false;
                        return;
                    }

                    current_event = _queue.Dequeue();
                }

                try
                {
                    // Marking this thread active makes a SeizeDispatchThread call from inside the
                    // handler return AlreadyOnThread instead of the failed lock.
                    SetActiveThread();
                    DispatchEvent (current_event);
                }
                catch (Exception ex)
                {
                    // The failure callback receives the queue itself. Events still queued stay
                    // there until a later PostEvent or ResumeQueue starts a worker.
                    DispatchFailed (current_event, ex, this);
                    break; // exit this dispatch loop
                }
                finally
                {
                    ClearActiveThread();
                }
            }

            _threadRunning = false;
            return;
        }

        /// <summary>
        /// Drops only pending events; an event that a running loop has already dequeued is still
        /// delivered.
        /// </summary>
        public void Clear()
        {
            lock (_queue)
                _queue.Clear();
        }

        public delegate void EventDispatchCallback(T evt);
        public delegate void EventDispatchFailedCallback(T evt, Exception ex, EventQueue<T> queue);
    }
}
