using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using MsrLib;
using MsrLib.SigCap;

namespace RbaLib
{
    /// <summary>
    /// Signature read from an RBA terminal's signature variables: hex of big-endian 16-bit x,y pairs,
    /// FFFF,FFFF where the pen is lifted.
    /// </summary>
    internal static class RbaSigCapData
    {
        public static ISigCapData Create(string hex, bool failed)
        {
            var points = new List<SigCapPoint>(hex.Length / 8);
            for (int i = 0; i + 8 <= hex.Length; i += 8)
            {
                short x = unchecked((short)ushort.Parse(hex.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                short y = unchecked((short)ushort.Parse(hex.Substring(i + 4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                points.Add(new SigCapPoint(x, y));
            }
            return new SimpleSigCapData(points.ToArray(), Size.Empty, failed);
        }
    }
}
