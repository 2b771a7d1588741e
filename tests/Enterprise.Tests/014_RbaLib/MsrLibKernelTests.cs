using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MsrLib;
using MsrLib.Logging;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// The kernel facade: Initialize registers the driver factories, and the kernel's own factory
    /// search picks the driver for a terminal by its driver name or its USB ids; a device search
    /// asks only the enumerators still registered.
    /// </summary>
    public class MsrLibKernelTests
    {
        private static readonly MethodInfo FindDeviceFactory =
            typeof(MsrLibKernelImpl).GetMethod("FindDeviceFactory", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The driver class the kernel builds for a terminal on a loopback socket, or null.
        /// </summary>
        private static string DriverFor(string driver, string vid, string pid)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                var device = new SocketDevice(listener.AcceptSocket());
                listener.Stop();
                var props = new MsrDeviceProperties { Driver = driver, UsbVid = vid, UsbPid = pid };
                var cp = new MsrDeviceCreateParams { Kernel = MsrLibKernelImpl.Instance, DeviceInfo = new EnumeratedDevice(props, device) };
                var method = (MsrDeviceFactoryMethod)FindDeviceFactory.Invoke(MsrLibKernelImpl.Instance, new object[] { cp });
                if (method == null)
                {
                    device.Dispose();
                    return null;
                }
                IMsrDeviceDriver created = method(cp);
                string name = created?.GetType().Name;
                (created as IDisposable)?.Dispose();
                return name;
            }
        }

        [Fact]
        public void InitializeRegistersTheDriversTheKernelChoosesByNameAndUsbIds()
        {
            MsrLibKernel.Initialize();

            Assert.Equal("RbaMsrDevice", DriverFor("rba", null, null));
            Assert.Equal("UppMsrDevice", DriverFor("upp", null, null));
            Assert.Equal("CpxMsrDevice", DriverFor("cpx", null, null));
            Assert.Equal("RamMsrDevice", DriverFor("Ram", null, null));

            // Without a driver name the USB ids decide: 079B:0028 is CPX, the 0B00 family UPP.
            Assert.Equal("CpxMsrDevice", DriverFor(null, "079B", "0028"));
            Assert.Equal("UppMsrDevice", DriverFor(null, "0B00", "0084"));
            Assert.Null(DriverFor(null, "1234", "5678"));

            // The settings move the ids to another driver: the Tetra PIDs to RAM, 079B:0028 to RBA.
            try
            {
                MsrLibKernel.ChangeSetting("usb_0B00_0081_driver", "ram");
                MsrLibKernel.ChangeSetting("usb079B0028_is_rba", true);
                Assert.Equal("RamMsrDevice", DriverFor(null, "0B00", "0084"));
                Assert.Equal("RbaMsrDevice", DriverFor(null, "079B", "0028"));
            }
            finally
            {
                MsrLibKernel.ChangeSetting("usb_0B00_0081_driver", "upp");
                MsrLibKernel.ChangeSetting("usb079B0028_is_rba", false);
            }
        }

        [Fact]
        public void InitializeAfterUninitializeRegistersTheDriversAgain()
        {
            MsrLibKernel.Initialize();
            MsrLibKernel.Uninitialize();
            MsrLibKernel.Initialize();

            Assert.Equal("RbaMsrDevice", DriverFor("rba", null, null));
        }

        private sealed class CountingEnumerator : IMsrDeviceEnumerator
        {
            public Action OnFind;
            public int Finds;

            public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks) { }
            public void Start() { }
            public void Stop() { }

            public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered)
            {
                Finds++;
                OnFind?.Invoke();
                return null;
            }
        }

        [Fact]
        public void EnumeratorUnregisteredDuringASearchIsNotAskedInIt()
        {
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = NullMsrLogger.NullLogger;
            var older = new CountingEnumerator();
            var newer = new CountingEnumerator { OnFind = () => kernel.UnregisterMsrDeviceEnumerator(older) };
            kernel.RegisterMsrDeviceEnumerator(older);
            kernel.RegisterMsrDeviceEnumerator(newer);

            // The newest enumerator is asked first and unregisters the older one mid-search.
            kernel.FindDevice();

            Assert.Equal(1, newer.Finds);
            Assert.Equal(0, older.Finds);
            kernel.UnregisterMsrDeviceEnumerator(newer);
        }
    }
}
