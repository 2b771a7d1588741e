/*
 * Internal USB/HID abstractions: an access-mode enum, a filter that accepts or rejects devices,
 * utilities to list and open HID devices, and a disposable view of vendor and product ids.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using SetupDeviceInstaller;
using MsrLib.IoKit;

namespace MsrLib {
    internal enum UsbDeviceAccess : uint
    {
        None = 0,
        Read = 1,
        Write = 2,
        /// <summary>
        /// 3 equals Read | Write (1 | 2).
        /// </summary>
        ReadWrite = 3,
    }

    internal interface IUsbDeviceFilter
    {
        /// <summary>
        /// One overload checks the enumeration info and interface, and the other checks an already
        /// opened HID device.
        /// </summary>
        Boolean IsDeviceAcceptable(DeviceInfo deviceInfo, DeviceInterface deviceInterface);

        Boolean IsDeviceAcceptable(IHidDevice device);
    }

    internal interface IUsbUtils
    {
        void DebugHidDevices(IntPtr hwndParent, TextWriter output);
        IHidDevice[] FindDevices(IUsbDeviceFilter deviceFilter, UsbDeviceAccess access);

        IHidDevice OpenDevice(String devicePath, UsbDeviceAccess access);
    }

    internal interface IUsbDeviceInfo : IDisposable {
        int VendorId { get; }
        int ProductId { get;  }
    }
}
