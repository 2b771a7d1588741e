/*
 * Keeps chip data elements keyed by their TagId, so at most one element exists per tag and a later
 * element with the same tag replaces the earlier one. Callers fill it from a sequence, with
 * AddElement or with Merge. They then look elements up by tag, list missing tags, or derive a copy
 * without some tags through RemoveTags. Enumeration yields the dictionary values, in no order the
 * code defines.
 */
using System;
using System.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using MsrLib;

namespace RbaLib.Upp.Emv
{
    internal class EmvTagData : IEnumerable<ChipDataElement>
    {
        public int Count { get { return _chipDataElements.Count; } }
        public bool Any { get { return _chipDataElements.Count > 0; } }

        /// <summary>
        /// Delegates to GetEmvTagData, so a missing tag throws instead of returning null; use
        /// TryGetElement when the tag may be absent.
        /// </summary>
        public ChipDataElement this[int emvTagId]
        {
            get { return GetEmvTagData(emvTagId); }
        }

        private readonly Dictionary<int, ChipDataElement> _chipDataElements = new Dictionary<int, ChipDataElement>();

        public EmvTagData() { }
        public EmvTagData(IEnumerable<ChipDataElement> chipData)
        {
            foreach (ChipDataElement data in chipData)
                _chipDataElements[data.TagId] = data;
        }
        /// <summary>
        /// Adopts the given dictionary without copying it; RemoveTags relies on this after it
        /// builds its own copy.
        /// </summary>
        private EmvTagData(Dictionary<int, ChipDataElement> src)
        {
            if (src == null)
                throw new ArgumentNullException("src");

            _chipDataElements = src;
        }

        public IEnumerator<ChipDataElement> GetEnumerator()
        {
            return _chipDataElements.Values.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Clear() { _chipDataElements.Clear(); }
        public bool ContainsTag(int emvTagId)
        {
            return _chipDataElements.ContainsKey(emvTagId);
        }

        public void AddElement(ChipDataElement newElement)
        {
            _chipDataElements[newElement.TagId] = newElement;
        }

        public ChipDataElement GetEmvTagData(int emvTagId)
        {
            if (!_chipDataElements.ContainsKey(emvTagId))
                throw new ArgumentOutOfRangeException("tagId", "Tag is missing from elements");

            return _chipDataElements[emvTagId];
        }

        public bool TryGetElement(int emvTagId, out ChipDataElement chipData)
        {
            return _chipDataElements.TryGetValue(emvTagId, out chipData);
        }

        /// <summary>
        /// Source elements overwrite any existing element with the same tag, and tags present only
        /// in this instance are kept.
        /// </summary>
        public void Merge(EmvTagData source)
        {
            if (!source.Any) return;

            foreach(ChipDataElement currentSource in source)
                _chipDataElements[currentSource.TagId] = currentSource;
        }

        /// <summary>
        /// The result keeps the request order and repeats a missing tag as often as it was
        /// requested; an empty request returns an empty array.
        /// </summary>
        public int[] GetMissingTags(params int[] requestedTags)
        {
            if (requestedTags == null)
                throw new ArgumentNullException("requestedTags");
            if (requestedTags.Length == 0) return new int[] { };

            List<int> output = new List<int>(requestedTags.Length);
            foreach (int singleTag in requestedTags)
                if (!_chipDataElements.ContainsKey(singleTag))
                    output.Add(singleTag);

            return output.ToArray();
        }

        /// <summary>
        /// Returns the dictionary's live Values collection, so later additions or removals show
        /// through it.
        /// </summary>
        public System.Collections.Generic.ICollection<ChipDataElement> GetAllEmvTagData()
        {
            return _chipDataElements.Values;
        }

        //Enables the creation of a new EmvTagData object based on the old one, with a subset of tags
        public EmvTagData RemoveTags(params int[] tagIds)
        {
            if (tagIds == null)
                throw new ArgumentNullException("tagIds");

            // Copies the map so this instance stays unchanged, though both instances share the
            // same element objects. Tags that are not present are ignored.
            Dictionary<int, ChipDataElement> newDict = new Dictionary<int, ChipDataElement>(_chipDataElements);
            foreach (int tag in tagIds)
            {
                newDict.Remove(tag);
            }
            return new EmvTagData(newDict);
        }
    }
}
