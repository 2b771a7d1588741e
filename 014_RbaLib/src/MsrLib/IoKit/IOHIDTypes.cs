using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    // Enums and callback types of the IOKit HID API (IOKit/hid/IOHIDKeys.h, IOHIDBase.h).

    internal enum IOHIDReportType
    {
        kIOHIDReportTypeInput = 0,
        kIOHIDReportTypeOutput = 1,
        kIOHIDReportTypeFeature = 2,
    }

    [Flags]
    internal enum IOHIDOptionsType : uint
    {
        kIOHIDOptionsTypeNone = 0,
        kIOHIDOptionsTypeSeizeDevice = 1,
    }

    [Flags]
    internal enum IOHIDManagerOptions : uint
    {
        kIOHIDManagerOptionNone = 0,
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void IOHIDCallback(IntPtr context, int result, IntPtr sender);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void IOHIDDeviceCallback(IntPtr context, int result, IntPtr sender, IntPtr device);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void IOHIDReportCallback(IntPtr context, int result, IntPtr sender, IOHIDReportType type, int reportID, IntPtr report, CFIndex reportLength);
}
