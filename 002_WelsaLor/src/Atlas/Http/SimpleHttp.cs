using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Net.Sockets;
using System.Text;

namespace Atlas.Http
{
    // This file contains HTTP response/request processing utilities which process HTTP
    // requests from HTTP-channel streams directly, without bubbling-up through the .NET
    // API stack.

    
    /// <summary>
    /// This implements some convenience match for all current needs.  Most-definitely not a complete
    /// implementation of HttpRequest.
    /// </summary>
    public class SimpleHttpRequest
    {
        public string HttpMethod;
        public string RawUrl;
        public int HttpVersionMajor;
        public int HttpVersionMinor;

        public Uri Url;
        public NameValueCollection QueryString;

        public NameValueCollection Headers;
        
        #region Analysis of the raw message
        /// <summary>
        /// True if the request URL was in full-HTTP request form
        /// </summary>
        public bool AbsoluteRequestForm;
        
        /// <summary>
        /// Complete message body
        /// </summary>
        public byte[] Body;
        #endregion

        #region Network Addressing 
        public string ClientAddressString;
        public string LocalAddressString;
        public EndPoint ClientAddress;
        public EndPoint LocalAddress;
        #endregion

        #region Content-* header Mixins
        /// <summary>
        /// This bundles all of the Content-* header parsing objects into one
        /// </summary>
        ContentType _contentTypeHeader;

        /// <summary>
        /// Parsed once and cached. A header that fails to parse gives null and is parsed again on
        /// every read. Throws if Headers is still null.
        /// </summary>
        public ContentType ContentTypeHeader
        {
            get
            {
                if (_contentTypeHeader == null)
                {
                    string contentTypeHeader = this.Headers["Content-Type"];
                    if (contentTypeHeader == null)
                        return null;

                    try
                    {
                        _contentTypeHeader = new ContentType(contentTypeHeader);
                    }
                    catch
                    {
                        // token not parsable - ignore it
                    }
                }
                return _contentTypeHeader;
            }
        }

        /// <summary>
        /// Convenience wrap of Content-Type header
        /// </summary>
        public string ContentType
        {
            get
            {
                ContentType ct = this.ContentTypeHeader;
                if (ct == null)
                    return null;

                return ct.MediaType;
            }
        }
        #endregion

        #region Encoding conversions
        Encoding _encoding;

        Encoding _responseEncoding;

        /// <summary>
        /// Determine the encoding of the request body from the Content-Type header
        /// </summary>
        /// <returns></returns>
        public Encoding GetEncodingForRequestBody()
        {
            if (_encoding == null)
            {
                // compute the encoding from the Content-Type header
                ContentType contentTypeHeader = this.ContentTypeHeader;
                if (contentTypeHeader == null)
                {
                    _encoding = Encoding.UTF8;
                }
                else if (string.IsNullOrEmpty(contentTypeHeader.CharSet))
                {
                    // fall back to encoding support, if the Charset string is not available
                    _encoding = Encoding.UTF8;
                }
                else
                {
                    // Returns null for an unknown charset name, and because the cache stays null
                    // the lookup is retried on every call.
                    _encoding = GetEncodingForCharset(contentTypeHeader.CharSet);
                }
            }
            return _encoding;
        }
        #endregion

        /// <summary>
        /// Create a stream object to read 
        /// </summary>
        /// <returns></returns>
        public Stream GetBodyStream()
        {
            if (Body != null)
                return new MemoryStream(Body);
            else
                return Stream.Null;
        }
            

        #region Mime and HTTP Encoding Utilities
        /// <summary>
        /// Null or empty gives UTF-8. An unknown name gives null rather than throwing.
        /// </summary>
        public static Encoding GetEncodingForCharset(string charsetName)
        {
            if (string.IsNullOrEmpty(charsetName))
            {
                return Encoding.UTF8;
            }
            try
            {
                return Encoding.GetEncoding(charsetName);
            }
            catch (System.ArgumentException )
            {
                return null;
            }
        }
        #endregion

    }

    /// <summary>
    /// This class is used to generate outgoing HTTP responses to SimpleHttpRequests.
    /// 
    /// This class tries to be mostly transparent in operation - no caching or assumptions
    /// are made when using this.
    /// 
    /// Some semantics of this class: 
    ///  - Headers are merged on every WriteHeaders() call
    ///  - ResponseBody is kept after WriteHeaders so only written in the End() call.
    /// </summary>
    public class SimpleHttpResponse
    {
        /// <summary>
        /// set after the headers have been written to stream
        /// </summary>
        bool _wroteHeaders;
        
        #region Initialized by constructors

