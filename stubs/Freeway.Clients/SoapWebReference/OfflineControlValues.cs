// Stands in for the offlineControl code values of the Freeway gateway client (outside code): the
// values callers write into OfflineControl.safSystemId and OfflineControl.cao.
namespace Freeway.Clients.SoapWebReference
{
    public static class OfflineControlSafSystemIdValue
    {
        public const string W = "W";
    }

    public static class OfflineControlCaoValue
    {
        public const string Y = "Y";
    }
}
