using System;

namespace MsrLib
{
    /// <summary>
    /// Structure that contains a single point's X and Y coordinates from the last captured signature.
    /// </summary>
    [Serializable]
    public struct SigCapPoint : IEquatable<SigCapPoint>
    {
        /// <summary>
        /// Represents a pen-up point in a signature. The X and Y coordinates of this value are -1 and -1.
        /// </summary>
        public static readonly SigCapPoint PenUp = new SigCapPoint(-1, -1);

        /// <summary>
        /// Read-only fields keep the struct immutable, so the shared PenUp value can't be changed
        /// through a copy.
        /// </summary>
        private readonly short _x;
        private readonly short _y;

        /// <summary>
        /// Returns true if the current SigCapPoint represents an instance of <see cref="MsrLib.SigCapPoint.PenUp"/>.
        /// </summary>
        public bool IsPenUp
        {
            get
            {
                // Any point at (-1, -1) counts as pen-up, even one built with the public
                // constructor. A real sample at those coordinates is therefore read as a stroke
                // break.
                return (_x == -1 && _y == -1);
            }
        }

        /// <summary>
        /// The X coordinate of this point. Resolution is the same as the signature being processed and should be known by the reader.
        /// </summary>
        public short X { get { return _x; } }

        /// <summary>
        /// The Y coordinate of this point. Resolution is the same as the signature being processed and should be known by the reader.
        /// </summary>
        public short Y { get { return _y; } }

        /// <summary>
        /// Constructs a new SigCapPoint structure with the specified X and Y coordinates.
        /// </summary>
        /// <param name="x">
        /// X coordinate to create the point with. Resolution is the same as the signature being processed and should be known by the reader.
        /// </param>
        /// <param name="y">
        /// Y coordinate to create the point with. Resolution is the same as the signature being processed and should be known by the reader.
        /// </param>
        public SigCapPoint(short x, short y)
        {
            _x = x;
            _y = y;
        }

        /// <summary>
        /// Returns a hash code for the current SigCapPoint structure.
        /// </summary>
        /// <returns>
        /// An <see cref="System.Int32"/> hash code value.
        /// </returns>
        public override int GetHashCode()
        {
            // Packs both 16-bit coordinates into one int, so distinct points never collide. The
            // ushort casts stop sign extension: a plain -1 would fill the high bits and wipe out
            // Y. Example: (3, 2) gives 0x00020003, and PenUp gives 0xFFFFFFFF, which is -1.
            return ((ushort)_y << 16) | (ushort)_x;
        }

        /// <summary>
        /// Returns whether the current SigCapPoint matches obj. If the specified object is an instance of SigCapPoint, this is the
        /// same as calling <see cref="MsrLib.SigCapPoint.Equals(MsrLib.SigCapPoint)">Equals(SigCapPoint)</see>.
        /// </summary>
        public override bool Equals(object obj)
        {
            // A null or a boxed value of another type is never equal. Otherwise the object is
            // unboxed and compared by coordinates.
            return (obj != null) ? (obj is SigCapPoint) ? Equals((SigCapPoint)obj) : false : false;
        }

        /// <summary>
        /// Returns whether the current SigCapPoint matches other point.
        /// </summary>
        public bool Equals(SigCapPoint other)
        {
            // Comparison is by value on both coordinates only. This agrees with GetHashCode, so
            // equal points always hash alike in dictionaries and sets.
            return (this.X == other.X) && (this.Y == other.Y);
        }

        /// <summary>
        /// Returns true if a and b represent the same point.
        /// </summary>
        public static bool operator == (SigCapPoint a, SigCapPoint b)
        {
            return a.Equals(b);
        }

        /// <summary>
        /// Returns false if a and b represent the same point.
        /// </summary>
        public static bool operator != (SigCapPoint a, SigCapPoint b)
        {
            return !a.Equals(b);
        }
    }
}
