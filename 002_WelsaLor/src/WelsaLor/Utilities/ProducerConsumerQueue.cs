/*
 * Runs an abstract per-item handler on one dedicated high-priority consumer thread, which the
 * constructor starts. Producers add items to a shared queue under its lock and pulse the consumer.
 * The consumer moves everything waiting into a private batch queue and processes it outside the
 * lock, so producers can keep adding while a batch runs. Once shutdown begins, new items are
 * handled synchronously on the producer's own thread.
 */
namespace WelsaLor.Utilities
{
    using System;
    using System.Threading;
    using System.Collections.Generic;

    public abstract class ProducerConsumerQueue<T> : IDisposable
    {
        private Queue<T> theQueue = new Queue<T>();
        private Queue<T> myQueue = new Queue<T>();
        private System.Threading.Thread consumer;
        private bool terminating;
        public int maxQueueDepth { get; set; } // -1 means infinite

        public void QueueWorkItem(T item)
        {
            // With a non-negative limit, a producer that finds the consumer's current batch larger
            // than the limit sleeps one second, once, before enqueuing; -1 skips this.
            if (maxQueueDepth >= 0 && myQueue.Count > maxQueueDepth)
			{
				// Wait for queue length to drop
				System.Threading.Thread.Sleep(1000);
			}
            lock (theQueue)
            {
                if (terminating)
                {
                    ProcessWorkItem(item);
                }
                else
                {
                    theQueue.Enqueue(item);
                    Monitor.Pulse(theQueue);
                }
            }
        }

        protected abstract void ProcessWorkItem(T item);

        public ProducerConsumerQueue()
        {
            this.consumer = new System.Threading.Thread(this.EntryPoint);
            this.consumer.Priority = System.Threading.ThreadPriority.Highest;
            this.consumer.Start();
            this.maxQueueDepth = -1;
        }

        public virtual void PrepareForShutdown()
        {
            if (this.consumer != null)
            {
                lock (theQueue)
                {
                    // Setting the flag and pulsing under the lock wakes a waiting consumer. Join
                    // then blocks until the consumer loop exits, and clearing the field makes
                    // later calls do nothing.
                    terminating = true;
                    Monitor.Pulse(theQueue);
                }
                this.consumer.Join();
                this.consumer = null;
            }
        }


        private void EntryPoint()
        {
            while (!terminating)
            {
                lock (theQueue)
                {
                    // Wait until someone calls QueueWorkItem()
                    while (theQueue.Count == 0 && !terminating)
                    {
                        Monitor.Wait(theQueue);
                    }

                    // Move all entries from theQueue to myQueue
                    // For better performance, we want to add to theQueue while processing myQueue.
                    while (theQueue.Count > 0)
                    {
                        myQueue.Enqueue(theQueue.Dequeue());
                    }
                }

                // Process the items:
                while (myQueue.Count > 0)
                {
                    ProcessWorkItem(myQueue.Dequeue());
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            PrepareForShutdown();
        }

        #endregion
    }
}
