/*
 * Wraps a connected TCP socket as a stream data channel and offers two ways to read from it.
 * BeginReceive fills an internal buffer and passes each chunk to a registered callback. BeginRead
 * and EndRead read into the caller's own buffer through an async-result object. Close runs its
 * work only once, and the Closed event is raised at most once, the first time a disconnect is
 * seen, whether from Close, a zero-byte receive or a receive error.
 */
using System;
using WelsaLor.Logging;
using System.Net.Sockets;

namespace WelsaLor.DataChannels
{
    public class SocketDataChannel : IStreamDataChannel
    {
        public Socket _sock { get; set; }
        /// <summary>
        /// A fixed 1500-byte buffer shared by every BeginReceive, so one chunk is never larger than
        /// this. The next receive overwrites it, so the callback must copy any bytes it keeps.
        /// </summary>
        byte[] _rxBuffer = new byte[1500];
        bool _closed;
        bool _wasOpen;
        private readonly WelsaLorLogger _logger;
        private string _logPrefix;

        public SocketDataChannel(Socket sock, WelsaLorLogger logger, string logPrefix)
        {
            _logPrefix = logPrefix ?? string.Empty;
            _logger = logger;
            // Starts as the socket's connected state, so a channel built on an unconnected socket
            // reports IsClosed as true at once and never raises Closed.
            _wasOpen = sock.Connected;
            _sock = sock;
            RemoteEndpointName = sock.RemoteEndPoint.ToString();
        }

        void LogMessage(string s)
        {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, _logPrefix + "SocketDataChannel: " + s);
        }

        void LogMessage(string f, params object[] a)
        {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, (_logPrefix ?? string.Empty) + "SocketDataChannel: " + f, a);
        }

        void SetDisconnected()
        {
            LogMessage("SetDisconnected()");
            // _wasOpen is cleared before the event is raised, so a second call, from Close or a
            // failed receive, does not raise Closed again.
            if (_wasOpen)
            {
                _wasOpen = false;
                OnClosed();
            }
        }

        void OnClosed()
        {
            LogMessage("OnClosed()");
            var closed = Closed;
            try
            {
                if (closed != null)
                    closed(this);
            }
            catch { }
        }

        public void Close()
        {
            // Only the first Close gets past the lock; later calls log and return, so the socket
            // is closed once.
            lock (this)
            {
                LogMessage("Close() (closed = {0})", _closed);
                bool wasAlreadyClosed = _closed;
                _closed = true;
                if (wasAlreadyClosed)
                    return;
            }
            _sock.Close();
            SetDisconnected();
        }

        public bool IsClosed
        {
            get { return !_wasOpen; }
        }

        public event ConnectionClosedCallback Closed;

        public void Write(byte[] buffer, int offset, int count)
        {
            // Send can accept fewer bytes than asked, so the loop advances offset and count until
            // the whole range is written. For example, 4000 bytes accepted as 1500 and then 2500
            // takes two passes.
            while (count > 0)
            {
                int written = _sock.Send(buffer, offset, count, SocketFlags.None);
                offset += written;
                count -= written;
            }
        }

        public void WriteEof()
        {
            // Closes only the sending direction, so the peer sees end of stream while this side
            // can still receive.
            _sock.Shutdown(SocketShutdown.Send);
        }

        public void SetDataReceivedCallback(DataReceivedCallback callback) // new BYOD
        {
            // varaible: set the callback
            _dataReceived = callback;
        }

        DataReceivedCallback _dataReceived;
        /// <summary>
        /// Issues a single receive, and ReceiveComplete does not start another, so the caller must
        /// call this again after each delivered chunk to keep reading.
        /// </summary>
        public void BeginReceive() // new BYOD
        {
            _sock.BeginReceive(_rxBuffer, 0, _rxBuffer.Length,
                SocketFlags.None, ReceiveComplete, null);
        }

        void ReceiveComplete(IAsyncResult iar)
        {
            try
            {
                int count = _sock.EndReceive(iar);
                LogMessage("ReceiveComplete(): count = {0}", count);
                // A zero-byte receive means the peer closed its side, so it is treated as a
                // disconnect rather than passed to the callback.
                if (count == 0)
                    SetDisconnected();
                else
                {
                    // data
                    DataReceivedCallback drc = _dataReceived;
                    if (drc != null)
                        drc(this, _rxBuffer, 0, count);
                }
            }
            catch (Exception ex)
            {
                // Closing the socket makes the pending receive throw. Once Close has run, that
                // exception is expected, and Close has already handled the disconnect.
                if (_closed)
                    // This is OK
                    return;
                LogMessage("ReceiveComplete(): Exception: {0}", ex);
                SetDisconnected();
            }
        }

        public void Dispose()
        {
            Close();
            _sock = null;
            _rxBuffer = null;
        }

        class SocketDataChannelAsyncRead : MiscUtil.PublicAsyncResultBase
        {
            public int ReadCount;
            public Exception Exception;

            public SocketDataChannelAsyncRead(object owner, AsyncCallback callback, object state)
                : base(owner, callback, state)
            { }
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // OLD BYOD: AVOID USING BEGIN READ
            var iar = new SocketDataChannelAsyncRead(this, callback, state);
            _sock.BeginReceive(buffer, offset, count, SocketFlags.None, SocketReceiveCompleted, iar);
            return iar;
        }

        void SocketReceiveCompleted(IAsyncResult iar)
        {
            var iarOwner = (SocketDataChannelAsyncRead)iar.AsyncState;
            try
            {
                iarOwner.ReadCount = _sock.EndReceive(iar);
            }
            catch (Exception ex)
            {
                iarOwner.Exception = ex;
            }
            iarOwner.SetCompleted(iar.CompletedSynchronously);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            var iar = (SocketDataChannelAsyncRead)asyncResult;
            iar.VerifyOwner(this);
            // Blocks until SocketReceiveCompleted has stored either the count or the exception; a
            // receive exception is rethrown here, on the caller's thread.
            iar.WaitUntilCompleted();
            if (iar.Exception != null)
                throw iar.Exception;
            return iar.ReadCount;
        }

        public override string ToString()
        {
            return "SocketDataChannel";
        }

        public string RemoteEndpointName { get; }

        public System.IO.Stream GetStream()
        {
            // Because of ownsSocket, closing the returned stream also closes this channel's socket
            // without going through Close.
            return new System.Net.Sockets.NetworkStream(_sock, ownsSocket: true);
        }
    }
}
