using System.Xml.Serialization;

namespace Atlas.Collections
{
    /// <summary>
    /// Serialized in XML as "exact" or "prefix".
    /// </summary>
    public enum PathMatchMode
    {
        [XmlEnum("exact")]
        ExactMatch = 0,

        [XmlEnum("prefix")]
        PrefixMatch = 1,
    }
}
