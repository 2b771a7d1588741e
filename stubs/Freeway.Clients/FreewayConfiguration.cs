// Stands in for FreewayConfiguration of the Freeway gateway client (outside code): where and how
// SoapClient sends a request.
namespace Freeway.Clients
{
    public class FreewayConfiguration
    {
        /// <summary>URL the SOAP request is posted to.</summary>
        public string ServerUrl { get; set; }

        public string ClientId { get; set; }

        public string StoreId { get; set; }

        public string TerminalId { get; set; }

        public CredentialMixMode MixCredentials { get; set; }

        /// <summary>Request timeout in seconds.</summary>
        public int Timeout { get; set; } = 35;
    }
}
