using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    /// <summary>
    /// A thread's CoreFoundation run loop, which delivers the IOKit callbacks.
    /// </summary>
    internal sealed class CFRunLoopRef : CFTypeRef
    {
        [DllImport(CoreFoundation)]
        private static extern IntPtr CFRunLoopGetCurrent();

        [DllImport(CoreFoundation)]
        private static extern void CFRunLoopRun();

        [DllImport(CoreFoundation)]
        private static extern void CFRunLoopStop(IntPtr rl);

        public CFRunLoopRef(IntPtr handle, bool ownsHandle)
            : base(handle, ownsHandle)
        {
        }

        /// <summary>
        /// The run loop of the calling thread (borrowed, not released).
        /// </summary>
        public static CFRunLoopRef Current { get { return new CFRunLoopRef(CFRunLoopGetCurrent(), false); } }

        /// <summary>
        /// Runs the calling thread's run loop until Stop is called on it.
        /// </summary>
        public static void RunCurrent()
        {
            CFRunLoopRun();
        }

        public void Stop()
        {
            CFRunLoopStop(handle);
        }
    }
}
