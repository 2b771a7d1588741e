using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// A form entry answer that carries a signature (sigFormat, signature); drivers return it
    /// where a FormEntryResponse is expected.
    /// </summary>
    [XmlRoot("sigCapResponse"), XmlType("sigCapResponse")]
    public class SigCapResponse : FormEntryResponse
    {
    }
}
