// Stands in for TardisServiceParameters of TardisLib (outside code): where the Tardis service is and
// which RSA key container holds this machine's Tardis key pair.
namespace TardisLib
{
    public class TardisServiceParameters
    {
        /// <summary>URL of the Tardis token-decryption service (SOAP 1.1 over HTTP).</summary>
        public string ServiceUrl { get; set; }

        /// <summary>Name of the key container in the machine's RSA key store.</summary>
        public string KeyContainerName { get; set; }

        /// <summary>A value the key pair must encrypt and decrypt back to be shown as valid.</summary>
        public string ValidationPassword { get; set; }
    }
}
