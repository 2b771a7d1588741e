using Atlas.Collections;

namespace MsrLib.Server
{
    /// <summary>
    /// One application of an HTTP(S) host: the IHttpEndpoint type (assembly-qualified name) that
    /// serves Path, matched as MatchMode; SslOnly applications are served by the TLS listener only.
    /// </summary>
    public class HttpServerApplicationConfig
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public PathMatchMode MatchMode { get; set; }
        public string HandlerType { get; set; }
        public bool SslOnly { get; set; }
    }
}
