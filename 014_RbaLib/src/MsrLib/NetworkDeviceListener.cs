/*
 * Accepts incoming TCP connections on one IPv4 address and port and reports each accepted socket
 * as an attached device. Start binds the socket and begins an asynchronous accept loop. Each
 * completion in ClientConnected re-arms the accept, tunes the client socket and passes it to
 * ProcessNewClient, which wraps it with DeviceType and SegmentId and hands it to the callback
 * object. SetCallbackObject must be called before the first client connects, because both the
 * attach path and error logging use the callbacks. Stop clears the listening socket field before
 * closing it, and that is how the accept loop learns to end.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MsrLib.Logging;

namespace MsrLib
{
	public class NetworkDeviceListener : IMsrDeviceEnumerator
	{
        public EndPoint LocalEndPoint
        {
            get
            {
                // This is null before Start and after Stop, since both states leave _socket null.
                return _socket != null ? _socket.LocalEndPoint : null;
            }
        }

        private String _deviceType;
        public String DeviceType
        {
            get { return _deviceType; }
            // A protected setter lets subclasses change the type stamped on devices created from
            // later connections.
            protected set { _deviceType = value; }
        }

        private int _port;
        private IPAddress _address;
        Socket _socket;

        /// <summary>
        /// Read without a null check by ProcessNewClient and by the accept error handler.
        /// </summary>
        protected IMsrDeviceEnumeratorCallbacks _callbacks;

        public void SetCallbackObject (IMsrDeviceEnumeratorCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        string _segmentId;

        /// <summary>
        /// Gets/Sets a Segment ID that will be applied to any <see cref="EnumeratedDevice"/> objects created. Defaults to null.
        /// </summary>
        public string SegmentId
        {
            get { return _segmentId; }
            set { _segmentId = value; }
        }

        bool _enableKeepAlive = false;
        /// <summary>
        /// Flag to indicate whether to use keepalive or not
        /// </summary>
        public bool EnableKeepAlive
        {
            get { return _enableKeepAlive; }
            set { _enableKeepAlive = value; }
        }

        int _keepAliveInterval;
        /// <summary>
        /// Keepalive timer (millis)
        /// </summary>
        public int KeepAliveInterval
        {
            get { return _keepAliveInterval; }
            set { _keepAliveInterval = value; }
        }

        int _keepAliveRetry;
        /// <summary>
        /// KeepAlive Retry timer (millis)
        /// </summary>
        public int KeepAliveRetry
        {
            get { return _keepAliveRetry; }
            set { _keepAliveRetry = value; }
        }
        
		public NetworkDeviceListener(int port, string deviceType) : this(IPAddress.Any, port, deviceType)
        {
            
        }

        public NetworkDeviceListener(IPAddress address, int port, string deviceType)
        {
            // Required because every EnumeratedSocketDevice this listener creates is built with
            // it.
            if (deviceType == null)
                throw new ArgumentNullException("deviceType");

            _address = address;
            _port = port;
            _deviceType = deviceType;
        }

        public void Start()
        {
            // A fresh IPv4 stream socket is created on each Start, so only IPv4 addresses can be
            // bound.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _socket.Bind(new IPEndPoint(_address, _port));
            // Backlog of 5 pending connections.
            _socket.Listen(5);
            // The listening socket itself is passed as the async state, so each completion knows
            // which socket issued it even after _socket has been replaced.
            _socket.BeginAccept(ClientConnected, _socket);
        }

        public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered)
        {
            return null;
        }

        public void Stop()
        {
            Socket s = _socket;
            // _socket is cleared before Close so that the pending accept, which completes when the
            // socket closes, sees sock != _socket and exits without logging or re-accepting.
            _socket = null;
            s.Close();
        }

        /// <summary>
        /// Virtual so that subclasses can handle raw client sockets differently; the default wraps
        /// each one and reports it as attached.
        /// </summary>
        protected virtual void ProcessNewClient(Socket client)
        {
            SocketDevice sockdev = new SocketDevice(client);
            _callbacks.DeviceAttached(CreateSocketDevice(sockdev));
        }

        private EnumeratedDevice CreateSocketDevice(SocketDevice dev)
        {
            EnumeratedSocketDevice edev = new EnumeratedSocketDevice(DeviceType, dev);

            // SegmentId is copied only when set, so otherwise the device keeps whatever default
            // its properties carry.
            if (SegmentId != null)
                edev.Properties.SegmentId = SegmentId;
            
            return edev;
        }
        
        private void ClientConnected(IAsyncResult iar)
        {
			// This may be an older listening socket if Stop or another Start has since replaced
			// _socket.
			Socket sock = (Socket)iar.AsyncState;
			bool acceptIssued = false;

			try
			{
				Socket client = sock.EndAccept(iar);

				// Issue another accept
				if (sock == _socket)
				{
					// The next accept is issued before the new client is configured, so further
					// connections can be accepted while ProcessNewClient runs. acceptIssued
					// records this so the catch block does not arm a second accept.
					acceptIssued = true;
					sock.BeginAccept(ClientConnected, sock);
				}
				
				// Disables Nagle batching so small device messages are sent without delay.
				client.NoDelay = true;

                // Keepalive is set only when enabled; otherwise the socket keeps the system
                // defaults.
                if (EnableKeepAlive)
                    NetworkUtil.SetKeepAliveTimes(client, EnableKeepAlive, KeepAliveInterval, KeepAliveRetry);

                ProcessNewClient(client);
            }
            catch (Exception ex)
            {
                // Errors from a socket that is no longer current, such as those after Stop, are
                // dropped without logging.
                if (_socket == sock)
                {
                    // Failures in client setup or ProcessNewClient land here as well as failures
                    // in EndAccept.
                    _callbacks.Logger.LogMessage(MsrLogLevel.Warning, "Unhandled exception in EndAccept(): {0}", ex);

                    // Keep accepting further clients
                    if (!acceptIssued)
                    {
                        // Re-arms only if the try block failed before issuing the next accept,
                        // usually in EndAccept, so that one bad connection does not end the loop.
                        try
                        {
                            // Stop may close the socket between the check above and this call, and
                            // the resulting ObjectDisposedException ends the loop quietly.
                            sock.BeginAccept(ClientConnected, sock);
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                }
            }
        }

        public override String ToString()
        {
            StringBuilder b = new StringBuilder();

            b.Append("NetworkDeviceListener(").Append(_address).Append(':').Append(_port).Append(", ")
                .Append(DeviceType).Append(')');

            return b.ToString();
        }
	}

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/system.net.sockets.socket.iocontrol(v=vs.110).aspx
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd877220(v=vs.85).aspx
    /// </summary>
    internal static class NetworkUtil
    {
        /// <summary>
        /// The control code is passed to Socket.IOControl. The unchecked cast keeps its bit
        /// pattern, because the value exceeds int.MaxValue.
        /// </summary>
        const int DORNEMEX_KEEPALIVE_VALS = unchecked((int)0x98000004);

        /// <summary>
        /// The enabled flag is forwarded into the struct, though the listener calls this only when
        /// keepalive is on.
        /// </summary>
        public static void SetKeepAliveTimes(Socket s, bool enabled, int keepAliveMs, int keepAliveRetryMs)
        {
            var realizedStruct = new tcp_keepalive(enabled, keepAliveMs, keepAliveRetryMs);
            // The 12-byte block is the input buffer; no output buffer is requested.
            s.IOControl(DORNEMEX_KEEPALIVE_VALS, realizedStruct.Serialize(), null);
        }

        /// <summary>
        /// Exists only to build the IOControl input, and Serialize writes its three fields in
        /// declaration order.
        /// </summary>
        [Serializable]
        private struct tcp_keepalive
        {
            private int on_off;

            private int keep_alive_time_ms; // when time with no traffic triggers keep alive handling

            private int keep_alive_interval_ms; // interval between successive keep alive signals

            public tcp_keepalive(bool enabled, int keepAliveMs, int keepAliveRetryMs)
            {
                // The flag is encoded as the integer 1 or 0.
                on_off = enabled ? 1 : 0;
                keep_alive_time_ms = keepAliveMs;
                keep_alive_interval_ms = keepAliveRetryMs;   
            }

            /// <summary>
            /// Handles subtleties in serialization, in order to preserve the same job of padding and endianness conversions that would've
            /// been performed for other C-interop techniques that are now deprecaed.
            /// </summary>
            private static int SerializeValue(byte[] buffer, int offset, int value)
            {
                // Four bytes must fit starting at the offset.
                if (offset < 0 || offset + 4 > buffer.Length)
                    throw new ArgumentOutOfRangeException("offset");

                int i = offset;
                // Writes the least significant byte first, whatever the machine's byte order; for
                // example, 5000 (0x1388) becomes 88 13 00 00.
                buffer[i++] = (byte)(value & 0xFF);
                value >>= 8;
                buffer[i++] = (byte)(value & 0xFF);
                value >>= 8;
                buffer[i++] = (byte)(value & 0xFF);
                value >>= 8;
                buffer[i++] = (byte)(value & 0xFF);
                value >>= 8;

                // The returned count lets Serialize advance its offset to 0, 4 and then 8.
                return 4; // number of bytes encoded as the value
            }

            /// <summary>
            /// Serializes the object into an array of bytes
            /// </summary>
            public byte[] Serialize()
            {
                // Three 4-byte values with no padding. For example, enabled with 5000 and 1000 ms
                // gives 01 00 00 00, 88 13 00 00, E8 03 00 00.
                var resultBytes = new byte[12];

                int bytesUsed = 0;
                bytesUsed += SerializeValue(resultBytes, bytesUsed, on_off);
                bytesUsed += SerializeValue(resultBytes, bytesUsed, keep_alive_time_ms);
                bytesUsed += SerializeValue(resultBytes, bytesUsed, keep_alive_interval_ms);

                return resultBytes;
            }
        }
    }
}
