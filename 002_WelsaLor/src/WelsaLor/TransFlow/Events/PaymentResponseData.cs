/*
 * Describes the final payment result as XML, putting the server reply beside card type, language,
 * CVM, status, receipt text and conversion results.
 */
using System.Xml.Serialization;

namespace WelsaLor.TransFlow.Events
{
    public class PaymentResponseData
    {
        [XmlElement("serverResponse")]
        public ServerResponseData ServerResponse { get; set; }

        /// <summary>
        /// XmlSerializer calls this by naming convention. serverResponse is left out when
        /// ServerResponse or its ResponseObject is null, so no empty element is written.
        /// </summary>
        public bool ShouldSerializeServerResponse()
        {
            return ServerResponse?.ResponseObject != null;
        }

        [XmlElement("cardType")]
        public string CardType { get; set; }

        [XmlElement("language")]
        public string Language { get; set; }

        [XmlElement("cvm")]
        public PaymentCvm Cvm { get; set; }

        [XmlElement("statusCode")]
        public string StatusCode { get; set; }

        [XmlElement("statusName")]
        public string StatusName { get; set; }

        [XmlElement("statusMessage")]
        public string StatusMessage { get; set; }

        [XmlElement("receiptText")]
        public string ReceiptText { get; set; }

        [XmlElement("dccResults")]
        public DccResponseData DccResults { get; set; }
    }
}
