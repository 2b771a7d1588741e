using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    /// <summary>
    /// An IOKit IOHIDManager: lists the HID devices and reports new ones.
    /// </summary>
    internal sealed class IOHIDManagerRef : CFTypeRef
    {
        private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";

        [DllImport(IOKit, EntryPoint = "IOHIDManagerCreate")]
        private static extern IntPtr IOHIDManagerCreate_(IntPtr allocator, IOHIDManagerOptions options);

        [DllImport(IOKit)]
        private static extern IntPtr IOHIDManagerCopyDevices(IntPtr manager);

        [DllImport(IOKit)]
        private static extern void IOHIDManagerSetDeviceMatching(IntPtr manager, IntPtr matching);

        [DllImport(IOKit)]
        private static extern void IOHIDManagerScheduleWithRunLoop(IntPtr manager, IntPtr runLoop, IntPtr runLoopMode);

        [DllImport(IOKit)]
        private static extern void IOHIDManagerRegisterDeviceMatchingCallback(IntPtr manager, IOHIDDeviceCallback callback, IntPtr context);

        [DllImport(IOKit)]
        private static extern int IOHIDManagerClose(IntPtr manager, IOHIDOptionsType options);

        public IOHIDManagerRef(IntPtr handle, bool ownsHandle)
            : base(handle, ownsHandle)
        {
        }

        public static IOHIDManagerRef IOHIDManagerCreate(IntPtr allocator, IOHIDManagerOptions options)
        {
            return new IOHIDManagerRef(IOHIDManagerCreate_(allocator, options), true);
        }

        public CFSetRef GetDeviceList()
        {
            return new CFSetRef(IOHIDManagerCopyDevices(handle), true);
        }

        /// <summary>
        /// IntPtr.Zero (no dictionary) matches every HID device.
        /// </summary>
        public void SetDeviceMatching(IntPtr matching)
        {
            IOHIDManagerSetDeviceMatching(handle, matching);
        }

        public void ScheduleWithRunLoop(CFRunLoopRef runLoop, CFStringRef mode)
        {
            IOHIDManagerScheduleWithRunLoop(handle, runLoop.Handle, mode.Handle);
        }

        public void RegisterDeviceMatchingCallback(IOHIDDeviceCallback callback, IntPtr context)
        {
            IOHIDManagerRegisterDeviceMatchingCallback(handle, callback, context);
        }

        public int CloseManager()
        {
            return IOHIDManagerClose(handle, IOHIDOptionsType.kIOHIDOptionsTypeNone);
        }
    }
}
