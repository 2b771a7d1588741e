using System.Xml.Serialization;

namespace WelsaLor.TransFlow
{
    [XmlRoot("signOnResponse")]
    [XmlType("signOnResponse")]
    public class SignOnResponse : TransactionSessionResponseBase
    {
    }
}
