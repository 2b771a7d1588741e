// Stands in for TardisDecryptRequest of TardisLib (outside code): a token to be turned back into its
// card by the Tardis service, with the merchant identifiers it was created under.
namespace TardisLib
{
    public class TardisDecryptRequest
    {
        public string ClientId { get; set; }
        public string StoreId { get; set; }
        public string TerminalId { get; set; }
        public string Token { get; set; }
        public string ReferenceId { get; set; }
    }
}
