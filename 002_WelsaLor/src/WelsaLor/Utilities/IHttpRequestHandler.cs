namespace WelsaLor.Utilities
{
    /// <summary>
    /// Told when a listener starts and ends serving a connection.
    /// </summary>
    public interface IHttpRequestHandler
    {
        void RequestStarting(HttpRequestContext ctx);

        void RequestEnding(HttpRequestContext ctx);
    }
}
