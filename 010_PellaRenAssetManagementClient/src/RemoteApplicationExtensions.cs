/*
 * Names a remote application by its ToString text, as sent in the X-Application-Name header.
 */
namespace PellaRen.AssetManagement.Client {
    internal static class RemoteApplicationExtensions {
        internal static string GetName(this RemoteApplication remoteApplication) {
            return remoteApplication.ToString();
        }
    }
}
