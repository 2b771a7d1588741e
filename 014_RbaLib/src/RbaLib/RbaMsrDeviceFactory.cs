using MsrLib;
using MsrLib.IoKit;
using System;
using System.Collections.Generic;

namespace RbaLib {
  /// <summary>
  /// Creates <see cref="RbaMsrDevice"/> for devices whose driver is "rba", and for the USB ids the
  /// kernel settings hand to "rba": 079B:0028 (usb_079B_0028_driver or usb079B0028_is_rba) and the
  /// 0B00 family (usb_0B00_0081_driver).
  /// </summary>
  internal sealed class RbaMsrDeviceFactory : TeliumMsrDeviceFactory, IMsrDeviceFactory {
    private static readonly int[] rba_0b00_pids;
    private readonly MsrLibKernelImpl _kernel;

    public RbaMsrDeviceFactory(MsrLibKernelImpl kernel) {
      _kernel = kernel;
    }

    static RbaMsrDeviceFactory() {
      rba_0b00_pids = new List<int>(Get0B00Pids()).ToArray();
    }

    private static IEnumerable<int> Get0B00Pids() {
      yield return 0x0084;
      yield return 0x00A2;
      yield return 0x0081;
      yield return 0x0056;
      yield return 0x0082;
      yield return 0x0083;
      yield return 0x0052;
      yield return 0x0096;
      yield return 0x0099;
    }

    protected override bool IsUsbDeviceSupported(int vid, int pid) {
      if (Check079B0028Compatibility(_kernel, "rba", vid, pid)) {
        return true;
      }
      if (vid == 0x0B00 && Array.IndexOf(rba_0b00_pids, pid) >= 0 && Get0B000081DriverName(_kernel) == "rba") {
        return true;
      }
      return false;
    }

    protected override StreamFactory GetStreamFactory(MsrDeviceCreateParams cp) {
      var driver = cp.DeviceProperties.Driver;
      // An explicitly configured driver other than "rba" belongs to a different factory.
      if (driver != null && driver != "rba") {
        return null;
      }
      // With no driver configured, only supported USB devices are claimed.
      if (driver == null && !IsUsbDeviceSupported(cp)) {
        return null;
      }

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
      return new RbaMsrDevice(stream, cp);
    }
  }
}
