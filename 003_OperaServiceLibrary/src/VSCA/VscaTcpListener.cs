/*
 * Runs a TCP server that accepts POS client connections, treats each received chunk as one request
 * and writes back the reply produced by that client's MessageManager. Start checks the logger, the
 * primary port and the store and terminal settings, then starts a background thread that binds,
 * listens and loops on BeginAccept, waiting on _allDone until each accept callback begins.
 * AcceptCallback keeps one VscaClientConnection per remote address. It reuses that connection when
 * the client reconnects and refuses a second connection while the first is live. ReceiveCallback
 * decodes the buffer, posts the next receive, passes the text to HandleRequest and sends the
 * answer, calling Reversal when sending or handling fails.
 */
using MsrLib.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.VSCA
{
    public class VscaTcpListener
    {
        #region Properties
        /// <summary>
        /// Maps the hash code of a remote IP address to that address's connection state. Entries
        /// are added but never removed, so a reconnecting client gets back its existing
        /// VscaClientConnection and MessageManager. Access is guarded by locking the dictionary
        /// itself.
        /// </summary>
        private Dictionary<int, VscaClientConnection> _managedIPAddress;
        private Thread _listenerThread;
        private string _storeId;
        private string _terminalId;
        private string _registerNumber;
        private PosResponseMap _errorMap;
        /// <summary>
        /// Reset before each BeginAccept and set at the start of AcceptCallback, so the listener
        /// thread posts the next accept only after the previous one has completed.
        /// </summary>
        private readonly ManualResetEvent _allDone = new ManualResetEvent(false);

        public Logger Logger { get; private set; }

        public IPAddress ListenAddress { get; private set; }

        public int PortPrimary { get; private set; }

        public int PortSecondary { get; private set; }

        #endregion

        #region Constructor(s)
        /// <summary>
        /// This form leaves Logger null, and Start returns at once without a logger, so a listener
        /// built only this way never listens.
        /// </summary>
        public VscaTcpListener()
        {
            _managedIPAddress = new Dictionary<int, VscaClientConnection>();
        }

        /// <summary>
        /// A primaryPort of 0 or below makes Start log an error and not listen. A null
        /// listenAddress makes the listener thread bind to the first address of the local host
        /// name.
        /// </summary>
        public VscaTcpListener(IPAddress listenAddress, int primaryPort, int seconaryPort, Logger logger)
            : this()
        {
            ListenAddress = listenAddress;
            PortPrimary = primaryPort;
            PortSecondary = seconaryPort;
            Logger = logger;
        }

        #endregion

        #region Methods
        public void Start()
        {
            // With no logger nothing can be reported, so the service stays off without any
            // message.
            if (Logger == null)
                return;

            //
            // 0 means disable
            //
            if (PortPrimary <= 0)
            {
                Logger.LogMessage(MsrLogLevel.Error, "[VSCA] Primary Port is not set: this is required for the listener to start! VSCA is not enabled.");
                return;
            }

            _storeId = ConfigurationManagerEx.GetStringSetting("VSCA.StoreID", "");
            _terminalId = ConfigurationManagerEx.GetStringSetting("VSCA.TerminalID", "");

            if (string.IsNullOrEmpty(_storeId))
            {
                Logger.LogMessage(MsrLogLevel.Error, "[VSCA] Configuration setting VSCA.StoreID is not configured: this is required for the listener to start! VSCA is not enabled.");
                return;
            }

            if(string.IsNullOrEmpty(_terminalId))
            {
                Logger.LogMessage(MsrLogLevel.Error, "[VSCA] Configuration setting VSCA.TerminalID is not configured: this is required for the listener to start! VSCA is not enabled.");
                return;
            }

            // An empty VSCA.RegisterNumber does not stop the start, unlike the store and terminal
            // IDs. These values are read once here and passed to every VscaClientConnection
            // created later.
            _registerNumber = ConfigurationManagerEx.GetStringSetting("VSCA.RegisterNumber", "");
            _errorMap = new PosResponseMap(this.Logger, ConfigurationManagerEx.GetStringSetting("VSCA.ErrorMap", null));

            // As a background thread, the accept loop does not keep the process alive.
            _listenerThread = new Thread(StartListeningOnPrimary)
            {
                IsBackground = true
            };

            _listenerThread.Start();
        }

        private void StartListeningOnPrimary()
        {
            if (ListenAddress == null)
            {
                // Takes the first entry of the local host's DNS address list, which may be IPv4 or
                // IPv6; the socket below is created with that address's family.
                var hostInfo = Dns.GetHostEntry(Dns.GetHostName());
                ListenAddress = hostInfo.AddressList[0];
            }

            var localEndP = new IPEndPoint(ListenAddress, PortPrimary);

            var socket = new Socket(ListenAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                socket.Bind(localEndP);
                // Up to 100 pending connections can queue while waiting to be accepted.
                socket.Listen(100);
                Logger.LogMessage(MsrLogLevel.Info, "[VSCA] service listening on " + socket.LocalEndPoint);

                // Loops until Bind, Listen or BeginAccept throws. The exception is then logged and
                // the thread ends, so no further connections are accepted.
                while (true)
                {
                    _allDone.Reset();
                    socket.BeginAccept(AcceptCallback, socket);
                    _allDone.WaitOne();
                }
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }
        private void AcceptCallback(IAsyncResult ar)
        {
            // Set first so the listener thread can post the next accept while this connection is
            // set up.
            _allDone.Set();
            VscaClientConnection state = null;
            Socket listener = null;
            Socket socket = null;
            IPEndPoint remoteEndPoint = null;

            try
            {
                listener = (Socket)ar.AsyncState;
                socket = listener.EndAccept(ar);
                remoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;

                lock (_managedIPAddress)
                {
                    // The key comes from the address only, not the port, so every connection from
                    // one host maps to the same entry whatever its source port.
                    int ipKey = remoteEndPoint.Address.GetHashCode();

                    if (_managedIPAddress.ContainsKey(ipKey))
                    {
                        state = _managedIPAddress[ipKey];
                        // A previous socket that still polls as open wins, and the new socket is
                        // shut down and closed. An old socket that polls as closed is replaced
                        // below, and the existing MessageManager state is kept.
                        if (state.IsConnected())
                        {
                            Logger.LogMessage(MsrLogLevel.Info, "[VSCA] already have an active connection from {0}:{1}, dropping this new request to connect.", remoteEndPoint.Address, remoteEndPoint.Port);
                            socket.Shutdown(SocketShutdown.Both);
                            socket.Close();
                            return;
                        }
                        Logger.LogMessage(MsrLogLevel.Verbose, "[VSCA] accepts reconnection from {0}:{1}", remoteEndPoint.Address, remoteEndPoint.Port);
                    }
                    else
                    {
                        state = new VscaClientConnection(Logger, _storeId, _terminalId, _registerNumber, remoteEndPoint, _errorMap);
                        _managedIPAddress.Add(ipKey, state);
                        Logger.LogMessage(MsrLogLevel.Info, "[VSCA] accepts new connection from {0}:{1}", remoteEndPoint.Address, remoteEndPoint.Port);
                    }
                }

                // The socket swap goes through the connection's own lock, outside the dictionary
                // lock. Receiving then starts into the connection's 8192-byte buffer.
                state.Socket = socket;
                socket.BeginReceive(state.Buffer, 0, state.BufferSize, SocketFlags.None, ReceiveCallback, state);
            }
            catch (Exception e)
            {
                LogError(e);
                // Only the accepted client socket is closed; the listener keeps accepting.
                if (socket != null)
                {
                    socket.Close();
                    socket = null;
                }
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            int readBytes = 0;
            VscaClientConnection state = null;
            IPEndPoint remoteEndPoint = null;

            try
            {
                state = (VscaClientConnection)ar.AsyncState;
                remoteEndPoint = (IPEndPoint)state.Socket.RemoteEndPoint;

                // A peer that has closed polls as readable with nothing available, so IsConnected
                // is false. The callback then returns without posting another receive, which ends
                // the receive chain for this connection, and the finally block still calls
                // RequestComplete.
                if (!state.IsConnected())
                {
                    Logger.LogMessage(MsrLogLevel.Verbose, "[VSCA] Disconnected {0}:{1}", remoteEndPoint?.Address, remoteEndPoint?.Port);
                    return;
                }
                try
                {
                    readBytes = state.Socket.EndReceive(ar);
                }
                catch (Exception e)
                {
                    LogError(e);
                    return;
                }

                // A zero-byte read also ends the chain, because no new receive is posted.
                if (readBytes <= 0) return;

                // The bytes are decoded as UTF-8 and trailing whitespace is trimmed. Each
                // completed receive of up to 8192 bytes is taken as one whole request.
                var iso88591Encoding = Encoding.UTF8;
                string input;

                using (var ms = new MemoryStream(state.Buffer, 0, readBytes, false))
                {
                    using (var sr = new StreamReader(ms, iso88591Encoding))
                    {
                        input = sr.ReadToEnd().TrimEnd();
                    }
                }

                // The next receive is posted only after this chunk has been read from the buffer.
                state.Socket.BeginReceive(state.Buffer, 0, state.BufferSize, SocketFlags.None, ReceiveCallback, state);

                Logger.LogMessage(MsrLogLevel.Info,"[VSCA] Request from [{0}:{1}]: {2}", remoteEndPoint.Address, remoteEndPoint.Port, input);

                // A null or empty reply means nothing is sent back for this request.
                var valuePayment = state.StateManager.HandleRequest(input);

                if (!string.IsNullOrEmpty(valuePayment))
                {
                    LogMaskedResponse(remoteEndPoint, valuePayment);

                    // The reply is encoded as ASCII while the request was decoded as UTF-8, so any
                    // non-ASCII character in the reply is sent as '?'.
                    var isSuccess = state.SendData(Encoding.ASCII.GetBytes(valuePayment));

                    // A failed send triggers Reversal whether the peer is gone or the socket
                    // reported a synchronous error. The disconnect message is logged only in the
                    // first case.
                    if (!isSuccess)
                    {
                        if (!state.IsConnected())
                        {
                            Logger.LogMessage(MsrLogLevel.Error, "[VSCA] Disconnected {0}:{1}, unable to return the response message!", remoteEndPoint?.Address, remoteEndPoint?.Port);
                        }

                        state.StateManager.Reversal();
                    }
                }
            }
            catch (SocketException se)
            {
                // A socket error reverses the current request, closes the socket if it still polls
                // as open, and clears state.Socket. Later IsConnected calls then return false, and
                // the next connection from this address is accepted as a reconnection.
                Logger.LogMessage(MsrLogLevel.Error, "[VSCA] Connection [{0}:{1}]: {2}", remoteEndPoint?.Address, remoteEndPoint?.Port, se.Message);
                state?.StateManager.Reversal();

                if (state?.Socket != null)
                {
                    if (state.IsConnected())
                    {
                        state.Socket.Shutdown(SocketShutdown.Both);
                        state.Socket.Close();
                    }
                    state.Socket = null;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                state?.StateManager.Reversal();
                // For any other failure the request is reversed. If the client is still connected,
                // it receives a fixed INTERNAL_ERROR response built from VscaResponseBaseMessage,
                // and the result of that send is not checked.
                if (state?.IsConnected() == true)
                {
                    var responseMsg = new VscaResponseBaseMessage("Internal Error (59021)", "INTERNAL_ERROR", 59021, "ERROR");
                    var responseXml = responseMsg.ToXML(false);
                    Logger.LogMessage(MsrLogLevel.Info, "[VSCA] Response to [{0}:{1}]: {2}", remoteEndPoint?.Address, remoteEndPoint?.Port, responseXml);

                    state.SendData(Encoding.ASCII.GetBytes(responseXml));
                }
            }
            finally
            {
                // Runs on every exit path once the state has been cast, including the early
                // returns for a disconnect, an EndReceive failure and a zero-byte read.
                state?.StateManager.RequestComplete();
            }
        }

        /// <summary>
        /// Logs an response to this service, masking strings MERCHID, TERMID and MAC_KEY
        /// </summary>
        /// <param name="endPoint">The remote endpoint communicating</param>
        /// <param name="respXml">The xml response to log</param>
        private void LogMaskedResponse(IPEndPoint endPoint, string respXml)
        {
            // A check of IndexOf > 0 ignores a match at position 0, which a response beginning
            // with '<' cannot have. Each node that is present is masked in turn. Only the logged
            // copy changes; the caller keeps and sends its own unmasked string.
            if (respXml.IndexOf("MERCHID") > 0)
            {
                respXml = LogMaskedResponseNode(respXml, "MERCHID", "*********");
            }

            if (respXml.IndexOf("TERMID") > 0)
            {
                respXml = LogMaskedResponseNode(respXml, "TERMID", "*********");
            }

            if (respXml.IndexOf("MAC_KEY") > 0)
            {
                respXml = LogMaskedResponseNode(respXml, "MAC_KEY", "*********");
            }

            Logger.LogMessage(MsrLogLevel.Info, "[VSCA] Response to [{0}:{1}]: {2}", endPoint.Address, endPoint.Port, respXml);
        }


        /// <summary>
        /// Logs one node of a response to this service, hiding the node value
        /// </summary>
        /// <param name="respXml">The xml response to log</param>
        /// <param name="node">the node to mask</param>
        /// <param name="maskValue">the masked value</param>
        private string LogMaskedResponseNode(string respXml, string node, string maskValue)
        {
            // Example: in "<R><TERMID>123</TERMID></R>" startIndex is 3 and endIndex is 14.
            // removeLength is 14 + 6 + 3 - 3 = 20, which covers the opening tag through the end of
            // "</TERMID>". Those 20 characters are replaced with "<TERMID>*********</TERMID>".
            // Only the first occurrence of the node is masked.
            var startIndex = respXml.IndexOf("<" + node + ">");
            var endIndex = respXml.IndexOf("</" + node + ">");
            var removeLength = endIndex + node.Length + 3 - startIndex;

            // If either tag is missing (-1) or the opening tag is at index 0, the string is
            // returned unchanged.
            if (startIndex > 0 && endIndex > 0 && removeLength > 0)
            {
                return respXml.Remove(startIndex, removeLength).Insert(startIndex, $"<{node}>{maskValue}</{node}>");
            }

            return respXml;
        }

        /// <summary>
        /// Logs an error that occurred during processing this request
        /// </summary>
        /// <param name="e">The exception that was thrown</param>
        private void LogError(Exception e)
        {
            // Builds one error entry from the outer message, then each inner exception's message
            // down the chain, then only the outermost exception's stack trace.
            var ex = e;
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("[VSCA] Error: {0}", ex.Message));

            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                sb.AppendLine(string.Format("Inner: {0}", ex.Message));
            }

            sb.AppendLine(string.Format("Stack: {0}", e.StackTrace));
            Logger.LogMessage(MsrLogLevel.Error, sb.ToString());
        }

        #endregion

    }
}
