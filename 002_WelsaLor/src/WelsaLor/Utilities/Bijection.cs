using System;
using System.Collections;
using System.Collections.Generic;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Associative container that has a one-to-one mapping between an item 
    /// of the left set and the item of the 
    /// right set.
    /// </summary>
    public class Bijection<T1, T2> : IEnumerable<KeyValuePair<T1, T2>>
    {
        /// <summary>
        /// Both dictionaries must always hold the same pairs, because Count and enumeration read
        /// only _forward. Nothing is synchronized, so concurrent Add and reads need outside
        /// locking.
        /// </summary>
        private readonly Dictionary<T1, T2> _forward;
        private readonly Dictionary<T2, T1> _backward;

        /// <summary>
        /// Creates bidirectional, associative container and optionally supplies comparers for the 
        /// both sets.
        /// </summary>
        /// <param name="t1_comparer">Comparer that is used in the left-to-right lookups. If null, 
        /// a default comparer will be used.</param>
        /// <param name="t2_comparer">Comparer that is used in the right-to-left lookups. If null, 
        /// a default comparer will be used.</param>
        public Bijection(int capacity = 4,
                         IEqualityComparer<T1> t1_comparer = null,
                         IEqualityComparer<T2> t2_comparer = null)
        {
            // Null comparers fall back to the defaults; capacity sizes both dictionaries.
            _forward = new Dictionary<T1, T2>(
                capacity, t1_comparer ?? EqualityComparer<T1>.Default);

            _backward = new Dictionary<T2, T1>(
                capacity, t2_comparer ?? EqualityComparer<T2>.Default);
        }

        /// <summary>
        /// Gets number of pairs.
        /// </summary>
        public int Count
        {
            get { return _forward.Count; }
        }

        /// <summary>
        /// Adds pair of items to the bidirectional container.
        /// </summary>
        /// <param name="a">Item of the left set that is added to one-to-one mapping 
        /// container.</param>
        /// <param name="b">Item of the right set that is added to one-to-one mapping 
        /// container.</param>
        public void Add(T1 a, T2 b)
        {
            // A duplicate or null a throws here before anything changes. If b is a duplicate or
            // null, the forward entry is removed and the exception rethrown, so a failed Add
            // leaves both maps as they were.
            _forward.Add(a, b);

            try { _backward.Add(b, a); }
            catch
            {
                _forward.Remove(a);
                throw;
            }
        }

        /// <summary>
        /// Gets item of the left set mapped to another item of the right set.
        /// </summary>
        /// <param name="item">Item of the right set.</param>
        /// <returns>Item of the left set that is mapped to the specified item.</returns>
        public T1 this[T2 item]
        {
            // A missing item throws KeyNotFoundException; use TryGetValue to probe. When T1 and T2
            // are the same type, calls to these indexers and TryGetValue overloads are ambiguous
            // and do not compile.
            get { return _backward[item]; }
        }

        /// <summary>
        /// Gets item of the right set mapped to another item of the left set.
        /// </summary>
        /// <param name="item">Item of the left set.</param>
        /// <returns>Item of the right set that was mapped to the specified item.</returns>
        public T2 this[T1 item]
        {
            get { return _forward[item]; }
        }

        /// <summary>
        /// Determines whether a pair of items with specified item exists in the set of the left items.
        /// </summary>
        /// <param name="item">Item that is searched for in pairs of the left set.</param>
        /// <param name="result">If matching pair exists, then output parameter returns item of the 
        /// right set that is part of the pair. Otherwise, default value of <typeparamref name="T2"/>
        /// is returned.</param>
        /// <returns>Boolean value indicating whether a pair with specified item exists or not.</returns>
        public bool TryGetValue(T1 item, out T2 result)
        {
            return _forward.TryGetValue(item, out result);
        }

        /// <summary>
        /// Determines whether a pair of items with the specified item exists in the set of the right items.
        /// </summary>
        /// <param name="item">Item that is searched for in pairs of the right set.</param>
        /// <param name="result">If a matching pair exists, then the output parameter returns item of the 
        /// left set that is part of a found pair. Otherwise, default value of <typeparamref name="T1"/>
        /// is returned.</param>
        /// <returns>Boolean value indicating whether a pair with the specified item exists or not.</returns>
        public bool TryGetValue(T2 item, out T1 result)
        {
            return _backward.TryGetValue(item, out result);
        }

        /// <summary>
        /// Gets enumerator over all pairs that are defined in the bidirectional map.
        /// </summary>
        /// <returns>Enumerator over all pairs.</returns>
        public IEnumerator<KeyValuePair<T1, T2>> GetEnumerator()
        {
            // Order follows the forward dictionary and is not guaranteed.
            return _forward.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
