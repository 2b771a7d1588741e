using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Direct-POI lineDisplay: shows lines on the device display.
    /// </summary>
    [XmlRoot("lineDisplayRequest"), XmlType("lineDisplayRequest")]
    public class LineDisplayRequest : RequestBase, IRequestBase<LineDisplayResponse>
    {
        public override RequestType RequestType { get { return RequestType.LineDisplay; } }

        public LineDisplayResponse CreateErrorResponseObject()
        {
            return new LineDisplayResponse();
        }
    }
}
