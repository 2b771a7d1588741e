/*
 * Bundles a connection's stream with its socket; the TcpClient overload takes both from one
 * client, through GetStream and Client.
 */
using System.IO;
using System.Net.Sockets;

namespace Atlas.Http
{
    public struct HttpConnectionInfo
    {
        public Stream Stream;
        public Socket Socket;

        public HttpConnectionInfo(TcpClient tcpcli) :
            this(tcpcli.GetStream(), tcpcli.Client)
        {
        }

        public HttpConnectionInfo(Stream stream, Socket socket)
        {
            this.Stream = stream;
            this.Socket = socket;
        }
    }
}
