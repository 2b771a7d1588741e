/*
 * XML element carried inside both token requests. TadaService requires a non-blank applicationName
 * and applicationVersion, and it copies all eight values into the CardStor client metadata for
 * token-create calls.
 */
namespace OperaServiceLibrary.TadaAdapter
{
    using System.Xml.Serialization;

    /// <summary>
    /// Decrypt requests are validated against this element, but its values are not passed on to
    /// Tardis.
    /// </summary>
    [XmlRoot("ClientMetadata")]
    public class ClientMetadata
    {
        [XmlElement("applicationName")]
        public string ApplicationName { get; set; }

        [XmlElement("applicationVersion")]
        public string ApplicationVersion { get; set; }

        [XmlElement("applicationUser")]
        public string ApplicationUser { get; set; }

        [XmlElement("environment")]
        public string Environment { get; set; }

        [XmlElement("library")]
        public string Library { get; set; }

        [XmlElement("libraryVersion")]
        public string LibraryVersion { get; set; }

        [XmlElement("securityLibrary")]
        public string SecurityLibrary { get; set; }

        [XmlElement("securityLibraryVersion")]
        public string SecurityLibraryVersion { get; set; }
    }
}
