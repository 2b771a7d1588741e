// Stands in for IHttpRequestParserDelegate of the HttpMachine library (outside code): the callbacks
// HttpParser makes while it reads an HTTP/1.x request.
using System;

namespace HttpMachine
{
    public interface IHttpRequestParserDelegate
    {
        void OnMessageBegin(HttpParser parser);
        void OnMethod(HttpParser parser, string method);
        /// <summary>The request target as sent, query string and fragment included.</summary>
        void OnRequestUri(HttpParser parser, string requestUri);
        void OnPath(HttpParser parser, string path);
        void OnQueryString(HttpParser parser, string queryString);
        void OnFragment(HttpParser parser, string fragment);
        void OnHeaderName(HttpParser parser, string name);
        void OnHeaderValue(HttpParser parser, string value);
        void OnHeadersEnd(HttpParser parser);
        /// <summary>A piece of the (de-chunked) body; the segment points into the buffer given to Execute.</summary>
        void OnBody(HttpParser parser, ArraySegment<byte> data);
        void OnMessageEnd(HttpParser parser);
    }
}
