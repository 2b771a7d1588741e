using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Direct-POI devInfo: reports the device's properties and attributes.
    /// </summary>
    [XmlRoot("devInfoRequest"), XmlType("devInfoRequest")]
    public class DevInfoRequest : RequestBase, IRequestBase<DevInfoResponse>
    {
        public override RequestType RequestType { get { return RequestType.DevInfo; } }

        public DevInfoResponse CreateErrorResponseObject()
        {
            return new DevInfoResponse();
        }
    }
}
