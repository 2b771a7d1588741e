using System.Net;
using System.Net.Sockets;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.VSCA
{
    /// <summary>
    /// Contains the Socket bits for a managed connection (any given IP address will only be allowed to have one active connection, a new connection from the same IP is refused while the old one is active)
    /// </summary>
    internal class VscaClientConnection
    {
        #region Property
        /// <summary>
        /// Guards socket replacement, sends and polls against concurrent callbacks.
        /// </summary>
        private readonly object _lockIt = new object();
        private Socket _socket;
        internal Socket Socket
        {
            get { return this._socket; }
            set {
                lock (_lockIt)
                {
                    this._socket = value;
                }
            }
        }
        /// <summary>
        /// A fixed 8192 bytes; longer requests are split across reads.
        /// </summary>
        internal int BufferSize { get { return 8192; } }
        internal byte[] Buffer { get; private set; }
        internal MessageManager StateManager { get; private set; }
        #endregion

        #region Constructor
        internal VscaClientConnection(WelsaLor.Utilities.Logger logger, string storeID, string terminalID, string registerNumber, IPEndPoint endPoint, PosResponseMap errorMap)
        {
            this.Buffer = new byte[this.BufferSize];
            // The MessageManager is bound to the client address, not to a single socket.
            this.StateManager = new MessageManager(logger, storeID, terminalID, registerNumber, endPoint?.Address, errorMap);
        }
        #endregion

        #region Public Method(s)
        internal bool SendData(byte[] data)
        {
            bool result = false;

            // No send is attempted on a null or closed socket; the call returns false.
            if (Socket != null && IsConnected())
            {
                var dataComplete = new SocketAsyncEventArgs();

                dataComplete.SetBuffer(data, 0, data.Length);

                lock (_lockIt)
                {
                    // A pending send completes asynchronously and its errors are not observed here;
                    // a send that completes synchronously reports its own result.
                    bool pending = Socket.SendAsync(dataComplete);
                    result = pending || dataComplete.SocketError == SocketError.Success;
                }
            }

            return result;
        }

        internal bool IsConnected()
        {
            try
            {
                lock (_lockIt)
                {
                    if (Socket == null)
                    {
                        return false;
                    }

                    // Readable with no bytes available means the peer closed. Poll waits at most 1
                    // microsecond.
                    return !(Socket.Poll(1, SelectMode.SelectRead) && (Socket.Available == 0));
                }
            }
            catch (SocketException)
            {
                // Poll failures count as disconnected.
                return false;
            }
        }

        #endregion
    }
}
