using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    /// <summary>
    /// A CoreFoundation object reference. When the wrapper owns the reference (ownsHandle true),
    /// disposing it calls CFRelease; a reference borrowed from a callback or a framework symbol is
    /// wrapped with false and never released.
    /// </summary>
    internal class CFTypeRef : SafeHandle
    {
        internal const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        [DllImport(CoreFoundation)]
        internal static extern IntPtr CFRetain(IntPtr cf);

        [DllImport(CoreFoundation)]
        internal static extern void CFRelease(IntPtr cf);

        [DllImport(CoreFoundation)]
        internal static extern IntPtr CFGetTypeID(IntPtr cf);

        public CFTypeRef(IntPtr handle, bool ownsHandle)
            : base(IntPtr.Zero, ownsHandle)
        {
            SetHandle(handle);
        }

        public override bool IsInvalid { get { return handle == IntPtr.Zero; } }

        public IntPtr Handle { get { return handle; } }

        protected override bool ReleaseHandle()
        {
            CFRelease(handle);
            return true;
        }
    }
}
