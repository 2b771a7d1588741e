using System;
using System.Collections.Generic;
using System.IO;
using MsrLib.IoKit;
using USB.HID;

namespace MsrLib
{
    /// <summary>
    /// IUsbUtils over the Windows HID API (setupapi enumeration, hid.dll), handing out the devices
    /// wrapped as IHidDevice.
    /// </summary>
    internal sealed class UsbUtils : IUsbUtils
    {
        private static readonly UsbUtils _instance = new UsbUtils();

        public static IUsbUtils GetUtils()
        {
            return _instance;
        }

        /// <summary>
        /// Passes the setup-information check to the caller's filter as is, and the opened-device
        /// check with the device wrapped as IHidDevice.
        /// </summary>
        private sealed class FilterAdapter : IHidDeviceFilter
        {
            private readonly IUsbDeviceFilter _filter;

            public FilterAdapter(IUsbDeviceFilter filter)
            {
                _filter = filter;
            }

            public bool IsDeviceAcceptable(SetupDeviceInstaller.DeviceInfo deviceInfo, SetupDeviceInstaller.DeviceInterface deviceInterface)
            {
                return _filter.IsDeviceAcceptable(deviceInfo, deviceInterface);
            }

            public bool IsDeviceAcceptable(HidDevice device)
            {
                return _filter.IsDeviceAcceptable(new HidDevWrapper(device));
            }
        }

        public IHidDevice[] FindDevices(IUsbDeviceFilter deviceFilter, UsbDeviceAccess access)
        {
            HidDevice[] devices = HidDevice.FindDevices(deviceFilter == null ? null : new FilterAdapter(deviceFilter), Guid.Empty, (HidDeviceAccess)access);
            return Array.ConvertAll(devices, d => (IHidDevice)new HidDevWrapper(d));
        }

        public IHidDevice OpenDevice(string devicePath, UsbDeviceAccess access)
        {
            return new HidDevWrapper(HidDevice.Open(devicePath, (HidDeviceAccess)access));
        }

        /// <summary>
        /// Writes one line per HID device present: path, ids, names and report sizes.
        /// </summary>
        public void DebugHidDevices(IntPtr hwndParent, TextWriter output)
        {
            foreach (IHidDevice dev in FindDevices(null, UsbDeviceAccess.None))
            {
                using (dev)
                {
                    output.WriteLine("{0}: {1} in/out/feature {2}/{3}/{4}", dev.DevicePath, dev,
                        dev.InputReportByteLength, dev.OutputReportByteLength, dev.FeatureReportByteLength);
                }
            }
        }
    }
}
