/*
 * Pointer-sized Core Foundation index and range values: CFIndex keeps its number in an IntPtr so
 * it marshals as one native word and converts implicitly to and from long and int, while CFRange
 * pairs two CFIndex values as a location and a length.
 */
using System;

namespace MsrLib.IoKit
{
    internal struct CFIndex
    {
        private IntPtr _value;

        public long Value
        {
            get { return (long) _value; }
            set { _value = (IntPtr) value; }
        }

        public CFIndex(long value)
        {
            _value = (IntPtr) value;
        }

        public static implicit operator long(CFIndex x)
        {
            return x.Value;
        }

        public static implicit operator CFIndex(long x)
        {
            return new CFIndex(x);
        }

        public static implicit operator int(CFIndex x)
        {
            // This is a narrowing cast: a value outside the int range loses its high bits unless
            // the build checks for overflow.
            return (int) x.Value;
        }

        public static implicit operator CFIndex(int x)
        {
            return new CFIndex(x);
        }
    }

    internal struct CFRange
    {
        public CFIndex Location;
        public CFIndex Length;

        public CFRange(CFIndex location, CFIndex length)
        {
            Location = location;
            Length = length;
        }
    }
}
