/*
 * Wraps an accepted socket in a stream that is either the raw NetworkStream or, when a certificate
 * is given, a server-side SslStream layered on it. Writes and reads go through whichever stream is
 * current, with StringEx doing the byte and string conversion both ways. The constructor must
 * finish, including any TLS handshake, before Stream or the read and write methods are used,
 * because the handshake is what swaps in the SslStream.
 */
namespace WelsaLor.Utilities
{
    using System;
    using System.Net.Sockets;
    using System.Net.Security;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Authentication;
    using System.Threading.Tasks;

    public class NetworkStreamEx
    {
        private Stream stream;
        private NetworkStream ns;
        private SslStream ss;
        private Socket s;

        public Socket Socket
        {
            get { return s; }
        }

        public EndPoint RemoteEndPoint
        {
            get { return s.RemoteEndPoint; }
        }

        public Stream Stream
        {
            get { return stream; }
        }

        public NetworkStreamEx(Socket s, X509Certificate2 cert = null, int sslHandshakeTimeoutMs = 0,
            SslProtocols protocols = SslProtocols.Tls12)
        {
            this.s = s;
            // Passing true makes the NetworkStream own the socket, so closing the stream also
            // closes the socket.
            this.ns = new NetworkStream(s, true);
            this.stream = ns;
            if (cert != null)
            {
                // The handshake runs on its own task only so the wait below can bound it; the
                // current stream switches to the SslStream only after AuthenticateAsServer
                // returns.
                var task = new Task( () =>
                {
                    ss = new SslStream(ns, false);
                    ss.AuthenticateAsServer(cert, false, protocols, false);
                    this.stream = ss;
                });
                task.Start();
                // Zero means no timeout was passed, so the value comes from configuration, with
                // 5000 ms as the fallback.
                if (sslHandshakeTimeoutMs == 0)
                {
                    sslHandshakeTimeoutMs = ConfigurationManagerEx.GetIntSetting("networkStream.sslHandshakeTimeoutMs",
                        5000);
                }
                if (!task.Wait(sslHandshakeTimeoutMs))
                {
                    throw new TimeoutException("Timeout waiting for SSL handshake");
                }
            }
        }

        public bool IsConnected()
        {
            return IsConnected(s);
        }

        public void Close()
        {
            if (ss != null)
            {
                ss.Dispose();
            }
            else
            {
                ns.Close(30000);
            }
        }

        public void Write(string message)
        {
            var b = StringEx.GetBytes(message);
            stream.Write(b, 0, b.Length);
        }

        public string Read(int len)
        {
            var buffer = new byte[len];
            int offset = 0;
            // Loops because one Read may return fewer bytes than asked; if the stream ends first,
            // the partial bytes are dropped and an empty string is returned.
            while (true)
            {
                int n = stream.Read(buffer, offset, len - offset);
                offset += n;
                if (offset == len)
                {
                    return StringEx.GetString(buffer, offset);
                }
                if (n == 0)
                {
                    return "";
                }
            }
        }

        public string Read()
        {
            var buffer = new byte[4096];
            var n = stream.Read(buffer, 0, 4096);
            return n == 0 ? "" : StringEx.GetString(buffer, n);
        }

        /// <summary>
        /// Returns the whole 4096-byte buffer, not a trimmed copy, so callers must use nRead to
        /// know how many bytes are valid; null means the stream has ended.
        /// </summary>
        public byte[] bytes_Read( out int nRead )
        {
            var buffer = new byte[ 4096 ];
            nRead = stream.Read( buffer, 0, 4096 );
            if( nRead == 0 )
                return null;
            return buffer;
        }

        // Stackoverflow  http://stackoverflow.com/questions/2661764/how-to-check-if-a-socket-is-connected-disconnected-in-c
        // How to check if a socket is connected/disconnected in C#?
        public static bool IsConnected( Socket s )
        {
            try
            {
                // Poll reports the socket readable when data waits or the connection has closed,
                // so readable with zero bytes available is taken as a closed peer; a
                // SocketException also counts as disconnected.
                return !(s.Poll(1, SelectMode.SelectRead) && s.Available == 0);
            }
            catch (SocketException) { return false; }
        }
    }
}
