// Stands in for 32feet.NET (InTheHand.Net.Sockets): an RFCOMM client connection. This machine has
// no Bluetooth stack the runtime can reach, so a connection is refused the way the socket layer
// refuses an unsupported address family; no device is ever found.
using System;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient : IDisposable
    {
        private Socket _client;

        /// <summary>
        /// The connected socket; null until Connect succeeds.
        /// </summary>
        public Socket Client { get { return _client; } }

        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (remoteEP == null)
                throw new ArgumentNullException("remoteEP");
            throw new SocketException((int)SocketError.AddressFamilyNotSupported);
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Socket s = _client;
            _client = null;
            if (s != null)
                s.Close();
        }
    }
}
