// Stands in for the SOAP data type ClientMetadata of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class ClientMetadata
    {
        public string applicationName { get; set; }
        public string applicationVersion { get; set; }
        public string workstationId { get; set; }
        public string applicationUser { get; set; }
        public string environment { get; set; }
        public string library { get; set; }
        public string libraryVersion { get; set; }
        public string securityLibrary { get; set; }
        public string securityLibraryVersion { get; set; }
        public string testRun { get; set; }
        public string testCase { get; set; }
        public string poiDeviceIdentifier { get; set; }
        public string sellingSystemName { get; set; }
        public string sellingSystemVersion { get; set; }
        public string sellingMiddlewareName { get; set; }
        public string sellingMiddlewareVersion { get; set; }
    }
}
