/*
 * A thread-safe FIFO queue whose semaphore count tracks the number of queued items. Enqueue adds
 * an item under the lock and then releases one permit. Each dequeue first takes a permit, either
 * blocking or with a timeout, and only then removes an item. This order means the removal always
 * finds an item waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MsrLib.Logging
{
    internal class BlockingQueue<T>
    {
        private Queue<T> _queue = new Queue<T>();
        private Semaphore _sem = new Semaphore(0, Int32.MaxValue);
        protected readonly object _syncRoot;

        public BlockingQueue()
        {
            // The inner queue serves as the lock object, so subclasses that lock _syncRoot share
            // the same lock.
            _syncRoot = _queue;
        }

        protected virtual T _DoDequeue()
        {
            lock (_syncRoot)
                return _queue.Dequeue();
        }

        /// <summary>
        /// Blocking version of Dequeue.
        /// </summary>
        /// <returns></returns>
        public T Dequeue()
        {
            if (!_sem.WaitOne())
                throw new Exception("Impossible situation: WaitOne() returned false!");
            return _DoDequeue();
        }

        /// <summary>
        /// The timeout is in milliseconds, with 0 meaning do not wait and -1 meaning wait forever.
        /// On timeout this returns false and item stays default(T).
        /// </summary>
        public bool TryDequeue(int timeout, out T item)
        {
            item = default(T);
            if (!_sem.WaitOne(timeout))
                return false;
            item = _DoDequeue();
            return true;
        }

        /// <summary>
        /// Non-blocking version of Enqueue.
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(T item)
        {
            lock (_syncRoot)
                _queue.Enqueue(item);
            // The release comes after the item is in the queue, so a woken waiter can never find
            // the queue empty.
            _sem.Release();
        }
    }
}
