/*
 * Puts one interface over two LibUsbDotNet sources: UsbRegistry entries and IUsbDeviceNotifyInfo
 * objects from device notifications. Each wrapper forwards vendor id, product id, device path and
 * Open to the wrapped object. Dispose does nothing in either wrapper, so disposing one leaves the
 * wrapped object untouched. The two ToString forms differ: the notify wrapper prints only vid:pid,
 * while the registry wrapper appends the full name.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify.Info;
using LibUsbDotNet.Main;

namespace MsrLib
{
    /// <summary>
    /// A handle to either a UsbRegistry or an IUsbDeviceNotifyInfo that doesn't dispose of its contents.
    /// </summary>
    internal abstract class LibUsbDeviceWrapper : IUsbDeviceInfo, IDisposable
    {
        public abstract int VendorId { get; }
        public abstract int ProductId { get; }
        public abstract string DevicePath { get; }

        public abstract bool Open(out UsbDevice device);

        public abstract void Dispose();
    }

    internal class LibUsbDeviceNotifyWrapper : LibUsbDeviceWrapper
    {
        public LibUsbDeviceNotifyWrapper(IUsbDeviceNotifyInfo device)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            this.device = device;
        }

        public override void Dispose()
        {
        }

        public override bool Open(out UsbDevice device)
        {
            // Returns the library's success flag; the out device is filled by the library call.
            return this.device.Open(out device);
        }

        public override int ProductId
        {
            get { return device.IdProduct; }
        }

        public override int VendorId
        {
            get { return device.IdVendor; }
        }

        public override string ToString()
        {
            // Example: vendor 0x1234 and product 0x00ab print as 1234:00ab.
            return string.Format("{0:x4}:{1:x4}", VendorId, ProductId);
        }

        public override string DevicePath
        {
            get
            {
                return device.Name;
            }
        }

        private readonly IUsbDeviceNotifyInfo device;
    }

    internal class LibUsbRegistryWrapper : LibUsbDeviceWrapper
    {
        public LibUsbRegistryWrapper(UsbRegistry registry)
        {
            if (registry == null)
                throw new ArgumentNullException("registry");

            this.reg = registry;
        }

        public override void Dispose()
        {
        }

        public override bool Open(out UsbDevice device)
        {
            return reg.Open(out device);
        }

        public override int VendorId
        {
            get { return reg.Vid; }
        }

        public override int ProductId
        {
            get { return reg.Pid; }
        }

        public override string ToString()
        {
            return string.Format("{0:x4}:{1:x4} ({2})", reg.Vid, reg.Pid, reg.FullName);
        }

        public override string DevicePath
        {
            get
            {
                // The path comes from the registry's symbolic name, while the notify wrapper uses
                // the notification's Name instead.
                return reg.SymbolicName;
            }
        }

        private readonly UsbRegistry reg;
    }
}
