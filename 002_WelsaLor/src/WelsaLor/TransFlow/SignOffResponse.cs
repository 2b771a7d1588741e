using System.Xml.Serialization;

namespace WelsaLor.TransFlow
{
    [XmlRoot("signOffResponse")]
    [XmlType("signOffResponse")]
    public class SignOffResponse : TransactionSessionResponseBase
    {
    }
}
