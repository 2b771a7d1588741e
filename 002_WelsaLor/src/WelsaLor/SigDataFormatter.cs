using System.Drawing;
using System.Linq;
using System.Text;
using MsrLib;

namespace WelsaLor
{
    public static class SigDataFormatter
    {
        /// <summary>
        /// Serialize the signature into an ASCII string.
        /// 
        /// Format:
        /// "SCD1:S:Width:Height:X,Y;X,Y;-1,-1;X,Y"
        /// where "SCD1" is the protocol id, "S" indicates a signature flagged as 
        /// suspect, width and height are the size of the signature, X/Y for a regular dot,
        ///-1,-1 for a pen lift, with no trailing ';' after the last sig dot.
        /// 
        /// Sample string:
        /// "SCD1:S:300:100:55,55;56,56;-1,-1;57,57";
        /// 
        /// </summary>
        public static string SerializeSigCapData(ISigCapData sig)
        {
            // A null signature gives null instead of an empty string.
            if (sig == null)
                return null;

            StringBuilder sb = new StringBuilder();

            sb.Append("SCD1:");
            // The flag field stays empty when the signature is not suspect, giving "SCD1::W:H:".
            if (sig.Suspect)
                sb.Append('S');
            var size = sig.Size;
            sb.Append(':').Append(size.Width).Append(':').Append(size.Height).Append(':');

            foreach (var pt in sig.GetDataPoints())
            {
                if (pt.IsPenUp)
                    sb.Append("-1,-1");
                else
                    sb.Append(pt.X).Append(',').Append(pt.Y);
                sb.Append(';');
            }

            // Removes the trailing ';'; with no points it removes the ':' after the height
            // instead.
            sb.Length = sb.Length - 1;

            return sb.ToString();
        }

    }
}
