using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MsrLib {
    /// <summary>
    /// An <see cref="ISigCapRenderer"/> that renders directly into a 1-bpp Windows GDI DIB section.
    /// </summary>
    /// <remarks>
    /// <para>This class renders into its own GDI device context. If you have access to an
    /// existing Graphics object and wish to render onto it, you should use the
    /// <see cref="MsrLib.GraphicsSigCapRenderer"/> class.</para>
    /// <para>Most of this class's magic comes from the SafeHandle and CriticalFinalizerObject
    /// classes.</para>
    /// </remarks>
    /// <example>
    /// <para>The code to use this class is simple.  It's not advisable to render to a form
    /// in an event handler for the <see cref="MsrLib.ISigCap.DrawingDataChanged">
    /// DrawingDataChanged event</see> because that event is triggered in response to every
    /// data point that the signature capture device sends.</para>
    /// <para>One easy method of doing this, and the method used in the example, is to
    /// to display the rendered signature on a Windows form:</para>
    /// <code>
    /// sigCap.SignatureDeviceInformationChanged += delegate {
    ///        if(sigCap.ValidDataV3) {
    ///            try {
    ///                /* load from sigCap.ByteArrayBitmap */
    ///                using(IsigCapRenderer renderer = new GdiSigCapRenderer(21, 6, 500)) {
    ///                    Bitmap bitmap;
    ///                    render.Start();
    ///                    sigCap.Render(renderer);
    ///                    renderer.Finish();
    ///                    bitmap = renderer.GetBitmap();
    ///                    this.signaturePictureBox.Image = bitmap;
    ///                }
    ///            } catch(Exception x) {
    ///                MessageBox.Show(x.ToString());
    /// </code>
    /// </example>
    public class GdiSigCapRenderer : ISigCapRenderer, IDisposable
    {
        // returns true or false
        [DllImport("gdi32")]
        private static extern bool GdiFlush();

        /// <summary>
        /// Returns a CreatedDC so the memory DC is freed with DeleteDC when the handle is released.
        /// </summary>
        [DllImport("gdi32")]
        private static extern CreatedDC CreateCompatibleDC(HDC hdc);

        /// <summary>
        /// The IntPtr overload lets a null handle be passed, which creates a DC compatible with the
        /// screen.
        /// </summary>
        [DllImport("gdi32")]
        private static extern CreatedDC CreateCompatibleDC(IntPtr hdc);

        /// <summary>
        /// The returned HBITMAP SafeHandle owns the section and deletes it with DeleteObject. The
        /// ppvBits pointer is not kept.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern HBITMAP CreateDIBSection(HDC hdc, [In]ref BITMAPINFO pbmi, int use_1, out IntPtr ppvBits, IntPtr hSection, int dwOffset);

        private const int BI_RGB = 0;

        /// <summary>
        /// The field order follows the GDI layout: blue, green, red, reserved. The constructor
        /// takes red first, but the fields stay in GDI order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RGBQUAD
        {
            public byte Blue;
            public byte Green;
            public byte Red;
            public byte Reserved;

            public RGBQUAD(byte red, byte green, byte blue)
            {
                this.Red = red;
                this.Green = green;
                this.Blue = blue;
                this.Reserved = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER Header;

            /// <summary>
            /// Exactly two palette entries, because a 1-bpp DIB indexes only colors 0 and 1.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public RGBQUAD[]  Colors;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int    biSize;
            public int    biWidth;
            public int    biHeight;
            public short  biPlanes;
            public short  biBitCount;
            public int    biCompression;
            public int    biSizeImage;
            public int    biXPelsPerMeter;
            public int    biYPelsPerMeter;
            public int    biClrUsed;
            public int    biClrImportant;
        }

        /// <summary>
        /// A SafeHandle for GDI objects that calls DeleteObject on release when it owns the handle.
        /// A zero handle counts as invalid and is never released.
        /// </summary>
        private class HGDIOBJ : SafeHandle {
            [DllImport("gdi32")]
            protected static extern bool DeleteObject(IntPtr hObject);

            public HGDIOBJ() : base(IntPtr.Zero, true) {}
            public HGDIOBJ(IntPtr handle) : this(handle, true) {}
            /// <summary>
            /// The base is given zero and SetHandle runs only for a nonzero handle, so a failed GDI
            /// call gives an invalid handle that is never freed.
            /// </summary>
            public HGDIOBJ(IntPtr handle, bool ownsHandle) : base(IntPtr.Zero, ownsHandle) {
                if(handle != IntPtr.Zero) {
                    SetHandle(handle);
                }
            }

            public override bool IsInvalid { get { return handle == IntPtr.Zero; } }

            protected override bool ReleaseHandle() {
                return DeleteObject(this.handle);
            }
        }

        /// <summary>
        /// The owning form deletes the bitmap. The non-owning form wraps a bitmap that was selected
        /// out of a DC and must not be deleted.
        /// </summary>
        private class HBITMAP : HGDIOBJ {
            public HBITMAP() : base(IntPtr.Zero) {}
            public HBITMAP(IntPtr handle) : base(handle) {}
            public HBITMAP(IntPtr handle, bool ownsHandle) : base(handle, ownsHandle) {}
        }

        /// <summary>
        /// A device-context handle. Subclasses decide how it is freed: DeleteDC, ReleaseDC, or
        /// Graphics.ReleaseHdc.
        /// </summary>
        private abstract class HDC : SafeHandle {
            [DllImport("gdi32")]
            private static extern IntPtr SelectObject(HDC hdc, HGDIOBJ hgdiobj);

            [DllImport("gdi32")]
            private static extern bool MoveToEx(HDC hdc, int x, int y, out System.Drawing.Point oldPosition);

            [DllImport("gdi32")]
            private static extern bool MoveToEx(HDC hdc, int x, int y, IntPtr zero);

            [DllImport("gdi32")]
            private static extern bool LineTo(HDC hdc, int x, int y);

            protected HDC() : base(IntPtr.Zero, true) {}
            protected HDC(IntPtr handle) : this(handle, true) {}
            protected HDC(IntPtr handle, bool ownsHandle) : base(IntPtr.Zero, ownsHandle) {
                if(handle != IntPtr.Zero) {
                    SetHandle(handle);
                }
            }

            public override bool IsInvalid { get { return handle == IntPtr.Zero; } }

            public HBITMAP SelectBitmap(HBITMAP newBitmap) {
                if(newBitmap == null) {
                    throw new ArgumentNullException("newBitmap");
                }
                // SelectObject returns the bitmap that was selected before. Zero means the call
                // failed.
                IntPtr oldBmp = SelectObject(this, newBitmap);
                if(oldBmp == IntPtr.Zero) {
                    throw new SystemException("SelectObject() failed!");
                }
                // The previous bitmap still belongs to GDI's default for the DC, so it is wrapped
                // without ownership and never deleted.
                return new HBITMAP(oldBmp, false);
            }

            public void LineTo(System.Drawing.Point pt) {
                if(!LineTo(this, pt.X, pt.Y)) {
                    throw new System.Exception("LineTo failed!");
                }
            }

            public void MoveTo(System.Drawing.Point pt) {
                // Passing IntPtr.Zero skips returning the old position.
                if(!MoveToEx(this, pt.X, pt.Y, IntPtr.Zero)) {
                    throw new System.Exception("MoveToEx failed!");
                }
            }
        }

        /// <summary>
        /// Wraps an HDC borrowed from a Graphics object. The Graphics stays locked until ReleaseHdc
        /// runs.
        /// </summary>
        private class GraphicsHDC : HDC {
            private readonly System.Drawing.Graphics g;

            public GraphicsHDC(System.Drawing.Graphics g) : this(g, g.GetHdc(), true) {}

            public GraphicsHDC(System.Drawing.Graphics g, IntPtr hdc, bool ownsHandle) : base(IntPtr.Zero, ownsHandle) {
                this.g = g;
                SetHandle(hdc);
            }

            /// <summary>
            /// The HDC goes back to the Graphics on explicit dispose only. A finalizer cannot touch
            /// the managed Graphics object.
            /// </summary>
            protected override void Dispose(bool disposing) {
                if(disposing) {
                    g.ReleaseHdc(this.handle);
                    // Marked invalid so the base class does not try to release it a second time.
                    SetHandleAsInvalid();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// There is nothing to free here, since the HDC belongs to the Graphics object.
            /// </summary>
            protected override bool ReleaseHandle() {
                return true;
            }
        }

        private class CreatedDC : HDC {
            [DllImport("gdi32")]
            protected static extern bool DeleteDC(IntPtr hdc);

            public CreatedDC() : base(IntPtr.Zero) {}
            public CreatedDC(IntPtr handle) : this(handle, true) {}
            public CreatedDC(IntPtr handle, bool ownsHandle) : base(handle, ownsHandle) {}

            protected override bool ReleaseHandle() {
                return DeleteDC(this.handle);
            }
        }

        /// <summary>
        /// A DC taken from a window must go back through ReleaseDC with the same hwnd, so hwnd is
        /// stored.
        /// </summary>
        private class GottenDC : HDC {
            private IntPtr hwnd;

            [DllImport("gdi32")]
            protected static extern bool ReleaseDC(IntPtr hwnd, IntPtr hdc);

            public GottenDC(IntPtr hwnd, IntPtr handle) : this(hwnd, handle, true) {}
            public GottenDC(IntPtr hwnd, IntPtr handle, bool ownsHandle) : base(handle, ownsHandle) {
                this.hwnd = hwnd;
            }

            protected override bool ReleaseHandle() {
                return ReleaseDC(this.hwnd, this.handle);
            }
        }

        /// <summary>
        /// The memory DC with dib_section selected into it. It is set to null after Dispose.
        /// </summary>
        private HDC             hdc;
        /// <summary>
        /// The bitmap that was in the DC originally. It must be selected back before the DC is
        /// deleted.
        /// </summary>
        private HBITMAP         old_bitmap;
        private HBITMAP         dib_section;

        /// <summary>
        /// Initializes an instance of GdiSigCapRenderer.
        /// </summary>
        /// <param name="bitmapSize">The size of the bitmap.</param>
        public GdiSigCapRenderer(System.Drawing.Size bitmapSize) : this(bitmapSize, PixelFormat.Format1bppIndexed) {}

        /// <summary>
        /// Initializes an instance of GdiSigCapRenderer.
        /// </summary>
        /// <param name="bitmapSize">The size of the bitmap.</param>
        /// <param name="pixelFormat">The bitmap's pixel format. For the time
        /// being this MUST be <see cref="System.Drawing.Imaging.PixelFormat.Format1bppIndexed" />.</param>
        protected GdiSigCapRenderer(System.Drawing.Size bitmapSize, PixelFormat pixelFormat) {
            // Only 1 bpp is handled, because the header and two-color palette below are fixed for
            // it.
            if(pixelFormat != PixelFormat.Format1bppIndexed) {
                throw new NotSupportedException("At present, only Format1bppIndexed is supported");
            }
            this.hdc = CreateCompatibleDC(IntPtr.Zero);
            BITMAPINFO bitmapInfo = new BITMAPINFO();
            bitmapInfo.Header.biSize          = Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            bitmapInfo.Header.biWidth         = bitmapSize.Width;
            // A positive height makes a bottom-up DIB, but GDI drawing coordinates still start at
            // the top left.
            bitmapInfo.Header.biHeight        = bitmapSize.Height;
            bitmapInfo.Header.biPlanes        = 1;
            bitmapInfo.Header.biBitCount      = 1;
            bitmapInfo.Header.biCompression   = BI_RGB;
            // With BI_RGB, zero lets GDI compute the image size. For example, a width of 500 rows
            // up to 64 bytes per row (DWORD aligned).
            bitmapInfo.Header.biSizeImage     = 0;
            bitmapInfo.Header.biXPelsPerMeter = 0;
            bitmapInfo.Header.biYPelsPerMeter = 0;
            bitmapInfo.Header.biClrUsed       = 0;
            bitmapInfo.Header.biClrImportant  = 0;
            // Index 0 is white and index 1 is black. The new DIB is zero-filled, so it starts all
            // white.
            bitmapInfo.Colors = new RGBQUAD[] {
                new RGBQUAD(255, 255, 255),
                new RGBQUAD(0, 0, 0)
            };
            IntPtr bits;
            // Usage 0 means the color table holds RGB values, not palette indices.
            this.dib_section = CreateDIBSection(this.hdc, ref bitmapInfo, 0, out bits, IntPtr.Zero, 0);
            if(this.dib_section == null || this.dib_section.IsInvalid) {
                // The DC is closed here because the constructor throws and Dispose will never be
                // called.
                this.hdc.Close();
                throw new Exception("CreateDIBSection failed!");
            }
            // The DIB must be selected into the DC before any LineTo can draw on it.
            this.old_bitmap = this.hdc.SelectBitmap(this.dib_section);
        }

        /// <summary>
        /// Disposes this instance of <see cref="GdiSigCapRenderer" />.
        /// </summary>
        public void Dispose() {
            if(this.hdc != null) {
                if(this.old_bitmap != null) {
                    // The original bitmap is selected back first, so the DIB is no longer in a DC
                    // when the DC is deleted.
                    this.hdc.SelectBitmap(this.old_bitmap);
                    old_bitmap = null;
                }
                hdc.Dispose();
                hdc = null;
            }
            // dib_section is not set to null after disposal, so GetBitmap's null check does not
            // catch use after Dispose.
            if(this.dib_section != null) {
                dib_section.Dispose();
            }
        }

        /// <summary>Finishes rendering by acquiring a System.Drawing.Bitmap object.</summary>
        /// <returns>The rendered signature</returns>
        public System.Drawing.Bitmap GetBitmap() {
            if(dib_section == null) {
                throw new System.ObjectDisposedException("GdiSigCapRenderer");
            }
            // FromHbitmap copies the pixels into a new Bitmap, which the caller owns and must
            // dispose separately from this renderer.
            return System.Drawing.Image.FromHbitmap(dib_section.DangerousGetHandle());
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void Start() {
        }

        /// <summary>Perform a pen move or pen draw action.</summary>
        /// <param name="newPoint">The point at the end of the operation.</param>
        /// <param name="penDown">If true, act like the pen is down on the pad, otherwise
        /// balance it in the air.</param>
        public void MoveTo(System.Drawing.Point newPoint, bool penDown) {
            // Drawing uses the DC's current pen and position. The first point should be a pen-up
            // move, or the line starts from the DC's default position.
            if(penDown) {
                this.hdc.LineTo(newPoint);
            } else {
                this.hdc.MoveTo(newPoint);
            }
        }

        /// <summary>Does nothing.</summary>
        public void Finish() {
        }
    }
}
