using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// OPI TransCurrency: ISO 4217 currencies, named by their letter code and written as their numeric code.
    /// The name is what the gateway request carries.
    /// </summary>
    public enum CurrencyCode
    {
        /// <summary>Not set.</summary>
        NONE,
        [XmlEnum("784")]
        AED,
        [XmlEnum("036")]
        AUD,
        [XmlEnum("986")]
        BRL,
        [XmlEnum("124")]
        CAD,
        [XmlEnum("756")]
        CHF,
        [XmlEnum("156")]
        CNY,
        [XmlEnum("203")]
        CZK,
        [XmlEnum("208")]
        DKK,
        [XmlEnum("978")]
        EUR,
        [XmlEnum("826")]
        GBP,
        [XmlEnum("344")]
        HKD,
        [XmlEnum("348")]
        HUF,
        [XmlEnum("360")]
        IDR,
        [XmlEnum("376")]
        ILS,
        [XmlEnum("356")]
        INR,
        [XmlEnum("352")]
        ISK,
        [XmlEnum("392")]
        JPY,
        [XmlEnum("410")]
        KRW,
        [XmlEnum("484")]
        MXN,
        [XmlEnum("458")]
        MYR,
        [XmlEnum("578")]
        NOK,
        [XmlEnum("554")]
        NZD,
        [XmlEnum("608")]
        PHP,
        [XmlEnum("985")]
        PLN,
        [XmlEnum("634")]
        QAR,
        [XmlEnum("643")]
        RUB,
        [XmlEnum("682")]
        SAR,
        [XmlEnum("752")]
        SEK,
        [XmlEnum("702")]
        SGD,
        [XmlEnum("764")]
        THB,
        [XmlEnum("949")]
        TRY,
        [XmlEnum("901")]
        TWD,
        [XmlEnum("840")]
        USD,
        [XmlEnum("704")]
        VND,
        [XmlEnum("710")]
        ZAR,
    }
}
