/*
 * Holds the outcome of a currency conversion offer for XML output. Its element name comes from the
 * property that holds it, such as dccResults in PaymentResponseData.
 */
using System.Xml.Serialization;

namespace WelsaLor.TransFlow.Events
{
    public class DccResponseData
    {
        #region public properties
        [XmlElement("accepted")]
        public bool Accepted { get; set; }

        /// <summary>
        /// Rates, amounts and scale are strings, so they are written exactly as set, with no
        /// numeric formatting.
        /// </summary>
        [XmlElement("exchangeRate")]
        public string ExchangeRate { get; set; }

        [XmlElement("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }

        [XmlElement("foreignCurrencyScale")]
        public string ForeignCurrencyScale { get; set; }

        [XmlElement("foreignCurrency")]
        public string ForeignCurrency { get; set; }

        [XmlElement("foreignAmount")]
        public string ForeignAmount { get; set; }

        [XmlElement("margin")]
        public string Margin { get; set; }

        [XmlElement("rateSource")]
        public string RateSource { get; set; }

        [XmlElement("rateLifetime")]
        public string RateLifetime { get; set; }
        #endregion
    }
}
