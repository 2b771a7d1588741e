using System;
using System.Collections;
using System.Collections.Generic;

namespace Synolix.Codec
{
    /// <summary>
    /// Two-way map between the members of an enum and their wire text. The table is filled with
    /// Add (or a collection initializer) and then frozen with Compact; the text of a member is
    /// exactly what is sent, whatever the member is called.
    /// </summary>
    public class EnumCodec<T> : IEnumerable<KeyValuePair<T, string>>
        where T : struct
    {
        private Dictionary<T, string> _encodeMap = new Dictionary<T, string>();
        private Dictionary<string, T> _decodeMap = new Dictionary<string, T>(StringComparer.Ordinal);
        private bool _compacted;

        /// <summary>
        /// Maps a member to its wire text; further texts (aliases) decode to the same member but
        /// are never sent. A member or a text given twice throws.
        /// </summary>
        public void Add(T value, string code, params string[] aliases)
        {
            if(_compacted)
                throw new InvalidOperationException("EnumCodec<" + typeof(T).Name + "> is already compacted");
            if(code == null)
                throw new ArgumentNullException("code");
            _encodeMap.Add(value, code);
            _decodeMap.Add(code, value);
            foreach (var alias in aliases)
                _decodeMap.Add(alias, value);
        }

        /// <summary>
        /// Ends the filling of the table: the maps are trimmed to their size and no more pairs
        /// may be added.
        /// </summary>
        public void Compact()
        {
            _encodeMap = new Dictionary<T, string>(_encodeMap);
            _decodeMap = new Dictionary<string, T>(_decodeMap, StringComparer.Ordinal);
            _compacted = true;
        }

        /// <summary>
        /// The wire text of a member, or null for a member that has no text, so the field is left
        /// out.
        /// </summary>
        public string Encode(T value)
        {
            string code;
            return _encodeMap.TryGetValue(value, out code) ? code : null;
        }

        /// <summary>
        /// False for a text that is not in the table; the comparison is exact.
        /// </summary>
        public bool TryDecode(string code, out T value)
        {
            if(code == null)
            {
                value = default(T);
                return false;
            }
            return _decodeMap.TryGetValue(code, out value);
        }

        public IEnumerator<KeyValuePair<T, string>> GetEnumerator()
        {
            return _encodeMap.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
