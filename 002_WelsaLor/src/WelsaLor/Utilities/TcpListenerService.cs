using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// A TCP listener that serves each accepted connection on a pool thread. A listener whose
    /// port is 0 is switched off: Start does nothing.
    /// </summary>
    public abstract class TcpListenerService
    {
        public Logger logger { get; set; }
        public IPAddress ListenAddress { get; set; }
        public int port { get; set; }
        public HttpPost Post { get; set; }
        public IHttpRequestHandler RequestHandler { get; set; }
        public string entryTitle { get; set; }

        private TcpListener _listener;

        public void Start()
        {
            if (port == 0)
                return;

            OnStart();

            var listener = new TcpListener(ListenAddress ?? IPAddress.Any, port);
            listener.Start();
            _listener = listener;
            listener.BeginAcceptSocket(OnAccept, listener);
        }

        public void Close()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
                listener.Stop();
        }

        /// <summary>
        /// Runs before the socket is opened; a listener that needs a certificate finds it here.
        /// </summary>
        protected virtual void OnStart()
        {
        }

        protected virtual NetworkStreamEx CreateStream(Socket socket)
        {
            return new NetworkStreamEx(socket);
        }

        private void OnAccept(IAsyncResult iar)
        {
            var listener = (TcpListener)iar.AsyncState;
            Socket socket;
            try
            {
                socket = listener.EndAcceptSocket(iar);
            }
            catch (Exception)
            {
                // The listener was closed.
                return;
            }

            if (_listener == listener)
                listener.BeginAcceptSocket(OnAccept, listener);

            // A thread of its own per connection: listeners name the thread that serves it, and a
            // pool thread's name can be set only once.
            new Thread(() => Serve(socket)) { IsBackground = true }.Start();
        }

        private void Serve(Socket socket)
        {
            HttpRequestContext context = null;
            try
            {
                context = new HttpRequestContext(null, entryTitle);
                context.Logger = logger;
                context.Stream = CreateStream(socket);
                ProcessWorkItem(context);
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "{0}: failed to serve a connection: {1}", entryTitle, ex);
                socket.Close();
            }
        }

        /// <summary>
        /// Serves one accepted connection: one request/reply exchange logged under the listener's
        /// title, then the connection is closed. A listener that keeps the stream overrides this.
        /// </summary>
        protected virtual void ProcessWorkItem(HttpRequestContext context)
        {
            context.entry = new LogEntry(entryTitle);
            if (RequestHandler != null)
                RequestHandler.RequestStarting(context);
            try
            {
                ProcessConnection(context);
            }
            finally
            {
                if (RequestHandler != null)
                    RequestHandler.RequestEnding(context);
                context.Stream.Close();
            }
        }

        /// <summary>
        /// A listener that overrides ProcessWorkItem to keep the stream need not override this.
        /// </summary>
        protected virtual void ProcessConnection(HttpRequestContext context)
        {
        }

        /// <summary>
        /// Voids an approved transaction whose reply could not be delivered: the void is posted
        /// through the same handler and its outcome logged as a write error.
        /// </summary>
        protected void VoidTransactionFromReplyAndRequest(HttpRequestContext context, object reply, object request)
        {
            object voidRequest = ConvertEx.ConvertPosResponceToVoidPostRequest(reply, request);
            if (voidRequest != null)
            {
                object voidReply = Post(context, voidRequest);
                context.OnWriteError(voidRequest, voidReply);
            }
        }
    }
}
