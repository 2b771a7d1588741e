// Stands in for LibUsbDotNet: namespace LibUsbDotNet.Main (ids, error codes, the device registry).
using System;
using System.Collections.Generic;
using System.Text;

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// Address of an IN endpoint (bit 0x80 set).
    /// </summary>
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
    }

    /// <summary>
    /// Address of an OUT endpoint.
    /// </summary>
    public enum WriteEndpointID : byte
    {
        Ep02 = 0x02,
    }

    public enum ErrorCode
    {
        None = 0,
        Error = -1,
        IoTimedOut = -2,
        DeviceNotFound = -3,
        IoEndpointError = -4,
        Overflow = -5,
        IoCancelled = -6,
    }

    /// <summary>
    /// A USB device present on the machine, as libusb lists it.
    /// </summary>
    public class UsbRegistry
    {
        private readonly IntPtr _device;
        private readonly LibUsbNative.DeviceDescriptor _descriptor;
        private readonly byte _bus;
        private readonly byte _address;

        /// <summary>
        /// Takes a reference on the libusb device, so it stays valid after the list is freed.
        /// </summary>
        internal UsbRegistry(IntPtr device)
        {
            _device = LibUsbNative.libusb_ref_device(device);
            LibUsbNative.libusb_get_device_descriptor(device, out _descriptor);
            _bus = LibUsbNative.libusb_get_bus_number(device);
            _address = LibUsbNative.libusb_get_device_address(device);
        }

        ~UsbRegistry()
        {
            LibUsbNative.libusb_unref_device(_device);
        }

        internal IntPtr Device { get { return _device; } }
        internal byte Bus { get { return _bus; } }
        internal byte Address { get { return _address; } }
        internal byte NumConfigurations { get { return _descriptor.bNumConfigurations; } }

        public int Vid { get { return _descriptor.idVendor; } }

        public int Pid { get { return _descriptor.idProduct; } }

        /// <summary>
        /// The device node, /dev/bus/usb/BBB/DDD.
        /// </summary>
        public string SymbolicName { get { return string.Format("/dev/bus/usb/{0:000}/{1:000}", _bus, _address); } }

        /// <summary>
        /// Manufacturer and product strings when the device can be opened to read them, else the
        /// vendor and product ids.
        /// </summary>
        public string FullName
        {
            get
            {
                IntPtr h;
                if (LibUsbNative.libusb_open(_device, out h) != 0)
                    return string.Format("{0:x4}:{1:x4}", Vid, Pid);
                try
                {
                    return (ReadString(h, _descriptor.iManufacturer) + " " + ReadString(h, _descriptor.iProduct)).Trim();
                }
                finally
                {
                    LibUsbNative.libusb_close(h);
                }
            }
        }

        private static string ReadString(IntPtr handle, byte index)
        {
            if (index == 0)
                return string.Empty;
            byte[] buf = new byte[256];
            int n = LibUsbNative.libusb_get_string_descriptor_ascii(handle, index, buf, buf.Length);
            return n > 0 ? Encoding.ASCII.GetString(buf, 0, n) : string.Empty;
        }

        public bool Open(out UsbDevice usbDevice)
        {
            usbDevice = null;
            IntPtr h;
            if (LibUsbNative.libusb_open(_device, out h) != 0)
                return false;
            usbDevice = new UsbDevice(this, h);
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0:x4}:{1:x4} {2}", Vid, Pid, SymbolicName);
        }
    }

    /// <summary>
    /// The devices listed by UsbDevice.AllDevices.
    /// </summary>
    public class UsbRegDeviceList : List<UsbRegistry>
    {
    }
}
