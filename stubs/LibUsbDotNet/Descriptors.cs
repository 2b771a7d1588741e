// Stands in for LibUsbDotNet: namespace LibUsbDotNet.Descriptors.
namespace LibUsbDotNet.Descriptors
{
    /// <summary>
    /// USB class codes (bInterfaceClass).
    /// </summary>
    public enum ClassCodeType : byte
    {
        PerInterface = 0x00,
        Data = 0x0A,
    }

    public class UsbInterfaceDescriptor
    {
        internal UsbInterfaceDescriptor(byte interfaceNumber, ClassCodeType cls)
        {
            InterfaceID = interfaceNumber;
            Class = cls;
        }

        public byte InterfaceID { get; private set; }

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
