/*
 * Loads the macOS CoreFoundation framework once through dlopen in the static constructor. It then
 * resolves exported CFString constants by symbol name through DylibUtil against that handle. Each
 * named constant is cached in its own static field the first time it is read.
 */
using System;

namespace MsrLib.IoKit
{
    internal static class CoreFoundationLibrary
    {
        private static readonly IntPtr handle;

        static CoreFoundationLibrary()
        {
            handle = DylibUtil.dlopen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
        }

        public static IntPtr Handle { get { return handle; } }

        public static CFStringRef GetCFStringRef(string name)
        {
            return DylibUtil.GetCFStringRef(Handle, name);
        }

        /// <summary>
        /// The cache is filled only while it is null, so a lookup that yields null is retried on
        /// the next access.
        /// </summary>
        public static CFStringRef GetCFStringRef(ref CFStringRef cache, string name)
        {
            if (cache == null)
                cache = DylibUtil.GetCFStringRef(Handle, name);
            return cache;
        }

        private static CFStringRef _kCFRunLoopDefaultMode;
        public static CFStringRef kCFRunLoopDefaultMode { get { return GetCFStringRef(ref _kCFRunLoopDefaultMode, "kCFRunLoopDefaultMode"); } }

        private static CFStringRef _kCFRunLoopCommonModes;
        public static CFStringRef kCFRunLoopCommonModes { get { return GetCFStringRef(ref _kCFRunLoopCommonModes, "kCFRunLoopCommonModes"); } }
    }
}
