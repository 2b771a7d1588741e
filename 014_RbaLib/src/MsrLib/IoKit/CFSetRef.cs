using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    /// <summary>
    /// A CoreFoundation CFSet (the device list of an IOHIDManager).
    /// </summary>
    internal sealed class CFSetRef : CFTypeRef
    {
        [DllImport(CoreFoundation)]
        private static extern IntPtr CFSetGetCount(IntPtr set);

        [DllImport(CoreFoundation)]
        private static extern void CFSetGetValues(IntPtr set, [Out] IntPtr[] values);

        public CFSetRef(IntPtr handle, bool ownsHandle)
            : base(handle, ownsHandle)
        {
        }

        /// <summary>
        /// The members of the set, each converted by <paramref name="wrap"/>; an invalid set gives
        /// an empty array.
        /// </summary>
        public T[] ToArray<T>(Func<IntPtr, T> wrap)
        {
            if (IsInvalid)
                return new T[0];
            IntPtr[] values = new IntPtr[(int)CFSetGetCount(handle)];
            CFSetGetValues(handle, values);
            return Array.ConvertAll(values, p => wrap(p));
        }
    }
}
