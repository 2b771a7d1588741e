using System.Collections.Concurrent;

namespace melmelor
{
    /// <summary>
    /// A queue that purges from head member upon insertion
    /// </summary>
    public class FixedSizedQueue<T>
    {
        /// <summary>
        /// How big should this queue be?
        /// </summary>
        public int Limit { get; set; }
        /// <summary>
        /// ConcurrentQueue lets Enqueue run without the lock; only the trimming step is serialized.
        /// </summary>
        ConcurrentQueue<T> q = new ConcurrentQueue<T>();
        object lockObject = new object();

        /// <summary>
        /// Adds an object to the queue
        /// </summary>
        /// <param name="obj">The instance to enqueue</param>
        public void Enqueue(T obj)
        {
            // enqueue
            q.Enqueue(obj);

            // trim excess               
            lock (lockObject)
            {
                // TryDequeue also ends the loop if another thread empties the queue first. A Limit
                // of zero or below leaves the queue empty after every call.
                T overflow;
                while (q.Count > Limit && q.TryDequeue(out overflow)) ;

            }
        }
    }
}
