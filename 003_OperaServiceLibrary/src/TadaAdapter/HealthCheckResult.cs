namespace OperaServiceLibrary.TadaAdapter
{
    using System.Xml.Serialization;

    /// <summary>
    /// class for the Health Check Result
    /// </summary>
    [XmlRoot("HealthCheckResult")]
    public class HealthCheckResult
    {
        /// <summary>
        /// Set from DateTime.UtcNow in round-trip ("o") format, so the value ends in "Z".
        /// </summary>
        [XmlElement("serverTime")]
        public string ServerTime { get; set; }

        [XmlElement("serviceName")]
        public string ServiceName { get; set; }
    }
}
