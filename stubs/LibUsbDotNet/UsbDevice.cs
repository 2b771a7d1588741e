// Stands in for LibUsbDotNet: an opened USB device over libusb-1.0.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using LibUsbDotNet.Descriptors;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>
    /// Operations on the whole device (configuration and interfaces).
    /// </summary>
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);

        bool ClaimInterface(int interfaceID);

        bool ResetDevice();
    }

    public class UsbDevice : IUsbDevice
    {
        private readonly UsbRegistry _registry;
        private IntPtr _handle;
        private ReadOnlyCollection<UsbConfigInfo> _configs;

        internal UsbDevice(UsbRegistry registry, IntPtr handle)
        {
            _registry = registry;
            _handle = handle;
            // Linux: a kernel driver bound to an interface is detached when it is claimed.
            LibUsbNative.libusb_set_auto_detach_kernel_driver(handle, 1);
        }

        internal IntPtr Handle { get { return _handle; } }

        /// <summary>
        /// Every USB device present; empty when libusb-1.0 is not installed.
        /// </summary>
        public static UsbRegDeviceList AllDevices
        {
            get
            {
                UsbRegDeviceList result = new UsbRegDeviceList();
                IntPtr ctx;
                try
                {
                    ctx = LibUsbNative.Context;
                }
                catch (DllNotFoundException)
                {
                    return result;
                }
                IntPtr list;
                long n = (long)LibUsbNative.libusb_get_device_list(ctx, out list);
                if (n < 0)
                    return result;
                try
                {
                    for (int i = 0; i < n; ++i)
                        result.Add(new UsbRegistry(Marshal.ReadIntPtr(list, i * IntPtr.Size)));
                }
                finally
                {
                    LibUsbNative.libusb_free_device_list(list, 1);
                }
                return result;
            }
        }

        /// <summary>
        /// Releases the library; it is opened again on the next use.
        /// </summary>
        public static void Exit()
        {
            try
            {
                LibUsbNative.Exit();
            }
            catch (DllNotFoundException)
            {
            }
        }

        public UsbRegistry UsbRegistryInfo { get { return _registry; } }

        public string DevicePath { get { return _registry.SymbolicName; } }

        public ReadOnlyCollection<UsbConfigInfo> Configs
        {
            get
            {
                if (_configs == null)
                    _configs = new ReadOnlyCollection<UsbConfigInfo>(ReadConfigs());
                return _configs;
            }
        }

        private List<UsbConfigInfo> ReadConfigs()
        {
            var configs = new List<UsbConfigInfo>();
            for (byte c = 0; c < _registry.NumConfigurations; ++c)
            {
                IntPtr pConfig;
                if (LibUsbNative.libusb_get_config_descriptor(_registry.Device, c, out pConfig) != 0)
                    continue;
                try
                {
                    var cd = (LibUsbNative.ConfigDescriptor)Marshal.PtrToStructure(pConfig, typeof(LibUsbNative.ConfigDescriptor));
                    var interfaces = new List<UsbInterfaceInfo>();
                    int ifSize = Marshal.SizeOf(typeof(LibUsbNative.Interface));
                    int altSize = Marshal.SizeOf(typeof(LibUsbNative.InterfaceDescriptor));
                    int epSize = Marshal.SizeOf(typeof(LibUsbNative.EndpointDescriptor));
                    for (int i = 0; i < cd.bNumInterfaces; ++i)
                    {
                        var itf = (LibUsbNative.Interface)Marshal.PtrToStructure(cd.interfaces + i * ifSize, typeof(LibUsbNative.Interface));
                        for (int a = 0; a < itf.num_altsetting; ++a)
                        {
                            var id = (LibUsbNative.InterfaceDescriptor)Marshal.PtrToStructure(itf.altsetting + a * altSize, typeof(LibUsbNative.InterfaceDescriptor));
                            var endpoints = new List<UsbEndpointInfo>();
                            for (int e = 0; e < id.bNumEndpoints; ++e)
                            {
                                var ed = (LibUsbNative.EndpointDescriptor)Marshal.PtrToStructure(id.endpoint + e * epSize, typeof(LibUsbNative.EndpointDescriptor));
                                endpoints.Add(new UsbEndpointInfo(new UsbEndpointDescriptor(ed.bEndpointAddress, (short)ed.wMaxPacketSize)));
                            }
                            interfaces.Add(new UsbInterfaceInfo(new UsbInterfaceDescriptor((ClassCodeType)id.bInterfaceClass), endpoints));
                        }
                    }
                    configs.Add(new UsbConfigInfo(cd.bConfigurationValue, interfaces));
                }
                finally
                {
                    LibUsbNative.libusb_free_config_descriptor(pConfig);
                }
            }
            return configs;
        }

        internal UsbEndpointInfo FindEndpoint(byte address)
        {
            foreach (UsbConfigInfo c in Configs)
                foreach (UsbInterfaceInfo i in c.InterfaceInfoList)
                    foreach (UsbEndpointInfo e in i.EndpointInfoList)
                        if (e.Descriptor.EndpointID == address)
                            return e;
            return null;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(this, (byte)readEndpointID);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(this, (byte)writeEndpointID);
        }

        public bool SetConfiguration(byte config)
        {
            return LibUsbNative.libusb_set_configuration(_handle, config) == 0;
        }

        public bool ClaimInterface(int interfaceID)
        {
            return LibUsbNative.libusb_claim_interface(_handle, interfaceID) == 0;
        }

        public bool ResetDevice()
        {
            return LibUsbNative.libusb_reset_device(_handle) == 0;
        }

        public bool Close()
        {
            IntPtr h = _handle;
            _handle = IntPtr.Zero;
            if (h == IntPtr.Zero)
                return false;
            LibUsbNative.libusb_close(h);
            return true;
        }
    }
}
