using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    /// <summary>
    /// A CoreFoundation CFString (used as IOKit property keys and run-loop modes).
    /// </summary>
    internal sealed class CFStringRef : CFTypeRef
    {
        [DllImport(CoreFoundation, CharSet = CharSet.Unicode)]
        private static extern IntPtr CFStringCreateWithCharacters(IntPtr alloc, string chars, IntPtr numChars);

        [DllImport(CoreFoundation)]
        private static extern IntPtr CFStringGetLength(IntPtr str);

        [DllImport(CoreFoundation)]
        private static extern void CFStringGetCharacters(IntPtr str, CFRange range, [Out] char[] buffer);

        [DllImport(CoreFoundation)]
        internal static extern IntPtr CFStringGetTypeID();

        public CFStringRef(IntPtr handle, bool ownsHandle)
            : base(handle, ownsHandle)
        {
        }

        public static CFStringRef Create(string s)
        {
            return new CFStringRef(CFStringCreateWithCharacters(IntPtr.Zero, s, (IntPtr)s.Length), true);
        }

        public static string ToString(IntPtr str)
        {
            int len = (int)CFStringGetLength(str);
            char[] buffer = new char[len];
            CFStringGetCharacters(str, new CFRange(0, len), buffer);
            return new string(buffer);
        }

        public override string ToString()
        {
            return ToString(handle);
        }
    }
}
