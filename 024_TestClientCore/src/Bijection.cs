using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace TestClientCore {
    /// <summary>
    /// Represents a [bijection](http://en.wikipedia.org/wiki/Bijection)  between two mathematical sets of values.
    /// We use this class primarily to define bi-directional mappings between
    /// enumerated types and string values.
    /// </summary>
    class Bijection<T1, T2> : System.Collections.Generic.IEnumerable<KeyValuePair<T1,T2>>
    {
        readonly System.Collections.Generic.Dictionary<T1, T2> _forward;
        readonly System.Collections.Generic.Dictionary<T2, T1> _backward;

        /// <summary>
        /// Instantiate an empty Bijection.
        /// </summary>
        public Bijection(
           int capacity = 4,
           IEqualityComparer<T1> t1_comparer = null,
           IEqualityComparer<T2> t2_comparer = null)
        {
            this._forward = new Dictionary<T1, T2>(capacity, t1_comparer ?? EqualityComparer<T1>.Default);
            this._backward = new Dictionary<T2, T1>(capacity, t2_comparer ?? EqualityComparer<T2>.Default);
        }

        /// <summary>
        /// The number of pairs currently in the bijection.
        /// </summary>
        public int Count
        {
            get { return this._forward.Count; }
        }

        /// <summary>
        /// Add a new bijection setting. If the set already contains elements that would
        /// create a collision, it will throw an exception.
        /// </summary>
        public void Add(T1 a, T2 b)
        {
            // Adds forward first; if the backward add fails on a duplicate value, the forward
            // entry is removed so both maps stay the same size.
            this._forward.Add(a, b);
            try
            {
                this._backward.Add(b, a);
            }
            catch
            {
                // Only reached after the forward Add succeeded, so removing the key cannot remove
                // an older pair.
                this._forward.Remove(a);
                throw;
            }
        }

        /// <summary>
        /// All the keys of the forward bijection.
        /// </summary>
        public ICollection<T1> ForwardValues
        {
            get { return this._forward.Keys; }
        }

        /// <summary>
        /// All the keys of the backward bijection.
        /// </summary>
        public ICollection<T2> BackwardValues
        {
            get { return this._backward.Keys; }
        }

        /// <summary>
        /// Lookup using the backward bijection.
        /// </summary>
        public T1 this[T2 item]
        {
            get
            {
                // An item not in the map throws KeyNotFoundException. When T1 and T2 are the same
                // type the two indexers are ambiguous, so calls must be told apart by casting.
                return this._backward[item];
            }
        }

        /// <summary>
        /// Lookup using the forward bijection.
        /// </summary>
        public T2 this[T1 item]
        {
            get
            {
                return this._forward[item];
            }
        }

        public bool TryGetValue(T1 item, out T2 result)
        {
            return this._forward.TryGetValue(item, out result);
        }

        public bool TryGetValue(T2 item, out T1 result)
        {
            return this._backward.TryGetValue(item, out result);
        }

        public IEnumerator<KeyValuePair<T1,T2>> GetEnumerator()
        {
            // Enumerates pairs in forward-dictionary order.
            return this._forward.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// Adds a method to Dictionary that adds a value from a Func if the key doesn't exist yet.
    /// </summary>
    static class DictionaryExtensions
    {
        public static TValue GetOrAdd<TKey, TValue>(
            this Dictionary<TKey, TValue> dict, 
            TKey key,
            Func<TKey, TValue> valueFactory
            )
        {
            TValue result;
            if (!dict.TryGetValue(key, out result))
            {
                // The factory runs only when the key is missing; the method is not synchronized,
                // so callers must lock.
                dict[key] = result = valueFactory(key);
            }
            return result;
        }
    }
}
