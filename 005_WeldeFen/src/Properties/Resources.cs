using System.Drawing;
using System.Drawing.Drawing2D;

namespace WeldeFen.Properties
{
    /// <summary>
    /// The status images of the connection button: a small red dot while disconnected and a green
    /// one while connected. They are drawn here once and kept.
    /// </summary>
    internal class Resources
    {
        private static Bitmap _redsmall;
        private static Bitmap _greensmall;

        internal static Bitmap redsmall
        {
            get { return _redsmall ?? (_redsmall = MakeDot(Color.Red)); }
        }

        internal static Bitmap greensmall
        {
            get { return _greensmall ?? (_greensmall = MakeDot(Color.LimeGreen)); }
        }

        private static Bitmap MakeDot(Color color)
        {
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush b = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                g.FillEllipse(b, 1, 1, 14, 14);
            }
            return bmp;
        }
    }
}
