using System.Collections.Generic;

namespace MsrLib.Server
{
    /// <summary>
    /// The applications an HTTP(S) host serves, each bound to a path.
    /// </summary>
    public class HttpServerConfig
    {
        public List<HttpServerApplicationConfig> Applications { get; } = new List<HttpServerApplicationConfig>();
    }
}
