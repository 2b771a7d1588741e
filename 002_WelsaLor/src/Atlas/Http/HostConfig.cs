/*
 * Plain settings FCCServer reads: listen address and port, allowed origins, request logging, plus
 * FCCSslServer's TLS port, certificate thumbprint and protocol.
 */
using System.Net;
using System.Security.Authentication;

namespace Atlas.Http
{
    public class HostConfig
    {
        public int FCCListenPort = 8080;
        public IPAddress JsonListenAddress = IPAddress.Any;
        public int FCCSslPort;
        public string FCCSslCertificate;
        public string[] AllowedOrigins;
        public SslProtocols SecurityProtocol;
        public bool LogAllRequests;
    }
}
