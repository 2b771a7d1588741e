using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MsrLib.Logging;

namespace MsrLib
{
    /// <summary>
    /// Keeps one network terminal at a fixed address connected: the terminal listens and this side
    /// dials out, then hands the connection on as a <see cref="SocketDevice"/>, and dials again once
    /// the device disconnects.
    /// </summary>
    public class NetworkDeviceEnumerator : IMsrDeviceEnumerator
    {
        private const int RetryIntervalMs = 5000;

        private readonly string _host;
        private readonly int _port;
        private readonly string _deviceType;
        private IMsrDeviceEnumeratorCallbacks _callbacks;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private volatile bool _stopping;
        private Thread _thread;

        public NetworkDeviceEnumerator(string host, int port, string deviceType)
        {
            _host = host;
            _port = port;
            _deviceType = deviceType;
        }

        public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        public void Start()
        {
            _stopping = false;
            _thread = new Thread(ConnectLoop) { IsBackground = true, Name = ToString() };
            _thread.Start();
        }

        public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered)
        {
            return null;
        }

        public void Stop()
        {
            _stopping = true;
            _wake.Set();
        }

        private void ConnectLoop()
        {
            while (!_stopping)
            {
                SocketDevice device = null;
                try
                {
                    var client = new TcpClient();
                    client.Connect(_host, _port);
                    client.NoDelay = true;
                    device = new SocketDevice(client.Client);
                }
                catch (SocketException ex)
                {
                    _callbacks.Logger.LogMessage(MsrLogLevel.Debug, "{0}: connect failed: {1}", this, ex.Message);
                }

                if (device != null)
                {
                    device.Disconnected += (s, e) => _wake.Set();
                    _callbacks.DeviceAttached(new EnumeratedSocketDevice(_deviceType, device));
                    // Wait for the device to go away (or for Stop) before dialling again.
                    _wake.WaitOne();
                }
                else
                {
                    _wake.WaitOne(RetryIntervalMs);
                }
            }
        }

        public override string ToString()
        {
            return new StringBuilder("NetworkDeviceEnumerator(").Append(_host).Append(':').Append(_port).Append(", ")
                .Append(_deviceType).Append(')').ToString();
        }
    }
}
