/*
 * Holds a fixed, read-only sequence of chip data elements and converts it to and from bytes.
 * Serialize writes each element through ChipDataElement.SerializeTo after a two-byte big-endian
 * length. SerializeTLV writes the same elements without that length. The byte-array constructors
 * read elements back with ChipDataElement.DeserializeFrom until the buffer ends. The ICollection
 * mutators throw NotSupportedException, so the element array set at construction is the only
 * state. Lookups scan that array by tag id, and the typed getters hand the first match to its
 * formatter or tag info for conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace MsrLib {
	[Serializable]
	public sealed class ChipData : ICollection<ChipDataElement> {
		ChipDataElement[] _elements;

		/// <summary>
		/// Returns null, not a buffer holding only a zero length, when the collection has no
		/// elements.
		/// </summary>
		public byte[] Serialize() {
			return Serialize(null);
		}

		/// <summary>
		/// Reserves two placeholder bytes and writes the elements the filter accepts, or all of
		/// them when the filter is null. It then overwrites the placeholders with the count of
		/// bytes after them. For example, 300 element bytes give a 302-byte buffer that starts
		/// 0x01, 0x2C. Returns null when nothing was written.
		/// </summary>
		internal byte[] Serialize(Predicate<ChipDataElement> includeFilter) {
			MemoryStream ms = new MemoryStream();
			ms.WriteByte(0);
			ms.WriteByte(0);
			foreach (ChipDataElement elem in _elements) {
				if (includeFilter == null || includeFilter(elem)) {
					elem.SerializeTo(ms);
				}
			}
			// Before the length is computed, get the final output buffer:
			byte[] serializedData = ms.ToArray();
			int length = serializedData.Length-2;
			if (length == 0) return null; // Do not send zero-length data
			// Note: The 2-byte length field is big-endian (MSB first):
			serializedData[0] = (byte)((length >> 8) & 0xff);
			serializedData[1] = (byte)(length & 0xff);
			return serializedData;
		}

		public byte[] SerializeTLV() {
			MemoryStream ms = new MemoryStream();
			foreach (ChipDataElement elem in _elements) {
				elem.SerializeTo(ms);
			}
			return ms.ToArray();
		}

		public ChipData()
			: this(new ChipDataElement[0]) {
		}

		public ChipData(IEnumerable<ChipDataElement> elements) {
			if (elements is ChipDataElement[]) {
				// The caller's array is kept without copying, so later writes to it show through
				// this collection.
				_elements = (ChipDataElement[])elements;
			} else {
				_elements = new List<ChipDataElement>(elements).ToArray();
			}
		}

		public ChipData(byte[] serializedData)
			: this(serializedData, true) {
		}

		/// <summary>
		/// The two prefix bytes are skipped unread and are not checked against the buffer size.
		/// Parsing then consumes elements until the stream ends, so each DeserializeFrom call must
		/// advance the stream.
		/// </summary>
		public ChipData(byte[] serializedData, bool hasLengthPrefix) {
			MemoryStream ms = new MemoryStream(serializedData, false);
			if (hasLengthPrefix) {
				// Skip the data length (2 bytes):
				ms.ReadByte();
				ms.ReadByte();
			}
			List<ChipDataElement> elements = new List<ChipDataElement>();
			while (ms.Position < ms.Length) {
				elements.Add(ChipDataElement.DeserializeFrom(ms));
			}
			_elements = elements.ToArray();
		}

		void ReadOnly() {
			throw new NotSupportedException("This collection is read-only.");
		}

		void ICollection<ChipDataElement>.Add(ChipDataElement item) {
			ReadOnly();
		}

		void ICollection<ChipDataElement>.Clear() {
			ReadOnly();
		}

		/// <summary>
		/// Array.IndexOf matches elements using the element type's Equals.
		/// </summary>
		public bool Contains(ChipDataElement item) {
			return Array.IndexOf(_elements, item) >= 0;
		}

		public void CopyTo(ChipDataElement[] array, int arrayIndex) {
			_elements.CopyTo(array, arrayIndex);
		}

		public int Count {
			get {
				return _elements.Length;
			}
		}

		bool ICollection<ChipDataElement>.IsReadOnly {
			get {
				return true;
			}
		}

		bool ICollection<ChipDataElement>.Remove(ChipDataElement item) {
			ReadOnly();
			return false;
		}

		public IEnumerator<ChipDataElement> GetEnumerator() {
			return ((IEnumerable<ChipDataElement>)_elements).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		/// <summary>
		/// Returns the first element in stored order whose tag matches, or null if none does. Later
		/// duplicates are reachable only through FindAllByTagId.
		/// </summary>
		public ChipDataElement FindByTagId(int tagId) {
			foreach (ChipDataElement elem in _elements) {
				if (elem.TagId == tagId) {
					return elem;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns an empty collection, not null, when no element matches.
		/// </summary>
		public ReadOnlyCollection<ChipDataElement> FindAllByTagId(int tagId) {
			List<ChipDataElement> elems = new List<ChipDataElement>();
			foreach (ChipDataElement elem in _elements) {
				if (elem.TagId == tagId) {
					elems.Add(elem);
				}
			}
			return elems.AsReadOnly();
		}

		public byte[] GetRawValue(int tagId) {
			ChipDataElement elem = FindByTagId(tagId);
			if (elem == null) return null;
			return elem.Value;
		}

		public string GetPrintableValue(int tagId) {
			ChipDataElement elem = FindByTagId(tagId);
			if (elem == null) return null;
			return elem.PrintableValue;
		}

		public string GetStringValue(int tagId) {
			return GetStringValue(tagId, null);
		}

		public string GetStringValue(int tagId, IChipDataElementFormatter formatter) {
			ChipDataElement elem = FindByTagId(tagId);
			if (elem == null) return null;
			if (formatter == null) return elem.StringValue;
			return formatter.GetStringValue(elem);
		}

		/// <summary>
		/// Conversion goes through the tag's ChipTagInfo, which throws NotSupportedException unless
		/// its format class is Binary or Bcd.
		/// </summary>
		public int? GetNumericValue(int tagId) {
			ChipDataElement elem = FindByTagId(tagId);
			if (elem == null) return null;
			return elem.GetTagInfo(true).GetNumericValue(elem);
		}

		public decimal? GetNumericValue(int tagId, int exponent) {
			ChipDataElement elem = FindByTagId(tagId);
			if (elem == null) return null;
			return elem.GetTagInfo(true).GetNumericValue(elem, exponent);
		}

		/// <summary>
		/// The key is a tag id, not a position in the collection.
		/// </summary>
		public ChipDataElement this[int tagId] {
			get {
				return FindByTagId(tagId);
			}
		}
	}
}
