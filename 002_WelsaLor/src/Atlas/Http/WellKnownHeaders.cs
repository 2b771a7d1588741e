/*
 * Holds HTTP header names as string constants, including the CORS request and response headers, so
 * other code can refer to them without retyping literals.
 */
namespace Atlas.Http
{
    public static class WellKnownHeaders
    {
        /// <summary>
        /// Origin is the request header. The four Allow constants and AccessControlMaxAge are the
        /// CORS response headers that answer it.
        /// </summary>
        public const string Origin = "Origin";
        public const string AllowOrigin = "Access-Control-Allow-Origin";
        public const string AllowMethods = "Access-Control-Allow-Methods";
        public const string AllowHeaders = "Access-Control-Allow-Headers";
        public const string AllowCredentials = "Access-Control-Allow-Credentials";
        public const string AccessControlMaxAge = "Access-Control-Max-Age";
        public const string ContentLength = "Content-Length";
        public const string ContentType = "Content-Type";
        public const string CacheControl = "Cache-Control";
        public const string Pragma = "Pragma";
        public const string Connection = "Connection";
        public const string Host = "Host";
        public const string IfModifiedSince = "If-Modified-Since";
        public const string Referer = "Referer";
        public const string Range = "Range";
        public const string ProxyConnection = "Proxy-Connection";
        public const string CacheControl_NoCache = "no-cache";
        public const string Pragma_NoCache = "no-cache";
        public const string Connection_KeepAlive = "Keep-Alive";
        public const string Server = "Server";
        public const string Location = "Location";
        public const string LastModified = "Last-Modified";
        public const string Date = "Date";
        public const string Accept = "Accept";
        public const string AcceptEncoding = "Accept-Encoding";
        public const string AcceptCharset = "Accept-Charset";
        public const string Allow = "Allow";
        public const string Expect = "Expect";
        public const string User_Agent = "User-Agent";
        public const string Forwarded = "Forwarded";
    }
}
