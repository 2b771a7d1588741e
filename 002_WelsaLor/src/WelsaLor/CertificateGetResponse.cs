/*
 * XML shape of a certificateGetResponse element, holding a certificate and its id.
 */
using System.Xml.Serialization;

namespace WelsaLor
{
	[XmlRoot("certificateGetResponse")]
	public class CertificateGetResponse
	{
		public string certificate;
		public string certificateId;
	}
}
