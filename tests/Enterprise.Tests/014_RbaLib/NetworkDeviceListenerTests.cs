using System.Net;
using System.Net.Sockets;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// A terminal dialling in over TCP: the listener accepts it and the kernel offers it to the
    /// driver factories as a SocketDevice.
    /// </summary>
    public class NetworkDeviceListenerTests
    {
        private sealed class CapturingFactory : IMsrDeviceFactory
        {
            public readonly ManualResetEvent Offered = new ManualResetEvent(false);
            public MsrDeviceCreateParams Params;

            public MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams createParams, IMsrLogger logger)
            {
                Params = createParams;
                Offered.Set();
                return null;
            }
        }

        [Fact]
        public void AcceptedConnectionIsHandedToTheFactoriesAsSocketDevice()
        {
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = NullMsrLogger.NullLogger;
            var factory = new CapturingFactory();
            kernel.RegisterMsrDeviceFactory(factory);
            var listener = new NetworkDeviceListener(IPAddress.Loopback, 0, "cpx");
            kernel.RegisterMsrDeviceEnumerator(listener);
            try
            {
                using (var terminal = new TcpClient())
                {
                    terminal.Connect((IPEndPoint)listener.LocalEndPoint);
                    Assert.True(factory.Offered.WaitOne(5000), "no factory was offered the connection");

                    var dev = Assert.IsType<SocketDevice>(factory.Params.Device);
                    Assert.Equal("cpx", factory.Params.DeviceProperties.Driver);
                    Assert.Equal(MsrDeviceTransport.TCP, factory.Params.DeviceProperties.Transport);
                    Assert.Equal("tcp://" + terminal.Client.LocalEndPoint, dev.DevicePath);

                }
            }
            finally
            {
                kernel.UnregisterMsrDeviceEnumerator(listener);
            }
        }
    }
}
