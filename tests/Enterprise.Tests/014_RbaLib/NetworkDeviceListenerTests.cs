using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// A terminal dialling in over TCP, directly or through a POI proxy: the listener accepts it
    /// and the kernel offers it to the driver factories as a SocketDevice.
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

        /// <summary>
        /// The proxy's opening message: magic, length, then type 1, version 1, flags, a reserved
        /// word and the device's properties as length-prefixed UTF-8 strings.
        /// </summary>
        private static byte[] ProxyHello(int flags, params string[] keyValues)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write((ushort)1);
            w.Write((ushort)1);
            w.Write(flags);
            w.Write(0);
            w.Write(keyValues.Length / 2);
            foreach (string kv in keyValues)
            {
                byte[] b = Encoding.UTF8.GetBytes(kv);
                w.Write((byte)b.Length);
                w.Write(b);
            }
            var msg = new MemoryStream();
            var mw = new BinaryWriter(msg);
            mw.Write(0x504F4950524F5859UL);
            mw.Write((int)body.Length);
            mw.Write(body.ToArray());
            return msg.ToArray();
        }

        private static void WithProxyListener(Action<CapturingFactory, int> test)
        {
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = NullMsrLogger.NullLogger;
            var factory = new CapturingFactory();
            kernel.RegisterMsrDeviceFactory(factory);
            var listener = new PoiProxyDeviceListener(0);
            kernel.RegisterMsrDeviceEnumerator(listener);
            try
            {
                test(factory, ((IPEndPoint)listener.LocalEndPoint).Port);
            }
            finally
            {
                kernel.UnregisterMsrDeviceEnumerator(listener);
            }
        }

        [Fact]
        public void ProxiedTerminalArrivesWithTheProxysProperties()
        {
            WithProxyListener((factory, port) =>
            {
                using (var proxy = new TcpClient())
                {
                    proxy.Connect(IPAddress.Loopback, port);
                    byte[] hello = ProxyHello(2, "Driver", "cpx", "Host", "lane7", "DevicePath", "COM3");
                    proxy.GetStream().Write(hello, 0, hello.Length);

                    Assert.True(factory.Offered.WaitOne(5000), "no factory was offered the proxied terminal");
                    Assert.IsType<SocketDevice>(factory.Params.Device);
                    Assert.Equal("cpx", factory.Params.DeviceProperties.Driver);
                    Assert.Equal(@"\\lane7\COM3", factory.Params.DeviceProperties["RemotePath"]);
                    Assert.Equal(MsrDeviceTransport.TCP, factory.Params.DeviceProperties.Transport);
                }
            });
        }

        [Fact]
        public void ProxyThatWantsAReplyIsRefused()
        {
            WithProxyListener((factory, port) =>
            {
                using (var proxy = new TcpClient())
                {
                    proxy.Connect(IPAddress.Loopback, port);
                    byte[] hello = ProxyHello(0, "Driver", "cpx");
                    proxy.GetStream().Write(hello, 0, hello.Length);
                    proxy.ReceiveTimeout = 5000;

                    Assert.Equal(0, proxy.GetStream().Read(new byte[1], 0, 1));
                    Assert.False(factory.Offered.WaitOne(0));
                }
            });
        }

        [Fact]
        public void ProxyAnnouncingAnOversizedMessageIsRefused()
        {
            WithProxyListener((factory, port) =>
            {
                using (var proxy = new TcpClient())
                {
                    proxy.Connect(IPAddress.Loopback, port);
                    byte[] header = new byte[12];
                    BitConverter.GetBytes(0x504F4950524F5859UL).CopyTo(header, 0);
                    BitConverter.GetBytes(int.MaxValue).CopyTo(header, 8);
                    proxy.GetStream().Write(header, 0, header.Length);
                    proxy.ReceiveTimeout = 5000;

                    Assert.Equal(0, proxy.GetStream().Read(new byte[1], 0, 1));
                    Assert.False(factory.Offered.WaitOne(0));
                }
            });
        }
    }
}
