/*
 * Recognizes CPX terminals and builds CpxMsrDevice drivers for them on top of the Telium factory
 * base. The static constructor fills a packed vendor/product table once. USB support is answered
 * by a shared compatibility check. GetStreamFactory picks a stream constructor from the concrete
 * kind of device handle, and CreateMsrDeviceObject wraps the stream it produced.
 */
using MsrLib;
using MsrLib.IoKit;
using System.Collections.Generic;

namespace RbaLib {
  internal sealed class CpxMsrDeviceFactory : TeliumMsrDeviceFactory, IMsrDeviceFactory {
    private static readonly int[] cpx_vidpid;
    private readonly MsrLibKernelImpl _kernel;

    public CpxMsrDeviceFactory(MsrLibKernelImpl kernel) {
      _kernel = kernel;
    }

    static CpxMsrDeviceFactory() {
      var pids = new List<int>(GetVidPids());
      cpx_vidpid = pids.ToArray();
    }

    /// <summary>
    /// Packs the vendor id into the high 16 bits and the product id into the low 16, so (0x079B,
    /// 0x0028) becomes 0x079B0028.
    /// </summary>
    private static int VidPid(int a, int b) {
      return (a << 16) | b;
    }

    private static IEnumerable<int> GetVidPids() {
      yield return VidPid(0x079B, 0x0028);
    }

    protected override bool IsUsbDeviceSupported(int vid, int pid) {
      if (Check079B0028Compatibility(_kernel, "cpx", vid, pid)) {
        return true;
      }
      return false;
    }

    protected override StreamFactory GetStreamFactory(MsrDeviceCreateParams cp) {
      var driver = cp.DeviceProperties.Driver;
      // A driver name other than "cpx" means another factory owns the device. With no name, only
      // the USB id check decides.
      if (driver != null && driver != "cpx") {
        return null;
      }
      if (driver == null && !IsUsbDeviceSupported(cp)) {
        return null;
      }

      // The type tests run in order and the first match wins, so a handle of several kinds gets
      // the earliest listed factory. Null means this factory cannot open it.
      var d = cp.Device;
      if (d is SocketDevice) {
        return CreateStreamFromSocketDevice;
      }
      if (d is IGenericStreamDevice) {
        return CreateStreamFromGenericStreamDevice;
      }
      if (d is IHidDevice) {
        return CreateStreamFromHidDevice;
      }
      if (d is IHidDeviceInfo) {
        return CreateStreamFromHidDeviceInfo;
      }
      if (d is LibUsbDeviceWrapper) {
        return CreateStreamFromLibUsb;
      }

      return null;
    }

    protected override IMsrDeviceDriver CreateMsrDeviceObject(TeliumStreamBase stream, MsrDeviceCreateParams cp) {
      return new CpxMsrDevice(stream, cp);
    }
  }
}
