using MsrLib.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

namespace Atlas.Http
{
    /// <summary>
    /// Accepts TCP connections and hands each one to its own connection handler on the thread pool.
    /// Requests on one connection are parsed in arrival order and dispatched through a
    /// per-connection pipeline.
    /// </summary>
    public class HttpServer
    {
        public event HttpRequestCallback Request;

        #region Configuration/State
        IPAddress _listenAddress;
        TcpListener _listener;
        IMsrLogger _logger;
        int _port;
        bool _stopped;
        #endregion

        /// <summary>
        /// Matches "close" as a whole word, ignoring case, so a list such as "keep-alive, Close"
        /// also asks for the connection to close.
        /// </summary>
        private static bool ShouldCloseConnection(SimpleHttpRequest req)
        {
            string connectionHdr = req.Headers["Connection"];
            if (connectionHdr != null && re_connectionClose.IsMatch(connectionHdr))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Invokes handlers for the given request. 
        /// 
        /// Request should be initialized with all relevant local/remote addressing information
        /// as well as stream input. The request.OutputStream must be writable.
        /// </summary>
        /// <param name="req"></param>
        private void OnRequest(HttpConnectionHandler handler, SimpleHttpRequest req)
        {
            // Any exception from a handler or from the default 404 reply disposes the connection,
            // because the response stream may be left part-written.
            try
            {
                req.ClientAddressString = handler.ClientAddressString;
                req.LocalAddressString = handler.LocalAddressString;
                req.ClientAddress = handler.ClientAddress;
                req.LocalAddress = handler.LocalAddress;

                // The response writes straight onto the connection's stream, or onto the SSL
                // stream for HTTPS, as returned by the handler.
                SimpleHttpResponse resp = new SimpleHttpResponse(req, handler.GetConnectionInfo());
                SimpleHttpContext ctx = new SimpleHttpContext(req, resp);
                ctx.ConnectionClosed = handler.ConnectionCloseToken;

                // The close request is copied onto the response before handlers run, so a handler
                // can still read it or clear it.
                if (ShouldCloseConnection(req))
                {
                    resp.CloseConnection = true;
                }

                if (Request != null)
                {
                    Request(ctx);
                }

                // A reply counts as sent only once its headers are written. Any request that no
                // handler answered gets the 404 below.
                if (resp.HeadersSent == false)
                {
                    this.DefaultHttpHandler(ctx);
                }
            }
            catch
            {
                // something went wrong handling this request. close the connection.
                handler.Dispose();
            }
        }

        private void DefaultHttpHandler(SimpleHttpContext ctx)
        {
            SimpleHttpResponse resp = ctx.Response;
            // An explicit zero Content-Length lets End keep the connection open for keep-alive,
            // unless a close was requested.
            resp.ContentLength = 0;
            resp.WriteHeaders("404", "Not found", null);
            resp.End();
        }

        #region Constructors
        public HttpServer(IPAddress listenAddress, int listenPort, IMsrLogger logger)
        {
            // Zero is allowed and lets the OS pick a free port. LocalPort reports the port
            // actually bound.
            if (listenPort < 0 || listenPort > 0xffff)
                throw new ArgumentOutOfRangeException("listenPort");

            _port = listenPort;
            _listenAddress = listenAddress ?? IPAddress.Any;
            _logger = logger;
        }
        #endregion

        #region Server Startup / Shutdown
        /// <summary>
        /// Calling Start again while the server is running does nothing. After Stop, a new listener
        /// is created on the same address and port.
        /// </summary>
        public void Start()
        {
            if (_listener == null)
            {
                _stopped = false;
                _listener = new TcpListener(_listenAddress, _port);
                // The backlog of 10 caps how many connections can wait, not yet accepted, before
                // the OS refuses new ones.
                _listener.Start(10);
                _listener.BeginAcceptTcpClient(ProcessConnection, null);
            }
        }
        public void Stop()
        {
            if (_listener != null)
            {
                _stopped = true;
                _listener.Stop();
            }
            _listener = null;
        }
        #endregion

        /// <summary>
        /// Accept callback. The next accept is posted before this one completes, so a failure on
        /// this client never stops the server from accepting.
        /// </summary>
        private void ProcessConnection(IAsyncResult result)
        {
            TcpClient client = null;
            if (_listener != null)
            {
                try
                {
                    // After Stop, the pending accept completes with an error or a disposed
                    // listener. Returning here posts no further accept.
                    if (_stopped)
                        return;

                    _listener.BeginAcceptTcpClient(ProcessConnection, null);
                    client = _listener.EndAcceptTcpClient(result);

                    // Connection setup, including the TLS handshake for HTTPS, runs off the accept
                    // thread so a slow client cannot hold up later accepts.
                    ThreadPool.QueueUserWorkItem(this.HandleClient, client);
                }
                catch (Exception)
                {
                    //try to accept more connections anyway
                    client = null;
                }
            }
        }

        /// <summary>
        /// Override point used by HttpsServer to wrap each connection in TLS.
        /// </summary>
        protected virtual HttpConnectionHandler CreateConnectionHandler(TcpClient tcpClient, IMsrLogger logger)
        {
            return new HttpConnectionHandler(this, tcpClient, logger);
        }

        private void HandleClient(object _client)
        {
            TcpClient client = (TcpClient)_client;

            try
            {
                // Exceptions thrown while creating or starting the handler are dropped, and the
                // client is not closed here.
                HttpConnectionHandler c = CreateConnectionHandler(client, _logger);
                c.Start();
            }
            catch (Exception)
            {
            }
        }

        private static string StringifyAddress(EndPoint ep)
        {
            if (ep is IPEndPoint)
                return ((IPEndPoint)ep).Address.ToString();
            return ep.ToString();
        }

        /// <summary>
        /// Behavior change, if true the HttpListener will no longer attempt to process
        /// any further requests on this stream. This is useful in the event of a CONNECT
        /// or upgrade request, where the stream data is then not in the HTTP domain.
        /// </summary>
        /// <returns></returns>
        private static bool RequestChangesProtocol(SimpleHttpRequest req)
        {
            // Checks the method with an exact, case-sensitive match, unlike OnRequestUri, which
            // ignores case.
            if (req.HttpMethod == "CONNECT")
                return true;
            if (req.Headers["Upgrade"] != null)
                return true;
            return false;
        }

        public virtual void Dispose()
        {
            Stop();
        }

        public EndPoint LocalEndpoint
        {
            get
            {
                return _listener != null
                    ? _listener.LocalEndpoint
                    : null;
            }
        }

        public IPAddress LocalAddress
        {
            get
            {
                // Casting to IPEndPoint assumes the listener is bound to an IP endpoint, which
                // TcpListener always is.
                return _listener != null
                    ? ((IPEndPoint)_listener.LocalEndpoint).Address
                    : null;
            }
        }

        public int LocalPort
        {
            get
            {
                return _listener != null
                    ? ((IPEndPoint)_listener.LocalEndpoint).Port
                    : -1;
            }
        }

        static readonly Regex re_connectionClose 
            = new Regex(@"\bclose\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Pipeline helper: Pipelines are scoped to a stream.
        /// A pipeline queues requests for processing in-order, while
        /// letting further processing to continue receiving and parsing
        /// requests off the stream.
        /// 
        /// A pipeline MUST be released or the socket will not close if a hang happens.
        /// </summary>
        class HttpPipelineHelper : IDisposable
        {
            /// <summary>
            /// Notification that this connection is closed and any outstanding
            /// asynchronous events should abort.
            /// </summary>
            public CancellationTokenSource ConnectionClosed
            {
                get { return _connectionClosed; }
            }

            HttpConnectionHandler _handler;

            CancellationTokenSource _connectionClosed;

            /// <summary>
            /// Queue of requests for processing
            /// </summary>
            Atlas.Utilities.EventQueue<SimpleHttpRequest> _requestQueue;

            /// <summary>
            /// Set if the pipeline/queue is destroyed
            /// </summary>
            bool _disposed = false;

            /// <summary>
            /// Helper object to synchronize freeing of the pipeline.
            /// </summary>
            int _disposeLock = 1;

            public HttpPipelineHelper(HttpConnectionHandler handler)
            {
                _handler = handler;

                _connectionClosed = new CancellationTokenSource();

                _requestQueue = new Utilities.EventQueue<SimpleHttpRequest>(
                    this.DispatchRequest,
                    this.DispatchFailed
                );
            }

            /// <summary>
            /// Runs in queue order. When AddRef fails because the pipeline is already disposed, any
            /// requests still queued are dropped.
            /// </summary>
            private void DispatchRequest(SimpleHttpRequest req)
            {
                if (!AddRef())
                    return;
                try
                {
                    _handler.Owner.OnRequest(_handler, req);
                }
                finally
                {
                    Release();
                }
            }

            private void DispatchFailed(SimpleHttpRequest req, Exception ex, Utilities.EventQueue<SimpleHttpRequest> queue)
            {
                // The event processing threw an exception. Close the connection.
                _handler.Dispose();
            }

            /// <summary>
            /// The lock pairs the _disposed check with the increment, so no dispatch can start
            /// after Dispose has begun counting down.
            /// </summary>
            private bool AddRef()
            {
                lock(this)
                {
                    if (_disposed)
                        return false;
                    ++_disposeLock;
                    return true;
                }
            }

            /// <summary>
            /// Decrement reference count, destroying connection if necesary
            /// </summary>
            private void Release()
            {
                // Only the holder that takes the count to zero disposes the token source, so a
                // request still running can keep reading ConnectionClosed.
                if (Interlocked.Decrement(ref _disposeLock) == 0)
                    _connectionClosed.Dispose();
            }

            /// <summary>
            /// Queue and begin processing the given request
            /// </summary>
            /// <param name="req"></param>
            public void QueueRequest(SimpleHttpRequest req)
            {
                _requestQueue.PostEvent(req);
            }

            public void Dispose()
            {
                // Repeated Dispose calls must not release the explicit reference again. That would
                // drive the count below zero and break the counting.
                if (_disposed)
                    return;
                _disposed = true;

                // Cancel any pending events for this pipeline
                _connectionClosed.Cancel();

                // Release the explicit reference
                Release();
            }
        }

        /// <summary>
        /// Handles an HTTP connection, which might have multiple requests (keep-alive)
        /// </summary>
        protected class HttpConnectionHandler : IDisposable, HttpMachine.IHttpRequestParserDelegate
        {
            public readonly HttpServer Owner;
            public readonly TcpClient Client;
            public readonly IMsrLogger Logger;

            public readonly string ClientAddressString;
            public readonly string LocalAddressString;
            public readonly EndPoint ClientAddress;
            public readonly EndPoint LocalAddress;

            /// <summary>
            /// A cancellation that fires when this connection is shutting down
            /// </summary>
            public CancellationToken ConnectionCloseToken
            {
                get { return _pipeline.ConnectionClosed.Token; }
            }

            readonly HttpPipelineHelper _pipeline;
            HttpMachine.HttpParser _parser;

            /// <summary>
            /// Input buffer for bytes read off the network. Overwritten whenever we
            /// start a new read.
            /// </summary>
            byte[] Buffer;

            /// <summary>
            /// Byte count of the current message.
            /// Complete messages are queued for handling.
            /// </summary>
            int _currentMessageLength;
            /// <summary>
            /// The limit covers all the bytes of a single message, counted across reads. It is read
            /// once per process and defaults to 16384.
            /// </summary>
            static readonly int _maxMessageLength = WelsaLor.Utilities.ConfigurationManagerEx.GetIntSetting("FCC.MaxPacketSize", 16384); 
            
            /// <summary>
            /// Parser state variables
            /// </summary>
            SimpleHttpRequest _request;
            string _uri_fragment;
            string _uri_path;
            string _uri_full;
            string _uri_query;
            MemoryStream _body;
            NameValueCollection _headers;
            string _headerName;
            string _host;

            protected HttpConnectionHandler(HttpServer owner, Socket socket, IMsrLogger logger)
            {
                Owner = owner;
                ClientAddress = socket.RemoteEndPoint;
                LocalAddress = socket.LocalEndPoint;
                ClientAddressString = StringifyAddress(ClientAddress);
                LocalAddressString = StringifyAddress(LocalAddress);
                Logger = logger;

                _pipeline = new HttpPipelineHelper(this);
                
                // This buffer is reused for every read, so the parser must consume each chunk
                // before the next read is issued.
                Buffer = new byte[1500];
                _parser = new HttpMachine.HttpParser(this);
            }

            public HttpConnectionHandler(HttpServer owner, TcpClient client, IMsrLogger logger) 
                : this(owner, client.Client, logger)
            {
                Client = client;
            }

            /// <summary>
            /// Get a connection-info tuple descrivbing the network stream for this handler.
            /// </summary>
            /// <returns></returns>
            virtual public HttpConnectionInfo GetConnectionInfo()
            {
                return new HttpConnectionInfo(Client.GetStream(), Client.Client);
            }

            public virtual void Dispose()
            {
                _pipeline.Dispose();
                Buffer = null;
                if (Client != null)
                {
                    Client.Close();
                }
            }

            public virtual void Start()
            {
                DoBeginReceive();
            }

            public virtual void Stop()
            {
                if (Client != null)
                {
                    Client.Close();
                }
            }

            /// <summary>
            /// Abstractions: subclasses can intercept network operations and apply
            /// filtering as required, such as in SSL streams.
            /// </summary>
            /// <param name="buffer"></param>
            /// <param name="offset"></param>
            /// <param name="count"></param>
            /// <param name="cb"></param>
            /// <param name="state"></param>
            /// <returns></returns>
            virtual public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback cb, object state)
            {
                return Client.Client.BeginReceive(buffer, offset, count, SocketFlags.None, cb, state);
            }

            /// <summary>
            /// EndReceive should align with BeginReceive, returning a byte count
            /// or -1 on error.
            /// </summary>
            /// <param name="iar"></param>
            /// <returns></returns>
            virtual protected int EndReceive(IAsyncResult iar)
            {
                SocketError err;
                int x = Client.Client.EndReceive(iar, out err);
                if (err != SocketError.Success)
                    return -1;
                return x;
            }

            /// <summary>
            /// Initiate a Socket Receive operation
            /// </summary>
            protected void DoBeginReceive()
            {
                try
                {
                    // If the buffer has been cleared by Dispose, the resulting exception lands in
                    // the catch below, which disposes again without harm.
                    BeginReceive(Buffer, 0, Buffer.Length, DataReceived, null);
                }
                catch
                {
                    this.Dispose();
                }
            }

            /// <summary>
            /// Completion of the Begin/EndReceive asynchronous operation.
            /// If more data is needed we reissue the read.
            /// </summary>
            /// <param name="iar"></param>
            private void DataReceived(IAsyncResult iar)
            {
                try
                {
                    int x = EndReceive(iar);
                    if (x <= 0)
                    {
                        // Socket closed.
                        Dispose();
                        return;
                    }

                    // Since HttpParser maintains state between calls to Execute(),
                    // messageLength allows us to buffer up a single request, and is
                    // reset at the end of each message.
                    _currentMessageLength += x;

                    if(_currentMessageLength > _maxMessageLength)
                    {
                        Logger.LogMessage(MsrLogLevel.Error, string.Format("Max Message Size reached: {0}", _maxMessageLength));
                        Dispose();
                        return;
                    }

                    int count = _parser.Execute(new ArraySegment<byte>(Buffer, 0, x));
                    // HttpMachine returns fewer bytes than it was given when it stops on a parse
                    // error.
                    if (count != x)
                    {
                        // return code indicates a protocol error, or non-processed bytes.
                        Dispose();
                        return;
                    }

                    // Dispose clears Buffer, either inside the parse when a request handler seizes
                    // the connection or on an error. In either case the socket is no longer read
                    // here.
                    if (Buffer == null)
                    {
                        // we no longer have a buffer, which means the connection was taken over -
                        // don't perform another read since we no longer own the socket
                        return;
                    }
                    
                    // reissue read
                    DoBeginReceive();
                }
                catch
                {
                    Dispose();
                }
            }

            /// <summary>
            /// Reset state variables at end of message
            /// </summary>
            private void ClearStateVariables()
            {
                _request = null;
                _uri_fragment = null;
                _uri_path = null;
                _uri_query = null;
                _uri_full = null;
                _body = null;
                _headers = null;
                _headerName = null;
                _host = null;
            }

            
            #region IHttpParserDelegate impl
            public void OnFragment(HttpMachine.HttpParser parser, string fragment)
            {
                _uri_fragment = fragment;
            }
            public void OnMethod(HttpMachine.HttpParser parser, string method)
            {
                _request.HttpMethod = method;
            }
            public void OnPath(HttpMachine.HttpParser parser, string path)
            {
                _uri_path = path;
            }
            public void OnQueryString(HttpMachine.HttpParser parser, string queryString)
            {
                _uri_query = queryString;
            }
            public void OnRequestUri(HttpMachine.HttpParser parser, string requestUri)
            {
                _request.RawUrl = requestUri;
                // For CONNECT the target is authority-form ("host:port"), so a scheme is added to
                // make it a parseable absolute URI.
                if (StringComparer.OrdinalIgnoreCase.Equals(_request.HttpMethod, "CONNECT"))
                {
                    _uri_full = "https://" + requestUri;
                }
                else
                {
                    _uri_full = requestUri;
                }
            }
            public void OnBody(HttpMachine.HttpParser parser, ArraySegment<byte> data)
            {
                _body.Write(data.Array, data.Offset, data.Count);
            }
            public void OnHeaderName(HttpMachine.HttpParser parser, string name)
            {
                _headerName = name;
            }
            /// <summary>
            /// Assumes OnHeaderName always comes before OnHeaderValue. Repeated header names
            /// overwrite one another, so the last value wins.
            /// </summary>
            public void OnHeaderValue(HttpMachine.HttpParser parser, string value)
            {
                _headers[_headerName] = value;
                if ("Host".Equals(_headerName, StringComparison.OrdinalIgnoreCase))
                {
                    _host = value;
                }
            }
            public void OnHeadersEnd(HttpMachine.HttpParser parser)
            {
                _request.Headers = _headers;
            }
            public void OnMessageBegin(HttpMachine.HttpParser parser)
            {
                _request = new SimpleHttpRequest();
                _body = new MemoryStream();
                _headers = new NameValueCollection();
                _host = "unspecified";
            }
            public void OnMessageEnd(HttpMachine.HttpParser parser)
            {
                _request.Body = _body.ToArray();
                _request.HttpVersionMajor = parser.MajorVersion;
                _request.HttpVersionMinor = parser.MinorVersion;
                string full_url;
                // Origin form ("/a") and asterisk form ("*") get a scheme and host added. Anything
                // else is taken as an absolute URL already.
                if (_uri_full[0] == '/' || _uri_full[0] == '*')
                {
                    // normalize URL 
                    full_url = "http://" + _host + _uri_full;
                }
                else
                {
                    // this is an absolute request form
                    _request.AbsoluteRequestForm = true;
                    full_url = _uri_full;
                }
                if (String.IsNullOrEmpty(_uri_query))
                {
                    _request.QueryString = new NameValueCollection();
                }
                else
                {
                    _request.QueryString = System.Web.HttpUtility.ParseQueryString(_uri_query);
                }
                _request.Url = new Uri(full_url);
                // The request is dispatched inline, so the handler can take over the stream before
                // any more bytes are read from it.
                if (RequestChangesProtocol(_request))
                {
                    // handle the request synchronously on the current thread, since the remainder of
                    // this stream is not intended for the HTTP parser.
                    Owner.OnRequest(this, _request);
                }
                else
                {
                    _pipeline.QueueRequest(_request);
                }
                // Resets per-message state and the size counter so the next keep-alive request
                // starts from zero.
                ClearStateVariables();
                _currentMessageLength = 0;
            }
            #endregion
        }
    }

