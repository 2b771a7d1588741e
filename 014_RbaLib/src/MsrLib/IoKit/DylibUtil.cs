/*
 * Binds the dynamic-loader calls dlopen, dlsym, dlclose and dlerror from libSystem, and reads
 * exported CFString constants out of a loaded image.
 */
using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    internal static class DylibUtil
    {
        #region libdl reimplementation

        [DllImport("/usr/lib/libSystem.dylib")]
        public static extern int dlclose(IntPtr handle);

        [DllImport("/usr/lib/libSystem.dylib")]
        public static extern IntPtr dlopen(string path, int mode);

        [DllImport("/usr/lib/libSystem.dylib")]
        public static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlerror")]
        private static extern IntPtr dlerror_();

        // IOKit Framework stuff

        // Captures the dereferenced pointer of an exported CFString symbol.

        public static CFStringRef GetCFStringRef(IntPtr handle, string symbol)
        {
            // A missing symbol throws, while a symbol that is found but holds null yields null
            // instead of a wrapper.
            var symAddr = dlsym(handle, symbol);
            if (symAddr == IntPtr.Zero)
                throw new Exception("Couldn't find symbol: " + symbol);

            // The exported symbol is a variable that holds the CFString pointer, so its address is
            // read through once to get the string itself.
            var result = Marshal.ReadIntPtr(symAddr);

            if (result == IntPtr.Zero)
                return null;
            return new CFStringRef(result, false);
        }

        #endregion
    }
}
