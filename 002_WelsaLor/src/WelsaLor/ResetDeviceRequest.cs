using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Direct-POI resetDevice: reboots the device.
    /// </summary>
    [XmlRoot("resetDeviceRequest"), XmlType("resetDeviceRequest")]
    public class ResetDeviceRequest : RequestBase, IRequestBase<ResetDeviceResponse>
    {
        public override RequestType RequestType { get { return RequestType.ResetDevice; } }

        public ResetDeviceResponse CreateErrorResponseObject()
        {
            return new ResetDeviceResponse();
        }
    }
}
