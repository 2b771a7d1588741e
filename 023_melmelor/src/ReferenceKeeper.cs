/*
 * Shares one value per key among several users. Attach creates the value through the supplied
 * factory on first use and otherwise raises a count, while Detach lowers the count and drops the
 * entry when it would reach zero. A Mutex guards the dictionary in both calls. Dropped values go
 * into a FixedSizedQueue capped at 100, which discards the oldest once full.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace melmelor
{
    /// <summary>
    /// Saves a value based on a key to be available to multiple references in time. Keeps a reference counter to determine deletion
    /// </summary>
    public class ReferenceKeeper<TKey, TValue> where TKey: class where TValue: class
    {
        private Mutex mutexMap = new Mutex();
        /// <summary>
        /// Each entry is the value plus its attach count; the tuple is replaced, not modified, on
        /// every count change.
        /// </summary>
        private Dictionary<TKey, Tuple<TValue, int>> KeeperMap = new Dictionary<TKey, Tuple<TValue, int>>();
        private FixedSizedQueue<TValue> PostponedReleaseQueue = new FixedSizedQueue<TValue>() { Limit = 100 };
        /// <summary>
        /// The factory runs only for a new key, while the mutex is held; if it throws, no entry is
        /// added and the finally block still releases the mutex. For example, two attaches then two
        /// detaches take the count from 1 to 2 to 1, and then the entry is removed.
        /// </summary>
        public TValue Attach(TKey key, Func<TKey, TValue> funcValue)
        {
            mutexMap.WaitOne();
            try
            {
                if (KeeperMap.ContainsKey(key))
                {
                    Tuple<TValue, int> referenced = KeeperMap[key];
                    KeeperMap[key] = new Tuple<TValue, int>(referenced.Item1, referenced.Item2 + 1);
                    return referenced.Item1;
                }
                else
                {
                    TValue newAllocatedValue = funcValue(key);
                    KeeperMap[key] = new Tuple<TValue, int>(newAllocatedValue, 1);
                    return newAllocatedValue;
                }

            }
            finally
            {
                mutexMap.ReleaseMutex();
            }

        }

        /// <summary>
        /// A key that is not in the map is ignored.
        /// </summary>
        public void Detach(TKey key)
        {
            mutexMap.WaitOne();
            try
            {
                if (KeeperMap.ContainsKey(key))
                {
                    Tuple<TValue, int> referenced = KeeperMap[key];
                    if (referenced.Item2 > 1)
                    {
                        KeeperMap[key] = new Tuple<TValue, int>(referenced.Item1, referenced.Item2 - 1);
                    }
                    else
                    {
                        //actual shutdown is potentially a blocking operation. so postpone it to avoid deadlocks
                        PostponedReleaseQueue.Enqueue(referenced.Item1);
                        //delete
                        KeeperMap.Remove(key);

                    }

                }
            }
            finally
            {
                mutexMap.ReleaseMutex();
            }

        }

    }
}
