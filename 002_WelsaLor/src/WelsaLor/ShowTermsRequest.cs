using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Direct-POI showTerms: shows terms and conditions (the main text, then any alternate texts)
    /// and asks the customer to accept them, with a signature when signatureConfirmation is set.
    /// </summary>
    [XmlRoot("showTermsRequest"), XmlType("showTermsRequest")]
    public class ShowTermsRequest : FormEntryCommon<ShowTermsResponse>
    {
        public override RequestType RequestType { get { return RequestType.TermsAndConditions; } }

        [XmlElement("formId")]
        public string formId { get; set; }

        [XmlElement("termsText")]
        public string termsText { get; set; }

        [XmlElement("alternateTermsText")]
        public string[] AlternateTermsText { get; set; }

        [XmlElement("signatureConfirmation"), DefaultValue(false)]
        public bool signatureConfirmation { get; set; }

        [XmlElement("sigFormat"), DefaultValue(SignatureFormatType.unspecified)]
        public SignatureFormatType sigFormat { get; set; }
    }
}
