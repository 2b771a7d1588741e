// Stands in for the XML namespace of the Freeway gateway's SOAP messages (outside code).
namespace Freeway.Clients.SoapWebReference
{
    public static class SoapNamespaces
    {
        public const string Freeway = "http://freeway.pellaren.com/";
    }
}