        /// <summary>
        /// Accessor for request object used to construct this response
        /// </summary>
        public SimpleHttpRequest Request
        {
            get { return _req; }
        }

        #endregion

        #region HTTP Version
        /// <summary>
        /// The major Http Protocol version for this message. Defaults to the
        /// request value.
        /// </summary>
        public int HttpVersionMajor
        {
            get { return _httpVersionMajor; }
            set { _httpVersionMajor = value; }
        }

        int _httpVersionMajor;
        #endregion

        #region HTTP Version
        /// <summary>
        /// The minor Http Protocol version for this message. Defaults to the
        /// request value.
        /// </summary>
        public int HttpVersionMinor
        {
            get { return _httpVersionMinor; }
            set { _httpVersionMinor = value; }
        }

        int _httpVersionMinor;
        #endregion

        #region Header Mixins: Content-Type field
        /// <summary>
        /// Get or set the Content-Type header.
        /// </summary>
        public ContentType ContentType
        {
            get { return _contentType; }
            set { _contentType = value; }
        }

        ContentType _contentType;
        #endregion

        /// <summary>
        /// Control state of the connection
        /// </summary>
        public bool CloseConnection
        {
            get { return _closeConnection; }
            set { _closeConnection = value; }
        }

        /// <summary>
        /// True if the headers have been written to the stream.
        /// </summary>
        public bool HeadersSent
        {
            get { return _wroteHeaders; }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        internal SimpleHttpContext __httpContext;

        #region Outgoing header/stream fields
        /// <summary>
        /// Headers to be written after WriteHeaders is called
        /// </summary>
        public NameValueCollection Headers
        {
            get { return _headers; }
        }
        NameValueCollection _headers;

        /// <summary>
        /// Response content buffer
        /// </summary>
        public byte[] ResponseBody
        {
            get { return _responseBody; }
            // Setting the body also sets Content-Length to match. Setting it to null removes the
            // header, and End then fails on the null body.
            set 
            { 
                _responseBody = value;
                if (value != null)
                {
                    ContentLength = _responseBody.Length;
                }
                else
                {
                    _headers.Remove("Content-Length");
                }
            }
        }

        byte[] _responseBody = EmptyResponse;

        /// <summary>
        /// Get/set the Content-Length header
        /// </summary>
        public long ContentLength
        {
            get
            {
                string cl = _headers["Content-Length"];
                // Reports 0 when the header is absent. A header value that is not a number throws.
                return long.Parse(cl ?? "0");
            }
            set
            {
                _headers["Content-Length"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Check to see if adding/removing/changing headers or content 
        /// option is valid. If headers already written then throw.
        /// </summary>
        void CheckHeadersWritable()
        {
            if (_wroteHeaders)
            {
                throw new InvalidOperationException("Already wrote headers!");
            }
        }

        /// <summary>
        /// Status code for HTTP response: Usually in form 404, 302, etc.
        /// </summary>
        public string StatusCode
        {
            get { return _statusCode; }
            set
            {
                CheckHeadersWritable();
                _statusCode = value;
            }
        }

        string _statusCode;

        #endregion

        #region Content-Length acquisition
        /// <summary>
        /// Set to true once we see the Content-Length header. Otherwise the stream is closed after the body.
        /// </summary>
        bool _sawContentLength;
        #endregion

        #region Constructor and Header write functions
        /// <summary>
        /// Create a new HTTP response given an inbound request and a connection stream.
        /// 
        /// The user will need to decide locally to write headers, which will populate the
        /// connection stream.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="connInfo">The transport streams for this Http connection</param>
        public SimpleHttpResponse(SimpleHttpRequest request, HttpConnectionInfo connInfo)
        {
            // The response starts with the request's HTTP version, so replies echo HTTP/1.0 or
            // HTTP/1.1.
            _req = request;
            _s = connInfo.Stream;
            _sock = connInfo.Socket;
            // No UTF-8 BOM is written, because the text writer shares the stream with the raw body
            // bytes.
            _sw = new StreamWriter(_s, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            _sw.NewLine = "\r\n";
            _headers = new NameValueCollection();
            HttpVersionMajor = request.HttpVersionMajor;
            HttpVersionMinor = request.HttpVersionMinor;
        }

        /// <summary>
        /// Combine the given header values with the current header
        /// collection.
        /// </summary>
        /// <param name="newHeaders"></param>
        /// <returns></returns>
        private NameValueCollection MergeHeaders(NameValueCollection newHeaders)
        {
            if (newHeaders == null || newHeaders.Count == 0)
                return _headers;
            
            // When the collection is empty, the caller's collection is taken over by reference, so
            // later header changes also show up in the caller's object.
            if (_headers.Count == 0)
            {
                _headers = newHeaders;
            }
            else
            {
                foreach (string key in newHeaders)
                {
                    _headers[key] = newHeaders[key];
                }
            }
            return _headers;
        }

        /// <summary>
        /// If there is not already a Connection: close header, add one.
        /// </summary>
        private void AddCloseHeaderIfNecessary()
        {
            if (CloseConnection)
            {
                string connection_hdr = this._headers["Connection"];
                if (connection_hdr == null)
                {
                    this._headers["Connection"] = "close";
                }
            }
        }

        /// <summary>
        /// Write the status line and headers to the stream
        /// </summary>
        public void WriteHeaders(string statusCode, string statusMessage, NameValueCollection add_headers)
        {
            CheckHeadersWritable();
            // Set before writing so a failure partway through still counts as sent, and the server
            // then does not append a 404.
            _wroteHeaders = true;
            _statusCode = statusCode;
            _sw.WriteLine("HTTP/{0}.{1} {2} {3}", HttpVersionMajor, HttpVersionMinor, statusCode, statusMessage);
            NameValueCollection headers_to_send = MergeHeaders(add_headers);
            AddCloseHeaderIfNecessary();
            bool sendContentType = false;
            if (headers_to_send != null)
            {
                for (int i=0; i < headers_to_send.Count; ++i)
                {
                    string key = headers_to_send.GetKey(i);
                    // Remembers whether a Content-Length was sent. Without one, End closes the
                    // stream to mark the end of the body.
                    if (!sendContentType && StringComparer.OrdinalIgnoreCase.Equals(key, "Content-Type"))
                    {
                        sendContentType = true;
                    }
                    else if (!_sawContentLength && 
                        StringComparer.OrdinalIgnoreCase.Equals(key, "Content-Length"))
                    {
                        _sawContentLength = true;
                    }
                    _sw.WriteLine("{0}: {1}", key, headers_to_send.Get(i));
                }
            }
            // The ContentType property is written only when the headers don't already carry their
            // own Content-Type.
            if (!sendContentType && this.ContentType != null)
            {
                _sw.WriteLine("{0}: {1}", "Content-Type", this.ContentType.ToString());
            }
            _sw.WriteLine();
        }
        #endregion

        /// <summary>
        /// Write the content body out to the stream 
        /// </summary>
        public void End()
        {
            if (_wrote_end || _s.CanWrite == false)
                return;

            // Headers go through the buffered text writer. It must be flushed before the body
            // bytes go straight to the stream, or the body would come out ahead of the headers.
            _sw.Flush();

            byte[] contentBody = this.ResponseBody;

            if (contentBody.Length > 0)
            {
                _s.Write(contentBody, 0, contentBody.Length);
            }
            _s.Flush();
            _wrote_end = true;
            // Closes the stream when the body has no declared length or a close was requested.
            // Otherwise the connection stays open for the next request.
            if (!_sawContentLength || CloseConnection)
            {
                _s.Close();
            }
        }

        /// <summary>
        /// Hands the raw stream and socket to the caller, for example after CONNECT or an Upgrade.
        /// Later writes or End calls on this response go nowhere.
        /// </summary>
        public HttpConnectionInfo SeizeConnection()
        {
            CloseConnection = true;
            _sw.Flush();
            _s.Flush();
            _wrote_end = true;
            _wroteHeaders = true;

            var conn_info = new HttpConnectionInfo(_s, _sock);

            _s = Stream.Null;
            _sw = TextWriter.Null;
            _sock = null;
            return conn_info;
        }

        private bool _closeConnection;
        private bool _wrote_end;
        private Socket _sock;
        
        // Stream where we write output to the client
        private Stream _s;
        private TextWriter _sw;

        private readonly SimpleHttpRequest _req;
        
        static readonly byte[] EmptyResponse = new byte[0];
    }

    /// <summary>
    /// Contextual extensions
    /// </summary>
    public static class SimpleHttpResponseMixin
    {
        #region Extended Header Mixins
        /// <summary>
        /// Write headers and simple error body as the response to the client
        /// </summary>
        /// <param name="statusCode"></param>
        /// <param name="message"></param>
        public static void WriteHttpError(this SimpleHttpResponse response, string statusCode, string message, string body)
        {
            // Replaces any earlier body and Content-Type, then writes headers and body in a single
            // step.
            response.ContentType = new ContentType("text/plain; charset=UTF-8");
            response.ResponseBody = Encoding.UTF8.GetBytes(body ?? "");
            response.WriteHeaders(statusCode, message, null);
            response.End();
        }
#endregion


    }

}
