using System.Collections.Specialized;

namespace OperaServiceLibrary.Http
{
    /// <summary>
    /// Decides from the request headers whether an HTTP request may be served.
    /// </summary>
    public interface IHttpAuthentication
    {
        bool IsAuthenticated(NameValueCollection headers);
    }
}
