using System;
using System.Collections.Generic;
using System.Linq;
using MsrLib.Enums;

namespace RbaLib.Utilities
{
    /// <summary>
    /// Simple linear mapping of AIDs to the owning brand.
    /// This class is intended to be lightweight, but the worst case O(n) could
    /// potentially be slow if there are hundreds of AIDs registered.
    /// </summary>
    internal class EmvAidBrandMap
    {
        /// <summary>
        /// The AidBrandEntry struct represents a mapping from the AID string to the brand.
        /// </summary>
        private readonly struct AidBrandEntry
        {
            public readonly string Aid;
            public readonly CardBrand Brand;

            public AidBrandEntry(string aid, CardBrand brand)
            {
                Aid = aid;
                Brand = brand;
            }
        }

        /// <summary>
        /// Cache of the map sorted by AID length, longest first; emptied on every change and
        /// rebuilt lazily by GetBrandForAid.
        /// </summary>
        private readonly List<AidBrandEntry> _orderedAidList = new List<AidBrandEntry>();

        private readonly Dictionary<string, CardBrand> _aidBrandMap = new Dictionary<string, CardBrand>();

        /// <summary>
        /// Maps the provided AID to the specified brand.
        /// </summary>
        /// <param name="aid">The AID that should be mapped.</param>
        /// <param name="brand">The brand that AID should indicate.</param>
        public void AddAidBrandEntry(string aid, CardBrand brand)
        {
            if (string.IsNullOrEmpty(aid))
                throw new ArgumentNullException(nameof(aid));

            // Adding an existing AID replaces its brand instead of throwing.
            _aidBrandMap[aid] = brand;

            // Mapping has changed, need to recompute ordered list
            _orderedAidList.Clear();
        }

        /// <summary>
        /// Removes any existing mapping for the specified AID, if any exists.
        /// </summary>
        /// <param name="aid">The AID to disassociate with any brand.</param>
        public void RemoveAidBrandEntry(string aid)
        {
            // A null aid throws ArgumentNullException from ContainsKey.
            if (_aidBrandMap.ContainsKey(aid))
            {
                _aidBrandMap.Remove(aid);

                // Mapping has changed, need to recompute ordered list
                _orderedAidList.Clear();
            }
        }

        /// <summary>
        /// Returns the corresponding CardBrand value for the specified AID, if one exists, or Unknown
        /// if an entry does not ready exist in the mapping table.
        ///
        /// <para>
        /// Note that O(n) on the number of map entries. The way this function is written probably results
        /// in ~2n iterations.
        /// </para>
        /// </summary>
        /// <param name="aid">The AID to look up in the mapping.</param>
        /// <exception cref="ArgumentNullException">Thrown if the aid is null or the empty string.</exception>
        public CardBrand GetBrandForAid(string aid)
        {
            if (string.IsNullOrEmpty(aid))
                throw new ArgumentNullException(nameof(aid));

            // An empty map returns Unknown before the cache is touched.
            if (_aidBrandMap.Keys.Count == 0)
                return CardBrand.Unknown;

            // Cache the collection sorted by AID string lengths descending
            if (_orderedAidList.Count != _aidBrandMap.Count)
            {
                _orderedAidList.AddRange(
                    _aidBrandMap.Select(x => new AidBrandEntry(x.Key, x.Value))
                        .OrderByDescending(x => x.Aid.Length));
            }

            // Longest prefix wins: with entries "A0000000" and "A000000003", the AID
            // "A0000000031010" matches the longer one first.
            foreach (var entry in _orderedAidList)
            {
                // This is an ordinal-culture prefix test through StartsWith with the current
                // culture; a shorter input can never match a longer entry.
                if (aid.Length >= entry.Aid.Length && aid.StartsWith(entry.Aid))
                    return entry.Brand;
            }

            return CardBrand.Unknown;
        }

        public void Clear()
        {
            _aidBrandMap.Clear();
            _orderedAidList.Clear();
        }
    }
}
