/*
 * Recognizes messages by a byte prefix and returns copies with a range of bytes overwritten by a
 * fixed mask byte. MatchesHeader and FilterMessage are independent, so callers choose whether to
 * test the header before masking. Equality and hashing cover the prefix array, start index and
 * length, but not the mask byte.
 */
using System;
using System.Collections.Generic;

using RbaLib.Upp.Utilities;

using JetBrains.Annotations;

namespace RbaLib.Upp.Messages
{
    internal class StandardMessageFilter : IMessageFilter, IEquatable<StandardMessageFilter>
    {
        public const uint DefaultFilterStartIndex = 4;
        public const uint DefaultFilterLength = uint.MaxValue;
        public const byte DefaultMaskByte = 42;

        private readonly byte[] _prefix;
        private readonly uint _filterStartIndex;
        private readonly uint _filterLength;
        private readonly byte _maskByte;

        internal StandardMessageFilter([NotNull] byte[] prefix, uint filterStartIndex = DefaultFilterStartIndex, uint filterLength = DefaultFilterLength, byte maskByte = DefaultMaskByte)
        {
            if(prefix == null || prefix.Length == 0)
                throw new ArgumentNullException("prefix");

            // The length must be strictly greater than the start index; with the defaults this
            // holds, since 4 is less than uint.MaxValue.
            if(filterLength <= filterStartIndex)
                throw new ArgumentOutOfRangeException($"{nameof(filterLength)} may not be less than or equal to {nameof(filterStartIndex)}");

            _prefix = prefix;
            _filterStartIndex = filterStartIndex;
            _filterLength = filterLength;
            _maskByte = maskByte;
        }

        public bool MatchesHeader([NotNull] byte[] message)
        {
            if(message == null)
                throw new ArgumentNullException("message");

            // Matching is delegated to the StartsWith extension from RbaLib.Upp.Utilities.
            return message.StartsWith(_prefix);
        }

        public byte[] FilterMessage([NotNull] byte[] message)
        {
            if(message == null)
                throw new ArgumentNullException("message");

            // A message with no bytes at or past the start index is returned as the same array,
            // not as a copy.
            if(message.Length <= _filterStartIndex)
                return message;

            var newArr = (byte[])message.Clone();
            // The masked span stops at the end of the message, e.g. length 20, start 4 and filter
            // length 6 give min(16, 6) = 6, so bytes 4 through 9 are masked.
            var totalLength = _filterStartIndex + (uint)Math.Min(message.Length - _filterStartIndex, _filterLength);

            for(var i = _filterStartIndex; i < totalLength; i++)
                newArr[i] = _maskByte;

            return newArr;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as StandardMessageFilter);
        }

        public bool Equals(StandardMessageFilter other)
        {
            return other != null &&
                   EqualityComparer<byte[]>.Default.Equals(_prefix, other._prefix) &&
                   _filterStartIndex == other._filterStartIndex &&
                   _filterLength == other._filterLength;
        }

        public override int GetHashCode()
        {
            var hashCode = -341632763;
            hashCode = hashCode * -1521134295 + EqualityComparer<byte[]>.Default.GetHashCode(_prefix);
            hashCode = hashCode * -1521134295 + _filterStartIndex.GetHashCode();
            hashCode = hashCode * -1521134295 + _filterLength.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(StandardMessageFilter left, StandardMessageFilter right)
        {
            // The default comparer handles null on either side before calling Equals.
            return EqualityComparer<StandardMessageFilter>.Default.Equals(left, right);
        }

        public static bool operator !=(StandardMessageFilter left, StandardMessageFilter right)
        {
            return !(left == right);
        }
    }
}
