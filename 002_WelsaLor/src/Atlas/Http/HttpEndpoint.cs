/*
 * Declares the request callback delegate and the endpoint contract, both of which receive a
 * SimpleHttpContext.
 */
namespace Atlas.Http
{
    public delegate void HttpRequestCallback(SimpleHttpContext ctx);

    public interface IHttpEndpoint
    {
        void ProcessRequest(SimpleHttpContext httpctx);
    }
}
