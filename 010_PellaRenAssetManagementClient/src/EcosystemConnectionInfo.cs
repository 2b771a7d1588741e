/*
 * Connection details kept as strings, with each property starting as an empty string rather than
 * null.
 */
namespace PellaRen.AssetManagement.Client {

    public class EcosystemConnectionInfo
    {
        public string Ip { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
        public string RegistrationId { get; set; } = string.Empty;
        public string ApplicationName { get; set; } = string.Empty;
    }
}
