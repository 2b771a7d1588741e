using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using MsrLib;
using MsrLib.SigCap;

namespace WelsaLor
{
    /// <summary>
    /// Turns captured signature points into the response's signature formats, and draws them.
    /// </summary>
    public static class SignatureUtil
    {
        /// <summary>
        /// png, oldpoints and sde308200 are base64 text; scd1 is the SCD1 string itself. none and
        /// suppressed carry no data and give an empty string. No signature gives null, as
        /// SigDataFormatter does.
        /// </summary>
        public static string SerializeSignature(ISigCapData sigCapData, SignatureFormatType format)
        {
            if (sigCapData == null)
                return null;
            switch (format)
            {
                case SignatureFormatType.scd1:
                    return SigDataFormatter.SerializeSigCapData(sigCapData);
                case SignatureFormatType.oldpoints:
                    return Convert.ToBase64String(Encoding.ASCII.GetBytes(SigDataFormatter.SerializeSigCapData(sigCapData)));
                case SignatureFormatType.sde308200:
                    return Convert.ToBase64String(new SigCapDataEncoding308200().Encode(sigCapData));
                case SignatureFormatType.png:
                    using (Image image = RenderSignature(sigCapData))
                    {
                        var ms = new MemoryStream();
                        image.Save(ms, ImageFormat.Png);
                        return Convert.ToBase64String(ms.ToArray());
                    }
                case SignatureFormatType.none:
                case SignatureFormatType.suppressed:
                    return string.Empty;
                default:
                    throw new NotSupportedException("Cannot serialize signature points as " + format);
            }
        }

        /// <summary>
        /// Black strokes on white, on the device's capture size when it reports one, else on the
        /// points' extent.
        /// </summary>
        public static Image RenderSignature(ISigCapData sigCapData)
        {
            Size size = sigCapData.Size;
            if (size.IsEmpty)
            {
                foreach (SigCapPoint p in sigCapData)
                {
                    if (!p.IsPenUp)
                        size = new Size(Math.Max(size.Width, p.X + 1), Math.Max(size.Height, p.Y + 1));
                }
            }
            var bmp = new Bitmap(Math.Max(size.Width, 1), Math.Max(size.Height, 1));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                sigCapData.Render(new GraphicsRenderer(g));
            }
            return bmp;
        }

        private class GraphicsRenderer : ISigCapRenderer
        {
            private readonly Graphics _g;
            private readonly Pen _pen = new Pen(Color.Black, 2);
            private Point _last;

            public GraphicsRenderer(Graphics g)
            {
                _g = g;
            }

            public void Start()
            {
            }

            public void MoveTo(Point pt, bool penDown)
            {
                if (penDown)
                    _g.DrawLine(_pen, _last, pt);
                _last = pt;
            }

            public void Finish()
            {
                _pen.Dispose();
            }
        }
    }
}
