// Stands in for LibUsbDotNet: namespace LibUsbDotNet.Descriptors.
namespace LibUsbDotNet.Descriptors
{
    /// <summary>
    /// USB class codes (bInterfaceClass).
    /// </summary>
    public enum ClassCodeType : byte
    {
        Data = 0x0A,
    }

    public class UsbInterfaceDescriptor
    {
        internal UsbInterfaceDescriptor(ClassCodeType cls)
        {
            Class = cls;
        }

        public ClassCodeType Class { get; private set; }
    }

    public class UsbEndpointDescriptor
    {
        internal UsbEndpointDescriptor(byte endpointId, short maxPacketSize)
        {
            EndpointID = endpointId;
            MaxPacketSize = maxPacketSize;
        }

        public byte EndpointID { get; private set; }

        public short MaxPacketSize { get; private set; }
    }
}