    /// <summary>
    /// Same server over TLS: each accepted socket is wrapped in an SslStream from the factory
    /// before any HTTP is read.
    /// </summary>
    public class HttpsServer : HttpServer
    {
        readonly X509Certificate2 _sslCert;

        public System.Security.Authentication.SslProtocols SSLProtocols { get; private set; }

        readonly Func<Stream, System.Net.Security.SslStream> _sslStreamFactory;

        public HttpsServer(IPAddress listenAddress, int listenPort, X509Certificate2 sslCert, 
            System.Security.Authentication.SslProtocols protocols, MsrLib.Logging.IMsrLogger logger)
            : this(listenAddress, listenPort, sslCert, protocols, logger,
                sslStreamFactory: s => new System.Net.Security.SslStream(s))
        {
        }

        /// <summary>
        /// Create an HttpsServer that produces an SslStream as returned by the given factory.
        /// This allows for customization of the SSL stream's validation callbacks.
        /// </summary>
        /// <param name="listenAddress"></param>
        /// <param name="listenPort"></param>
        /// <param name="sslCert"></param>
        /// <param name="protocols"></param>
        /// <param name="logger"></param>
        /// <param name="sslStreamFactory"></param>
        public HttpsServer(IPAddress listenAddress, int listenPort, X509Certificate2 sslCert,
            System.Security.Authentication.SslProtocols protocols, MsrLib.Logging.IMsrLogger logger,
            Func<Stream, System.Net.Security.SslStream> sslStreamFactory)
            : base (listenAddress, listenPort, logger)
        {
            if (sslStreamFactory == null)
                throw new ArgumentNullException("sslStreamFactory");

            _sslCert = sslCert;
            SSLProtocols = protocols;
            _sslStreamFactory = sslStreamFactory;
        }

