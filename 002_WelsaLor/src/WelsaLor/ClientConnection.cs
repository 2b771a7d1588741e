using System;
using System.IO;
using System.Net;
using System.Text;
using MsrLib.Logging;
using Synolix.Codec;
using Synolix.Codec.Cobol;
using Synolix.Codec.Standard;
using WelsaLor.SynolixConn;

namespace WelsaLor
{
    /// <summary>
    /// Serves one connected POS client: reads framed request messages off the stream, decodes them,
    /// passes each to the dispatcher and writes the response back in the same framing.
    /// Standard messages are framed by a 4-byte big-endian body length; COBOL messages by "CBL1"
    /// followed by the body length as 8 decimal digits.
    /// </summary>
    public abstract class ClientConnection
    {
        public const string CobolFrameMarker = "CBL1";
        const int CobolLengthDigits = 8;

        protected readonly string _logPrefix;
        protected readonly string _clientAddress;
        private readonly Stream _stream;
        private readonly IMsrLogger _logger;
        private readonly IRequestDispatcher _dispatcher;
        private readonly object _writeLock = new object();
        private bool _dropped;

        protected ClientConnection(Stream client, string clientAddress, IMsrLogger logger, IRequestDispatcher dispatcher, string loggingName)
        {
            _stream = client;
            _clientAddress = clientAddress;
            _logger = logger;
            _dispatcher = dispatcher;
            _logPrefix = loggingName ?? string.Empty;
        }

        /// <summary>
        /// Starts reading the next frame header. Returns at once; the frame is handled on the read
        /// completion.
        /// </summary>
        public void StartReadingNextMessage()
        {
            try
            {
                new FixedSizeReader(GotFrameHeader, _stream, 4).StartRead();
            }
            catch (Exception ex)
            {
                Drop("read failed: " + ex.Message);
            }
        }

        private void GotFrameHeader(FixedSizeReader r)
        {
            if (!r.Succeeded)
            {
                Drop(r.Exception != null ? r.Exception.Message : "connection closed");
                return;
            }

            if (Encoding.ASCII.GetString(r.Data, 0, 4) == CobolFrameMarker)
            {
                new FixedSizeReader(GotCobolLength, _stream, CobolLengthDigits).StartRead();
                return;
            }

            int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(r.Data, 0));
            ReadBody(len, false);
        }

        private void GotCobolLength(FixedSizeReader r)
        {
            int len;
            if (!r.Succeeded || !int.TryParse(Encoding.ASCII.GetString(r.Data), out len))
            {
                Drop("invalid COBOL frame header");
                return;
            }
            ReadBody(len, true);
        }

        private void ReadBody(int len, bool cobol)
        {
            if (len < 0)
            {
                Drop("invalid frame length " + len);
                return;
            }
            new FixedSizeReader(r => GotBody(r, cobol), _stream, len).StartRead();
        }

        private void GotBody(FixedSizeReader r, bool cobol)
        {
            if (!r.Succeeded)
            {
                Drop("connection closed inside a message");
                return;
            }

            // Requests on one connection are handled one after the other; the next frame is read
            // once this one is answered.
            var frame = new FramedMessage(this, cobol);
            try
            {
                ProcessMessage(frame, r.Data);
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Error, _logPrefix + "Unhandled exception processing a message from {0}: {1}", _clientAddress, ex);
            }

            if (!_dropped)
                StartReadingNextMessage();
        }

        private void ProcessMessage(FramedMessage frame, byte[] body)
        {
            object request = null;
            object response;
            try
            {
                request = frame.Codex.Decode(body, out frame.Cookie);
                var req = request as RequestBase;
                if (req == null)
                    throw new InvalidOperationException("Message is not a request: " + (request == null ? "(null)" : request.GetType().Name));
                req.FramedMessage = frame;
                response = _dispatcher.Dispatch(req);
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Warning, _logPrefix + "Request from {0} failed: {1}", _clientAddress, ex);
                response = frame.Codex.CreateErrorResponse(request, ex, frame.Cookie);
            }

            // A handler may already have answered the request (e.g. once a payment completed).
            if (!frame.ResponseSent && response != null)
                frame.SendResponse(response, _logger);
        }

        private void WriteFrame(byte[] body, bool cobol)
        {
            byte[] header = cobol
                ? Encoding.ASCII.GetBytes(CobolFrameMarker + body.Length.ToString("D" + CobolLengthDigits))
                : BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length));
            lock (_writeLock)
            {
                _stream.Write(header, 0, header.Length);
                _stream.Write(body, 0, body.Length);
                _stream.Flush();
            }
        }

        private void Drop(string reason)
        {
            lock (_writeLock)
            {
                if (_dropped)
                    return;
                _dropped = true;
            }
            _logger.LogMessage(MsrLogLevel.Info, _logPrefix + "Connection to {0} dropped ({1})", _clientAddress, reason);
            OnDrop();
        }

        /// <summary>
        /// Called once when the connection is lost; closes the stream.
        /// </summary>
        protected virtual void OnDrop()
        {
            try
            {
                _stream.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// One received request frame: remembers how it was framed and encoded so the response
        /// goes back the same way, once.
        /// </summary>
        public class FramedMessage
        {
            private readonly ClientConnection _owner;
            private readonly bool _cobol;
            internal readonly IMessageCodex Codex;
            internal object Cookie;

            public bool ResponseSent { get; private set; }

            internal FramedMessage(ClientConnection owner, bool cobol)
            {
                _owner = owner;
                _cobol = cobol;
                Codex = cobol ? (IMessageCodex)new CobolMessageCodec(owner._logger) : new StandardMessageCodex(owner._logger);
            }

            public void SendResponse(object response, IMsrLogger logger)
            {
                lock (this)
                {
                    if (ResponseSent)
                        return;
                    ResponseSent = true;
                }
                try
                {
                    var ms = new MemoryStream();
                    Codex.Encode(ms, response, Cookie);
                    _owner.WriteFrame(ms.ToArray(), _cobol);
                }
                catch (Exception ex)
                {
                    logger.LogMessage(MsrLogLevel.Error, _owner._logPrefix + "Failed to send response to {0}: {1}", _owner._clientAddress, ex);
                    _owner.Drop("write failed");
                }
            }
        }
    }
}
