// Stands in for LibUsbDotNet: bulk endpoints of an opened device over libusb-1.0.
using System;
using System.Runtime.InteropServices;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public abstract class UsbEndpointBase
    {
        private readonly UsbDevice _device;
        private readonly byte _address;

        internal UsbEndpointBase(UsbDevice device, byte address)
        {
            _device = device;
            _address = address;
            EndpointInfo = device.FindEndpoint(address);
        }

        public UsbEndpointInfo EndpointInfo { get; private set; }

        /// <summary>
        /// One bulk transfer; a negative timeout waits without limit. A closed device throws
        /// ObjectDisposedException.
        /// </summary>
        protected ErrorCode Transfer(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            IntPtr h = _device.Handle;
            if (h == IntPtr.Zero)
                throw new ObjectDisposedException("UsbDevice");
            GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                int r = LibUsbNative.libusb_bulk_transfer(h, _address, pin.AddrOfPinnedObject() + offset, count, out transferLength, timeout < 0 ? 0u : (uint)timeout);
                return LibUsbNative.ToErrorCode(r);
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// Transfers are not buffered here, so there is nothing to flush.
        /// </summary>
        public bool Flush()
        {
            return true;
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(UsbDevice device, byte address) : base(device, address)
        {
        }

        public ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            return Transfer(buffer, offset, count, timeout, out transferLength);
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(UsbDevice device, byte address) : base(device, address)
        {
        }

        public ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            return Transfer(buffer, offset, count, timeout, out transferLength);
        }
    }
}