        protected override HttpConnectionHandler CreateConnectionHandler(TcpClient tcpClient, IMsrLogger logger)
        {
            // The factory gets the plain network stream. The handler then reads and writes only
            // through the returned SslStream.
            return new HttpsConnectionHandler(this, tcpClient,
                _sslStreamFactory(tcpClient.GetStream()),
                logger);
        }

        class HttpsConnectionHandler : HttpConnectionHandler
        {
            readonly System.Net.Security.SslStream _ssl;
            readonly System.Net.Sockets.Socket _sock;
            readonly X509Certificate2 _sslCert;
            readonly IMsrLogger _logger;
            readonly System.Security.Authentication.SslProtocols _sslProtocols;

            public HttpsConnectionHandler(HttpsServer owner, TcpClient client, 
                System.Net.Security.SslStream sslStream, IMsrLogger logger) 
                : base(owner, client.Client, logger)
            {
                _ssl = sslStream;
                _sock = client.Client;
                _sslCert = owner._sslCert;
                _logger = logger;
                _sslProtocols = owner.SSLProtocols;
            }

            public override void Start()
            {
                // No client certificate is asked for and revocation is not checked. Reads start
                // only after the handshake completes.
                _ssl.BeginAuthenticateAsServer(_sslCert, false, 
                    _sslProtocols, false, AuthenticationCompleted, null);
            }

