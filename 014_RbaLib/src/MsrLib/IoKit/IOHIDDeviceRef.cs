using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    /// <summary>
    /// An IOKit IOHIDDevice: its properties, reports and callbacks.
    /// </summary>
    internal sealed class IOHIDDeviceRef : CFTypeRef
    {
        private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";

        [DllImport(IOKit)]
        private static extern IntPtr IOHIDDeviceGetProperty(IntPtr device, IntPtr key);

        [DllImport(IOKit)]
        private static extern int IOHIDDeviceOpen(IntPtr device, IOHIDOptionsType options);

        [DllImport(IOKit)]
        private static extern int IOHIDDeviceSetReport(IntPtr device, IOHIDReportType reportType, IntPtr reportID, byte[] report, IntPtr reportLength);

        [DllImport(IOKit)]
        private static extern int IOHIDDeviceGetReport(IntPtr device, IOHIDReportType reportType, IntPtr reportID, byte[] report, ref IntPtr reportLength);

        [DllImport(IOKit)]
        private static extern void IOHIDDeviceRegisterInputReportCallback(IntPtr device, IntPtr report, IntPtr reportLength, IOHIDReportCallback callback, IntPtr context);

        [DllImport(IOKit)]
        private static extern void IOHIDDeviceRegisterRemovalCallback(IntPtr device, IOHIDCallback callback, IntPtr context);

        [DllImport(IOKit)]
        private static extern void IOHIDDeviceScheduleWithRunLoop(IntPtr device, IntPtr runLoop, IntPtr runLoopMode);

        [DllImport(IOKit)]
        private static extern void IOHIDDeviceUnscheduleFromRunLoop(IntPtr device, IntPtr runLoop, IntPtr runLoopMode);

        [DllImport(CoreFoundation)]
        private static extern IntPtr CFNumberGetTypeID();

        [DllImport(CoreFoundation)]
        private static extern bool CFNumberGetValue(IntPtr number, int theType, out int value);

        private const int kCFNumberSInt32Type = 3;

        public IOHIDDeviceRef(IntPtr handle, bool ownsHandle)
            : base(handle, ownsHandle)
        {
        }

        /// <summary>
        /// A second, owned reference to the same device.
        /// </summary>
        public IOHIDDeviceRef Copy()
        {
            return new IOHIDDeviceRef(CFRetain(handle), true);
        }

        /// <summary>
        /// The property as a string, or null when it is missing or not a string.
        /// </summary>
        public string GetStringProperty(CFStringRef key)
        {
            IntPtr p = IOHIDDeviceGetProperty(handle, key.Handle);
            if (p == IntPtr.Zero || CFGetTypeID(p) != CFStringRef.CFStringGetTypeID())
                return null;
            return CFStringRef.ToString(p);
        }

        /// <summary>
        /// The property as a 32-bit number, or 0 when it is missing or not a number.
        /// </summary>
        public int GetIntProperty(CFStringRef key)
        {
            IntPtr p = IOHIDDeviceGetProperty(handle, key.Handle);
            int value;
            if (p == IntPtr.Zero || CFGetTypeID(p) != CFNumberGetTypeID() || !CFNumberGetValue(p, kCFNumberSInt32Type, out value))
                return 0;
            return value;
        }

        public int OpenDevice(IOHIDOptionsType options)
        {
            return IOHIDDeviceOpen(handle, options);
        }

        /// <summary>
        /// Sends a report; the first byte of the data is the report ID.
        /// </summary>
        public int SetReport(IOHIDReportType type, byte[] data, int offset, int count)
        {
            byte[] report = new byte[count];
            Buffer.BlockCopy(data, offset, report, 0, count);
            return IOHIDDeviceSetReport(handle, type, (IntPtr)report[0], report, (IntPtr)count);
        }

        /// <summary>
        /// Reads a report into the buffer at offset; the byte at offset is the report ID asked for.
        /// nRead is the room on the way in and the length read on the way out.
        /// </summary>
        public int GetReport(IOHIDReportType type, byte[] buffer, int offset, ref int nRead)
        {
            byte[] report = new byte[nRead];
            IntPtr len = (IntPtr)nRead;
            int r = IOHIDDeviceGetReport(handle, type, (IntPtr)buffer[offset], report, ref len);
            nRead = (int)len;
            Buffer.BlockCopy(report, 0, buffer, offset, nRead);
            return r;
        }

        public void RegisterInputReportCallback(IntPtr report, CFIndex reportLength, IOHIDReportCallback callback, IntPtr context)
        {
            IOHIDDeviceRegisterInputReportCallback(handle, report, (IntPtr)reportLength.Value, callback, context);
        }

        public void RegisterRemovalCallback(IOHIDCallback callback, IntPtr context)
        {
            IOHIDDeviceRegisterRemovalCallback(handle, callback, context);
        }

        public void ScheduleWithRunLoop(CFRunLoopRef runLoop, CFStringRef mode)
        {
            IOHIDDeviceScheduleWithRunLoop(handle, runLoop.Handle, mode.Handle);
        }

        public void UnscheduleFromRunLoop(CFRunLoopRef runLoop, CFStringRef mode)
        {
            IOHIDDeviceUnscheduleFromRunLoop(handle, runLoop.Handle, mode.Handle);
        }
    }
}
