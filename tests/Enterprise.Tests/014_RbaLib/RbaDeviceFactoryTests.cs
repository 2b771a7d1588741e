using System.Net;
using System.Net.Sockets;
using MsrLib;
using MsrLib.Logging;
using RbaLib;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// Which terminals the RBA driver factory takes: driver "rba", and the USB ids the kernel
    /// settings hand to "rba".
    /// </summary>
    public class RbaDeviceFactoryTests
    {
        private static bool Takes(MsrLibKernelImpl kernel, string driver, string vid, string pid)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                using (var device = new SocketDevice(listener.AcceptSocket()))
                {
                    listener.Stop();
                    var props = new MsrDeviceProperties { Driver = driver, UsbVid = vid, UsbPid = pid };
                    var cp = new MsrDeviceCreateParams { Kernel = kernel, DeviceInfo = new EnumeratedDevice(props, device) };
                    return new RbaMsrDeviceFactory(kernel).GetFactoryMethod(cp, NullMsrLogger.NullLogger) != null;
                }
            }
        }

        [Fact]
        public void DriverNameDecides()
        {
            var kernel = new MsrLibKernelImpl { Logger = NullMsrLogger.NullLogger };
            Assert.True(Takes(kernel, "rba", null, null));
            Assert.False(Takes(kernel, "cpx", "079B", "0028"));
        }

        [Fact]
        public void UsbIdsGoToRbaOnlyWhenTheSettingsSaySo()
        {
            var kernel = new MsrLibKernelImpl { Logger = NullMsrLogger.NullLogger };
            Assert.False(Takes(kernel, null, "079B", "0028"));
            Assert.False(Takes(kernel, null, "0B00", "0081"));

            kernel.ChangeSetting("usb079B0028_is_rba", true);
            kernel.ChangeSetting("usb_0B00_0081_driver", "rba");
            Assert.True(Takes(kernel, null, "079B", "0028"));
            Assert.True(Takes(kernel, null, "0B00", "0081"));
            Assert.False(Takes(kernel, null, "0B00", "1234"));
        }
    }
}
