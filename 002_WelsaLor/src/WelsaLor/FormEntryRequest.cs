using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Direct-POI formEntry: runs a form on the device (numeric or alpha entry, or a custom form
    /// with placeholders) and returns what the customer entered. With a certificate the entered
    /// fields are encrypted to it; certificateSource and authToken let the daemon fetch the
    /// certificate itself.
    /// </summary>
    [XmlRoot("formEntryRequest"), XmlType("formEntryRequest")]
    public class FormEntryRequest : FormEntryCommon<FormEntryResponse>
    {
        public override RequestType RequestType { get { return RequestType.FormEntry; } }

        [XmlElement("formId")]
        public string formId { get; set; }

        [XmlElement("promptId")]
        public string promptId { get; set; }

        [XmlElement("promptType"), DefaultValue(FormPromptType.unspecified)]
        public FormPromptType promptType { get; set; }

        [XmlElement("minLength"), DefaultValue(0)]
        public int minLength { get; set; }

        [XmlElement("maxLength"), DefaultValue(0)]
        public int maxLength { get; set; }

        [XmlElement("formatType"), DefaultValue(FormFormatType.@default)]
        public FormFormatType formatType { get; set; }

        [XmlElement("formatId")]
        public string formatId { get; set; }

        [XmlElement("maskChar")]
        public string maskChar { get; set; }

        [XmlElement("securityMode"), DefaultValue(FormSecurityMode.none)]
        public FormSecurityMode securityMode { get; set; }

        [XmlElement("sigFormat"), DefaultValue(SignatureFormatType.unspecified)]
        public SignatureFormatType sigFormat { get; set; }

        /// <summary>
        /// The certificate(s) to encrypt the entered data to, as base64 DER or PEM text.
        /// </summary>
        [XmlElement("certificate")]
        public string certificate { get; set; }

        [XmlElement("certificateSource")]
        public string certificateSource { get; set; }

        [XmlElement("authToken")]
        public string authToken { get; set; }

        /// <summary>
        /// Selects a canned outcome of the mock form entry ("cancel", "timeout", "sleep.N",
        /// "data.X").
        /// </summary>
        [XmlElement("altConfig")]
        public string altConfig { get; set; }

        private static readonly Regex PemBlock = new Regex("-----BEGIN [^-]+-----(.*?)-----END [^-]+-----", RegexOptions.Singleline);

        /// <summary>
        /// The certificates of the certificate text, or null when there is none; text that is
        /// neither base64 DER nor PEM throws.
        /// </summary>
        public X509Certificate2[] GetCertificates()
        {
            if (certificate == null)
                return null;
            var blocks = new List<string>();
            foreach (Match m in PemBlock.Matches(certificate))
                blocks.Add(m.Groups[1].Value);
            if (blocks.Count == 0)
                blocks.Add(certificate);
            var certs = new List<X509Certificate2>();
            foreach (var block in blocks)
            {
                var collection = new X509Certificate2Collection();
                collection.Import(Convert.FromBase64String(Regex.Replace(block, @"\s", "")));
                foreach (var cert in collection)
                    certs.Add(cert);
            }
            return certs.ToArray();
        }
    }
}
