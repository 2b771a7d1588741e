using System;
using System.Drawing;
using System.IO;

namespace MsrLib {
    /// <summary>
    /// an ISigCapRenderer that renders on an existing <see cref="System.Drawing.Graphics"/>
    /// device with a given <see cref="System.Drawing.Pen"/>.
    /// </summary>
    /// <example>
    /// <para>Example code to use this class is simple. The first example
    /// prints a signature image onto a printed receipt and the second displays it in a
    /// windows form.</para>
    /// <code>
    /// private void HandleDone(object sender, EventArgs x) {
    ///            sigCap.DisableDrawingNotifications = false;
    ///            string caption = "";
    ///            if(e.DataPoints == null) {
    ///                caption = "No points were logged!";
    ///                sigCap.DisableDrawingNotifications = true;
    ///            } else if(e.DataPoints.Length == 0) {
    ///                caption = "(no points; but that's fine)";
    ///                sigCap.DisableDrawingNotifications = true;
    ///            } else {
    ///                caption = "Signature captured";
    ///            }
    ///            this.label6.Text = caption;
    ///        }
    /// 
    ///        private void DeviceDone(object sender, System.EventArgs arg) {
    ///            if(this.bitmap != null) {
    ///                this.bitmap.Dispose();
    ///            }
    ///            this.bitmap = new GdiSigCapRenderer(sigCap.ImageSize);
    ///            using(GraphicsSigCapRenderer renderer = new GraphicsSigCapRenderer(this.winform_picture.CreateGraphics())) {
    ///                 sigCap.Render(renderer);
    ///            }
    ///            this.winform_picture.Width = sigCap.ImageSize.Width;
    ///            this.winform_picture.Height = sigCap.ImageSize.Height;
    ///            this.winform_picture.Image = this.bitmap.GetBitmap();
    ///            try {
    ///                using(MemoryStream strm = new MemoryStream()) {
    ///                    sigCap.Image.Save(strm, System.Drawing.Imaging.ImageFormat.Png);
    ///                    strm.Flush();
    ///                    this.img_boundcontrol.ImageUrl = "data:image/png;base64," + Convert.ToBase64String(strm.ToArray());
    ///                }
    ///            } catch(Exception ex) {
    ///                MessageBox.Show(ex.ToString());
    ///            }
    /// </code>
    /// </example>
	public class GraphicsSigCapRenderer : ISigCapRenderer {
        private readonly Graphics _g;
        private readonly Pen _pen;
        /// <summary>
        /// Starts at (0,0), so a first pen-down point draws a line from the origin. Send a pen-up
        /// move first.
        /// </summary>
        private Point lastPoint;

        /// <summary>Constructs an instance of this class.</summary>
        /// <param name="g">
        /// The <see cref="System.Drawing.Graphics"/> device to render signature
        /// data to.
        /// </param>
        /// <param name="pen">
        /// A <see cref="System.Drawing.Pen"/> to use when rendering.
        /// </param>
        /// <remarks>
        /// <para>You should probably set g.SmoothingMode = SmoothingMode.AntiAlias
        /// if rendering to a bitmap (which is , what you'll probably do).</para>
        /// </remarks>
        public GraphicsSigCapRenderer(Graphics g, Pen pen) {
            if(g == null) {
                throw new ArgumentNullException("g");
            }
            if(pen == null) {
                throw new ArgumentNullException("pen");
            }
            this._g = g;
            this._pen = pen;
        }

        /// <summary>Does nothing.</summary>
        public void Start() {
        }

        /// <summary>Perform a step of the signature capture.</summary>
        /// <param name="pt">The point to which to perform the operation.</param>
        /// <param name="penDown">If set, pretend the pen is in contact with the device;
        /// otherwise, pretend the pen is inactive.</param>
        public void MoveTo(System.Drawing.Point pt, bool penDown) {
            if(penDown) {
                // The Graphics and Pen stay owned by the caller. This class never disposes them.
                _g.DrawLine(_pen, pt, lastPoint);
            }
            // Updated on pen-up moves too, so the next pen-down stroke starts from where the pen
            // was lifted.
            lastPoint = pt;
        }

        /// <summary>Does nothing.</summary>
        public void Finish() {
        }
    }
}
