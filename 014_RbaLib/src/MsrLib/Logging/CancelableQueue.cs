namespace MsrLib.Logging
{
    /// <summary>
    /// A queue that can be canceled. When canceled, remaining items in the queue can be processed.
    /// Any blocked threads are unblocked, as well as any threads that will subsequently
    /// invoke the blocking read (Dequeue) method.
    /// 
    /// NB: Null items are not allows in the queue.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class CancelableQueue<T> : BlockingQueue<T> where T : class
    {
        public CancelableQueue()
            : base()
        {
        }

        /// <summary>
        /// A null item is the cancel marker. _DoDequeue puts it back each time it is read, so every
        /// later reader also wakes and sees null.
        /// </summary>
        public void CancelWaiters()
        {
            Enqueue(null);
        }

        /// <summary>
        /// Null means either a timeout or cancellation, so callers can't tell the two apart.
        /// </summary>
        public T TryDequeue(int timeout)
        {
            T item;
            return TryDequeue(timeout, out item) ? item : null;
        }

        protected override T _DoDequeue()
        {
            var item = base._DoDequeue();
            if (item == null)
                Enqueue(null);
            return item;
        }
    }
}
