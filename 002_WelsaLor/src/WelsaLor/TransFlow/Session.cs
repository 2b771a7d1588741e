/*
 * XML-serializable request and response classes for signing on and off and for beginning and
 * ending a transaction. Each request pairs with its response type through IRequestBase, builds an
 * empty instance of that type in CreateErrorResponseObject, and reports its kind through the
 * RequestType override. Only BeginTransRequest carries a payload, an optional DisplayData.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace WelsaLor.TransFlow{
    [XmlRoot("signOnRequest")]
    [XmlType("signOnRequest")]
    public class SignOnRequest: TransactionStateRequestBase, IRequestBase<SignOnResponse>
    {
        /// <summary>
        /// Returns a new, empty response of the type paired with this request.
        /// </summary>
        public SignOnResponse CreateErrorResponseObject()
        {
            return new SignOnResponse();
        }
        public override RequestType RequestType { get { return RequestType.SignOn; } }
    }

    [XmlRoot("signOffRequest")]
    [XmlType("signOffRequest")]
    public class SignOffRequest : TransactionStateRequestBase, IRequestBase<SignOffResponse>
    {
        public SignOffResponse CreateErrorResponseObject()
        {
            return new SignOffResponse();
        }
        /// <summary>
        /// Hidden from designers, IntelliSense and XML output. It has no setter and always reads 0.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [XmlIgnore]
        public int tranCookie
        {
            get { return 0; }
        }
        public override RequestType RequestType { get { return RequestType.SignOff; } }
    }

    [XmlRoot("endTransRequest")]
    [XmlType("endTransRequest")]
    public class EndTransRequest: TransactionStateRequestBase, IRequestBase<EndTransResponse>
    {
        public EndTransResponse CreateErrorResponseObject()
        {
            return new EndTransResponse();
        }
        public override RequestType RequestType { get { return RequestType.EndTrans; } }
    }
    [XmlRoot("endTransResponse")]
    [XmlType("endTransResponse")]
    public class EndTransResponse: TransactionSessionResponseBase
    {
    }

    [XmlRoot("beginTransRequest")]
    [XmlType("beginTransRequest")]
    public class BeginTransRequest: TransactionStateRequestBase, IRequestBase<BeginTransResponse>
    {
        /// <summary>
        /// Written as a displayData child element when present.
        /// </summary>
        [XmlElement("displayData")]
        public DisplayData DisplayData { get; set; }

        public BeginTransResponse CreateErrorResponseObject()
        {
            return new BeginTransResponse();
        }
        public override RequestType RequestType { get { return RequestType.BeginTrans; } }
    }

    [XmlRoot("beginTransResponse")]
    [XmlType("beginTransResponse")]
    public class BeginTransResponse: TransactionSessionResponseBase
    { }

    [XmlRoot("displayData")]
    [XmlType("displayData")]
    public class DisplayData
    {
        [XmlElement("clearDisplay")]
        public bool? ClearDisplay { get; set; }

        /// <summary>
        /// XmlSerializer looks up this ShouldSerialize method by name, so a null ClearDisplay
        /// leaves the clearDisplay element out of the XML.
        /// </summary>
        public bool ShouldSerializeClearDisplay()
        {
            return ClearDisplay.HasValue;
        }

        /// <summary>
        /// The wrapper holds one line element per string, so {"A","B"} becomes scrollingLines
        /// containing two line elements.
        /// </summary>
        [XmlArray("scrollingLines")]
        [XmlArrayItem("line")]
        public string[] scrollingLines { get; set; }

        /// <summary>
        /// Uses the same wrapper layout, with one ph element per placeholder.
        /// </summary>
        [XmlArray("placeholders")]
        [XmlArrayItem("ph")]
        public FormPlaceholder[] placeholders { get; set; }
    }
}
