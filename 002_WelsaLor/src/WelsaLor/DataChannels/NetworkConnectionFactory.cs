/*
 * Opens an outgoing TCP connection for a data channel and hands the connected socket to the base
 * factory wrapped in a SocketDataChannel. OpenImpl returns at once, and the work runs on the
 * thread pool and in socket and DNS callbacks. It validates the port, resolves the host to a list
 * of addresses (an IP literal skips DNS), then tries each address in turn, moving to the next on
 * any failure. Success is reported through OnDataChannelOpening and OnDataChannelOpened, and
 * failure through OnDataChannelFailed. Cancel closes the current socket, and the Canceled check
 * stops the chain before the next step.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace WelsaLor.DataChannels
{
    class NetworkConnectionFactory : DataChannelFactoryEx
    {
        /// <summary>
        /// Replaced on every connection attempt; Cancel and CloseServerSocket act on whichever
        /// socket is current at that moment.
        /// </summary>
        public Socket _server;
        int _serverPort;
        public string extHostname, extPort;

        public NetworkConnectionFactory(DataChannelContext context)
            : base(context)
        {
            this.extHostname = context.Host;
            this.extPort = context.Port;
        }

        /// <summary>
        /// Candidate addresses, walked in order by _nextAddress. Each start sets the list once,
        /// either to the single parsed literal or to every address DNS returned.
        /// </summary>
        IPAddress[] _addressList;
        int _nextAddress;
        EndPoint _currentEndPoint;

        public override void Cancel()
        {
            LogMessage("Cancel requested");
            base.Cancel();
            // Copied to a local so that a concurrent CloseServerSocket cannot null the field
            // between the check and Close. Closing a socket with a pending connect makes
            // ConnectCallback fail, which then finds Canceled set and stops.
            Socket server = _server;
            if (server != null)
                server.Close();
        }

        readonly object _disconnectSyncRoot = new object();

        /// <summary>
        /// Checks only the base Canceled flag. It runs before each step so that a cancel stops the
        /// chain at the next address instead of trying the rest.
        /// </summary>
        bool DieIfDeviceRemoved()
        {
            if (Canceled)
            {
                Die();
                return true;
            }
            return false;
        }

        void CloseServerSocket()
        {
            try
            {
                if (_server != null)
                {
                    LogMessage("Closing server socket");
                    lock (_disconnectSyncRoot)
                    {
                        _server.Close();
                        _server = null;
                    }
                }
            }
            catch { }
        }

        private void Die()
        {
            LogMessage("{0}: Dying", GetType().Name);
            CloseServerSocket();
        }

        protected override void OpenImpl()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(StartNewConnection);
        }

        void StartNewConnection(object unused)
        {
            try
            {
                StartNewConnection();
            }
            catch (Exception ex)
            {
                LogMessage("Error connecting to server: {0}", ex);
                Die();
                OnDataChannelFailed();
            }
        }

        void StartNewConnection()
        {
            string hostname = null;
            int portNumber = 0;

            if (DieIfDeviceRemoved())
                return;
            
            hostname = extHostname;
            // For example, a port of "abc" fails parsing, while "0" or "70000" parses but fails
            // the range check. Both throw, and the wrapper above logs the error, closes the socket
            // and reports failure.
            if (!Int32.TryParse(extPort, out portNumber))
            {
                throw new Exception("Invalid port setting in the fetched configuration");
            }
            if (portNumber < 1 || portNumber > 65535)
            {
                throw new Exception("Invalid port " + portNumber + " (must be 1-65535)");
            }

            _serverPort = portNumber;

            LogMessage("{0}: server {1}:{2}", GetType().Name, hostname, portNumber);

            IPAddress address;
            // An IP literal becomes a one-entry list and connects directly; any other host name is
            // resolved asynchronously, and work continues in DnsLookupComplete.
            if (IPAddress.TryParse(hostname, out address))
            {
                _addressList = new[] { address };
                _nextAddress = 0;
                ConnectToNextAddress();
            }
            else
            {
                LogMessage("Performing DNS lookup for '{0}'...", hostname);
                System.Net.Dns.BeginGetHostEntry(hostname, DnsLookupComplete, null);
            }
        }

        void DnsLookupComplete(IAsyncResult iar)
        {
            try
            {
                var hostEntry = System.Net.Dns.EndGetHostEntry(iar);
                LogMessage("Found {0} addresses for {1}", hostEntry.AddressList.Length, hostEntry.HostName);
                _addressList = hostEntry.AddressList;
                _nextAddress = 0;
                ConnectToNextAddress();
            }
            catch (Exception ex)
            {
                LogMessage("DNS lookup failed: {0}", ex);
                OnDataChannelFailed();
            }
        }

        void ConnectToNextAddress()
        {
            if (DieIfDeviceRemoved())
                return;

            if (_nextAddress >= _addressList.Length)
            {
                LogMessage("Failure: All {0} addresses attempted, none succeeded", _addressList.Length);
                OnDataChannelFailed();
                return;
            }

            // The post-increment advances the cursor before the attempt, so a failure in either
            // the catch below or ConnectCallback moves on to the following address. With three
            // addresses that all fail, the fourth call hits the length check and reports failure.
            var address = _addressList[_nextAddress++];
            try
            {
                LogMessage("Beginning connection to {0}:{1}", address, _serverPort);
                var ep = new IPEndPoint(address, _serverPort);
                _currentEndPoint = ep;
                _server = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _server.BeginConnect(ep, ConnectCallback, null);
            }
            catch (Exception ex)
            {
                LogMessage("Error trying to connect to {0}:{1}: {2}", address, _serverPort, ex);
                ConnectToNextAddress();
            }
        }

        protected virtual void OnConnectionCompleted()
        {
            try
            {
                var dc = new SocketDataChannel(_server, GetLogger(), _context.LogPrefix);
                OnDataChannelOpening(dc);
                OnDataChannelOpened(dc);
            }
            catch (Exception ex)
            {
                LogMessage("OnConnectionCompleted: Error: {0}", ex);
                OnDataChannelFailed();
            }
        }

        void ConnectCallback(IAsyncResult iar)
        {
            try
            {
                _server.EndConnect(iar);
                LogMessage("Connection to {0} succeeded!", _server.RemoteEndPoint);

                // set TCP keep-alive parameters
                _server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                // Keep-alive is switched on first and its timings are set afterwards; the two time
                // arguments evaluate to 3,600,000 and 60,000.
                MsrLib.NetworkUtil.SetKeepAliveTimes(_server, true, 1000 * 60 * 60, 1000 * 60);
                _server.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);

                OnConnectionCompleted();
            }
            catch (Exception ex)
            {
                LogMessage("Error trying to connect to {0}: {1}", _currentEndPoint, ex);
                ConnectToNextAddress();
            }
        }

        public class Metafactory : DataChannelMetafactory
        {
            /// <summary>
            /// Each call builds a fresh factory from the context alone.
            /// </summary>
            protected override DataChannelFactory CreateFactoryImpl(DataChannelContext context, IDataChannel prevChannel)
            {
                return new NetworkConnectionFactory(context);
            }
        }
    }
}
