using System;
using System.Collections.Generic;
using System.IO;

namespace MsrLib.SigCap
{
    /// <summary>
    /// Points as one DER-style SEQUENCE: tag 0x30, a two-byte length form (0x82, then the content
    /// length big-endian), then each point as X and Y, signed 16-bit big-endian. A pen-up is
    /// (-1, -1). Size and the suspect flag are not carried.
    /// </summary>
    public class SigCapDataEncoding308200 : SigCapDataEncoding
    {
        private const byte SequenceTag = 0x30;
        private const byte TwoByteLength = 0x82;
        private const int HeaderSize = 4;

        public override byte[] Encode(ISigCapData data)
        {
            SigCapPoint[] points = data.GetDataPoints();
            int length = points.Length * 4;
            if (length > ushort.MaxValue)
                throw new ArgumentException("Too many signature points for this encoding (" + points.Length + ")", "data");

            var ms = new MemoryStream(HeaderSize + length);
            ms.WriteByte(SequenceTag);
            ms.WriteByte(TwoByteLength);
            ms.WriteByte((byte)(length >> 8));
            ms.WriteByte((byte)length);
            foreach (SigCapPoint p in points)
            {
                ms.WriteByte((byte)(p.X >> 8));
                ms.WriteByte((byte)p.X);
                ms.WriteByte((byte)(p.Y >> 8));
                ms.WriteByte((byte)p.Y);
            }
            return ms.ToArray();
        }

        public override ISigCapData Decode(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (data.Length < HeaderSize || data[0] != SequenceTag || data[1] != TwoByteLength)
                throw new FormatException("Not 308200 signature data");
            int length = (data[2] << 8) | data[3];
            if (length % 4 != 0 || HeaderSize + length > data.Length)
                throw new FormatException("Bad 308200 signature data length " + length);

            var points = new List<SigCapPoint>(length / 4);
            for (int i = HeaderSize; i < HeaderSize + length; i += 4)
            {
                short x = (short)((data[i] << 8) | data[i + 1]);
                short y = (short)((data[i + 2] << 8) | data[i + 3]);
                points.Add(x == -1 && y == -1 ? SigCapPoint.PenUp : new SigCapPoint(x, y));
            }
            return new SimpleSigCapData(points.ToArray());
        }
    }
}