            private void AuthenticationCompleted(IAsyncResult iar)
            {
                try
                {
                    _ssl.EndAuthenticateAsServer(iar);
                    DoBeginReceive();
                }
                catch
                {
                    this.Dispose();
                }
            }

            public override void Dispose()
            {
                // The SslStream is disposed first, then the base class releases the pipeline and
                // the TCP client.
                _ssl.Dispose();
                base.Dispose();
            }

            public override IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback cb, 
                object state)
            {
                return _ssl.BeginRead(buffer, offset, count, cb, state);
            }

            protected override int EndReceive(IAsyncResult iar)
            {
                return _ssl.EndRead(iar);
            }

            public override HttpConnectionInfo GetConnectionInfo()
            {
                return new HttpConnectionInfo(_ssl, _sock);
            }

        }

    }

    /// <summary>
    /// Helpers shared by the HTTP server classes.
    /// </summary>
    public static class HttpUtil
    {
        public static System.Security.Authentication.SslProtocols GetDefaultSSLProtocols()
        {
            // TLS 1.2 is always included. Each '|' separated name in the setting adds to it, for
            // example "Tls11|Tls12" gives Tls11 plus Tls12. Names that do not parse are skipped.
            System.Security.Authentication.SslProtocols protocols = System.Security.Authentication.SslProtocols.Tls12;
            string sslProtos = WelsaLor.Utilities.ConfigurationManagerEx.GetStringSetting("DefaultSSLProtocol", "");
            if (!string.IsNullOrEmpty(sslProtos))
            {
                var values = sslProtos.Split('|');
                System.Security.Authentication.SslProtocols currProtVal;
                foreach (var protocol in values)
                {
                    if (System.Enum.TryParse<System.Security.Authentication.SslProtocols>(protocol, out currProtVal))
                    {
                        protocols |= currProtVal;
                    }
                }
            }
            return protocols;
        }
    }
}
