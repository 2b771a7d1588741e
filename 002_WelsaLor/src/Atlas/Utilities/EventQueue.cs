using System;
using System.Collections.Generic;
using System.Threading;

namespace Atlas.Utilities
{
    /// <summary>
    /// Runs posted events of type T in FIFO order, one at a time, on thread-pool threads.
    /// </summary>
    public sealed class EventQueue<T>
    {
        private readonly EventDispatchCallback DispatchEvent;
        private readonly EventDispatchFailedCallback DispatchFailed;
        private readonly Queue<T> _queue = new Queue<T>();
        private bool _threadRunning;

        public EventQueue(EventDispatchCallback dispatchCallback, EventDispatchFailedCallback dispatchFailedCallback)
        {
            if (dispatchCallback == null)
                throw new ArgumentNullException("dispatchCallback");
            if (dispatchFailedCallback == null)
                throw new ArgumentNullException("dispatchFailedCallback");

            DispatchEvent = dispatchCallback;
            DispatchFailed = dispatchFailedCallback;
        }

        public void PostEvent(T evt)
        {
            lock (_queue)
            {
                _queue.Enqueue(evt);
                // Only one dispatcher runs at a time; events posted meanwhile are picked up by its loop.
                if (!_threadRunning)
                {
                    _threadRunning = true;
                    ThreadPool.QueueUserWorkItem(DispatchEvents);
                }
            }
        }

        private void DispatchEvents(object unused)
        {
            for (;;)
            {
                T current;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _threadRunning = false;
                        return;
                    }
                    current = _queue.Dequeue();
                }

                try
                {
                    DispatchEvent(current);
                }
                catch (Exception ex)
                {
                    // After a failure the loop stops; events still queued wait for the next PostEvent.
                    lock (_queue)
                        _threadRunning = false;
                    DispatchFailed(current, ex, this);
                    return;
                }
            }
        }

        public delegate void EventDispatchCallback(T evt);
        public delegate void EventDispatchFailedCallback(T evt, Exception ex, EventQueue<T> queue);
    }
}
