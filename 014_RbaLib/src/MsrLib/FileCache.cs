/*
 * Maps SHA-1 hashes of buffers to a bounded set of integer slot ids, reusing the least recently
 * used slot once the limit is reached. A caller hashes a buffer with ComputeHash and asks Find for
 * an existing id. On a miss it calls Allocate for a slot and then Confirm to record the hash
 * against that id. Entries sit in a linked list ordered most recent first: Find moves a hit to the
 * head and Allocate puts each new entry there, so the tail is the next slot to be reused. Ids run
 * from 0 to limit - 1.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;

namespace MsrLib {
    internal class FileCache
    {
        object ToDump()
        {
            return _cache;
        }

        /// <summary>
        /// Hashes the whole buffer in one block, and the empty final block closes the hash.
        /// BlockCopy then packs the 20-byte digest into five ints, four digest bytes each, in
        /// machine byte order.
        /// </summary>
        public FileCache.FileHash ComputeHash(byte[] buffer)
        {
            int bufferLength = buffer.Length;

            // allocate 20 bytes
            int[] hashWords = new int[5];

            // Compute the hash.
            using (HashAlgorithm ha = new SHA1Managed())
            {
                ha.TransformBlock (buffer, 0, bufferLength, null, 0);
                ha.TransformFinalBlock (Empty, 0, 0);
                Buffer.BlockCopy(ha.Hash, 0, hashWords, 0, 20);
            }

            return new FileHash(hashWords);
        }

        /// <summary>
        /// Value wrapper around the five hash words. Equality and ordering compare word by word,
        /// and a default instance holds a null array.
        /// </summary>
        public struct FileHash : IEquatable<FileHash>, IComparable<FileHash>
        {
            /// <summary>
            /// The computed hash code of the message.
            /// </summary>
            public readonly int[] HashBytes;

            public FileHash(int[] sha1)
            {
                HashBytes = sha1;
            }

            object ToDump()
            {
                return ToString();
            }

            public override string ToString()
            {
                int[] data = HashBytes;
                if (data == null)
                    return "(null)";

                // Each word prints as eight hex digits, so a full hash gives 40 characters. A
                // negative word prints in two's-complement form; for example, -1 prints as
                // ffffffff.
                var result = new StringBuilder(8 * data.Length);
                for (int i = 0; i < data.Length; ++i)
                    result.Append(data[i].ToString("x8"));

                return result.ToString();
            }

            #region Equality/comparison methods

            public override int GetHashCode()
            {
                return HashBytes != null ? HashBytes[0] : 0; // hash wil be randomly distributed itself, no need for extra hash work
            }

            public override bool Equals(object other)
            {
                return other is FileHash && Equals((FileHash) other);
            }

            public bool Equals(FileHash other)
            {
                // The same array reference, including both being null, counts as equal before any
                // element is compared.
                if (other.HashBytes == HashBytes)
                    return true;

                if (HashBytes == null || other.HashBytes == null)
                    return false;

                for (int i = 0; i < HashBytes.Length; ++i)
                    if (HashBytes [i] != other.HashBytes [i])
                        return false;

                return true;
            }

            public int CompareTo(FileHash other)
            {
                if (other.HashBytes == HashBytes)
                    return 0;

                // A null hash sorts before any non-null one.
                if (HashBytes == null)
                    return -1;

                if (other.HashBytes == null)
                    return 1;

                int comp;
                for (int i = 0; i < HashBytes.Length; ++i)
                    if ((comp = HashBytes [i].CompareTo (other.HashBytes [i])) != 0)
                        return comp;

                return 0;
            }
            #endregion Equality/comparison methods
        }

        readonly int _limit;
        /// <summary>
        /// Number of slots handed out so far. It stops growing at _limit, after which Allocate
        /// recycles the ids that already exist.
        /// </summary>
        int _count;

        const int HASH_SIZE = 160; //< Hash size in bits.

        readonly LinkedList<CacheEntry> _cache = new LinkedList<CacheEntry> ();
        static readonly byte[] Empty = new byte[0];

        class CacheEntry
        {
            public int Id;
            public FileHash Hash;
            public CacheEntry(int id, FileHash hash)
            {
                Id = id;
                Hash = hash;
            }
        }

        public FileCache(int limit)
        {
            _limit = limit;
        }

        /// <summary>
        /// Scans linearly from the most recent entry and returns -1 on a miss. A hit moves to the
        /// head, so hashes that are found often survive eviction. A freshly allocated slot carries
        /// a default hash until Confirm sets it.
        /// </summary>
        public int Find(FileHash hash)
        {
            if (_count == 0)
                return -1;

            // Search the LRU list for an entry containing the specified hash.
            for (LinkedListNode<CacheEntry> entry_node = _cache.First; entry_node != null; entry_node = entry_node.Next)
                if (entry_node.Value.Hash.Equals (hash))
                {
                    // Move the entry to the head of the list to maintain order.
                    if (entry_node != _cache.First)
                    {
                        _cache.Remove (entry_node);
                        _cache.AddFirst (entry_node);
                    }

                    return entry_node.Value.Id;
                }

            return -1;
        }

        public int Allocate()
        {
            CacheEntry entry;

            // Allocate a new entry if the cache limit is not yet reached.
            if (_count < _limit)
            {
                // New ids are handed out in order, so with limit 3 the first three calls return 0,
                // 1 and 2.
                entry = new CacheEntry (_count, new FileHash());
                _cache.AddFirst (entry);
                ++_count;
            }
            else
            {
                // Reuse the least-recently used entry.
                entry = new CacheEntry (_cache.Last.Value.Id, new FileHash ());
                // The reused id moves to a fresh entry at the head and the old tail entry is
                // dropped, so its previous hash can no longer be found. With limit 2, after the
                // ids 0 and 1 the list is 1,0, and the next call reuses 0.
                _cache.AddFirst (entry);
                _cache.RemoveLast();
            }

            return entry.Id;
        }

        /// <summary>
        /// Sets the hash on every entry that carries this id, without reordering the list; an
        /// unknown id changes nothing.
        /// </summary>
        public void Confirm(int index, FileHash hash)
        {
            for (LinkedListNode<CacheEntry> node = _cache.First; node != null; node = node.Next)
                if (node.Value.Id == index)
                    node.Value.Hash = hash;
        }
    }
}
