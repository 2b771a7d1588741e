// Stands in for LibUsbDotNet: namespace LibUsbDotNet.Info (a configuration's interfaces and endpoints).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LibUsbDotNet.Descriptors;

namespace LibUsbDotNet.Info
{
    public class UsbConfigInfo
    {
        internal UsbConfigInfo(byte configurationValue, IList<UsbInterfaceInfo> interfaces)
        {
            ConfigurationValue = configurationValue;
            InterfaceInfoList = new ReadOnlyCollection<UsbInterfaceInfo>(interfaces);
        }

        internal byte ConfigurationValue { get; private set; }

        public ReadOnlyCollection<UsbInterfaceInfo> InterfaceInfoList { get; private set; }
    }

    public class UsbInterfaceInfo
    {
        internal UsbInterfaceInfo(UsbInterfaceDescriptor descriptor, IList<UsbEndpointInfo> endpoints)
        {
            Descriptor = descriptor;
            EndpointInfoList = new ReadOnlyCollection<UsbEndpointInfo>(endpoints);
        }

        public UsbInterfaceDescriptor Descriptor { get; private set; }

        public ReadOnlyCollection<UsbEndpointInfo> EndpointInfoList { get; private set; }
    }

    public class UsbEndpointInfo
    {
        internal UsbEndpointInfo(UsbEndpointDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public UsbEndpointDescriptor Descriptor { get; private set; }
    }
}
