// Stands in for LibUsbDotNet: the libusb-1.0 calls the replacement classes are built on.
using System;
using System.Runtime.InteropServices;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    internal static class LibUsbNative
    {
        private const string Lib = "libusb-1.0";

        public const int LIBUSB_ERROR_TIMEOUT = -7;
        public const int LIBUSB_ERROR_NO_DEVICE = -4;
        public const int LIBUSB_ERROR_PIPE = -9;
        public const int LIBUSB_ERROR_OVERFLOW = -8;
        public const int LIBUSB_ERROR_INTERRUPTED = -10;

        [DllImport(Lib)] public static extern int libusb_init(out IntPtr ctx);
        [DllImport(Lib)] public static extern void libusb_exit(IntPtr ctx);
        [DllImport(Lib)] public static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport(Lib)] public static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport(Lib)] public static extern IntPtr libusb_ref_device(IntPtr dev);
        [DllImport(Lib)] public static extern void libusb_unref_device(IntPtr dev);
        [DllImport(Lib)] public static extern int libusb_get_device_descriptor(IntPtr dev, out DeviceDescriptor desc);
        [DllImport(Lib)] public static extern byte libusb_get_bus_number(IntPtr dev);
        [DllImport(Lib)] public static extern byte libusb_get_device_address(IntPtr dev);
        [DllImport(Lib)] public static extern int libusb_get_config_descriptor(IntPtr dev, byte index, out IntPtr config);
        [DllImport(Lib)] public static extern void libusb_free_config_descriptor(IntPtr config);
        [DllImport(Lib)] public static extern int libusb_open(IntPtr dev, out IntPtr handle);
        [DllImport(Lib)] public static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] public static extern int libusb_set_configuration(IntPtr handle, int configuration);
        [DllImport(Lib)] public static extern int libusb_reset_device(IntPtr handle);
        [DllImport(Lib)] public static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] public static extern int libusb_set_auto_detach_kernel_driver(IntPtr handle, int enable);
        [DllImport(Lib)] public static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
        [DllImport(Lib)] public static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, IntPtr data, int length, out int transferred, uint timeout);

        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceDescriptor
        {
            public byte bLength, bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
            public ushort idVendor, idProduct, bcdDevice;
            public byte iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ConfigDescriptor
        {
            public byte bLength, bDescriptorType;
            public ushort wTotalLength;
            public byte bNumInterfaces, bConfigurationValue, iConfiguration, bmAttributes, MaxPower;
            public IntPtr interfaces;
            public IntPtr extra;
            public int extra_length;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Interface
        {
            public IntPtr altsetting;
            public int num_altsetting;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct InterfaceDescriptor
        {
            public byte bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints,
                bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface;
            public IntPtr endpoint;
            public IntPtr extra;
            public int extra_length;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EndpointDescriptor
        {
            public byte bLength, bDescriptorType, bEndpointAddress, bmAttributes;
            public ushort wMaxPacketSize;
            public byte bInterval, bRefresh, bSynchAddress;
            public IntPtr extra;
            public int extra_length;
        }

        private static readonly object _lock = new object();
        private static IntPtr _context;

        /// <summary>
        /// The library context, opened on first use. Throws DllNotFoundException when libusb-1.0
        /// is not installed.
        /// </summary>
        public static IntPtr Context
        {
            get
            {
                lock (_lock)
                {
                    if (_context == IntPtr.Zero)
                    {
                        int r = libusb_init(out _context);
                        if (r != 0)
                            throw new InvalidOperationException("libusb_init failed: " + r);
                    }
                    return _context;
                }
            }
        }

        public static void Exit()
        {
            lock (_lock)
            {
                if (_context != IntPtr.Zero)
                {
                    libusb_exit(_context);
                    _context = IntPtr.Zero;
                }
            }
        }

        public static ErrorCode ToErrorCode(int r)
        {
            switch (r)
            {
                case 0: return ErrorCode.None;
                case LIBUSB_ERROR_TIMEOUT: return ErrorCode.IoTimedOut;
                case LIBUSB_ERROR_NO_DEVICE: return ErrorCode.DeviceNotFound;
                case LIBUSB_ERROR_PIPE: return ErrorCode.IoEndpointError;
                case LIBUSB_ERROR_OVERFLOW: return ErrorCode.Overflow;
                case LIBUSB_ERROR_INTERRUPTED: return ErrorCode.IoCancelled;
                default: return ErrorCode.Error;
            }
        }
    }
}
