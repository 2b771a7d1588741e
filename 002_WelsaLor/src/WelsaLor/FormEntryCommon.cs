using System.ComponentModel;
using System.Xml.Serialization;
using WelsaLor.TransFlow;

namespace WelsaLor
{
    /// <summary>
    /// What the interactive Direct-POI requests (form entry, signature capture, terms) have in
    /// common: a timeout in milliseconds, the chain flag that keeps the device between requests,
    /// the form's placeholders and display lines.
    /// </summary>
    public abstract class FormEntryCommon<TResponse> : RequestBase, IFormEntryCommon<TResponse>
        where TResponse : ResponseBase, new()
    {
        [XmlElement("timeout"), DefaultValue(0)]
        public int timeout { get; set; }

        [XmlElement("chain"), DefaultValue(false)]
        public bool chain { get; set; }

        [XmlArray("placeholders")]
        [XmlArrayItem("ph")]
        public FormPlaceholder[] placeholders { get; set; }

        [XmlElement("displayData")]
        public DisplayData displayData { get; set; }

        /// <summary>
        /// The request's own placeholders, else those of its display data.
        /// </summary>
        public FormPlaceholder[] GetPlaceholders()
        {
            return placeholders ?? displayData?.placeholders;
        }

        /// <summary>
        /// Never null: a request without display data gives an empty one.
        /// </summary>
        public DisplayData GetDisplayData()
        {
            return displayData ?? new DisplayData();
        }

        public TResponse CreateErrorResponseObject()
        {
            return new TResponse();
        }
    }
}
