// Stands in for the SOAP data type TokenCreateReply of the Freeway gateway client (outside code):
// the members the callers use.
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class TokenCreateReply
    {
        public string reasonCode { get; set; }
    }
}
