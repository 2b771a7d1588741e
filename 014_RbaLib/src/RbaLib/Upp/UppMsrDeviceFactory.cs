/*
 * Decides whether a detected reader is a UPP device, picks how to open a stream to it, and wraps
 * that stream in a UppMsrDevice. A USB id pair is accepted when it is in a static table and
 * Get0B000081DriverName returns "upp" for the kernel, or when Check079B0028Compatibility accepts
 * it. GetStreamFactory first filters on the configured driver name, then maps the transport object
 * to a base-class stream creator.
 */
using System;
using System.Collections.Generic;
using MsrLib;
using MsrLib.IoKit;

namespace RbaLib.Upp
{
   /// <summary>
  /// Factory to produce UPP specific IMsrDevice instances.
  /// </summary>
  internal class UppMsrDeviceFactory : TeliumMsrDeviceFactory, IMsrDeviceFactory
  {
    /// <summary>
    /// Passed to Get0B000081DriverName and Check079B0028Compatibility on every support check.
    /// </summary>
    private readonly MsrLibKernelImpl _kernel;

    /// <summary>
    /// Combined USB vendor/product ids of the supported devices
    /// </summary>
    private static readonly int[] upp_vidpid;

    /// <summary>
    /// Create a new instance of <see cref="UppMsrDeviceFactory"/>
    /// </summary>
    /// <param name="kernel">Currently running kernel object</param>
    public UppMsrDeviceFactory(MsrLibKernelImpl kernel)
    {
      _kernel = kernel;
    }

    static UppMsrDeviceFactory()
    {
      upp_vidpid = new List<int>(GetVidPids()).ToArray();
    }

    /// <summary>
    /// Puts vid in the upper 16 bits and pid in the lower 16, so one int comparison matches both
    /// ids. For example, VidPid(0x1234, 0x5678) = 0x12345678.
    /// </summary>
    private static int VidPid(int a, int b)
    {
      return ((a << 16) | b);
    }

    private static IEnumerable<int> GetVidPids()
    {
      yield return VidPid(0x0B00, 0x0084);
      yield return VidPid(0x0B00, 0x00A2);
      yield return VidPid(0x0B00, 0x0081);
      yield return VidPid(0x0B00, 0x0056);
      yield return VidPid(0x0B00, 0x0082);
      yield return VidPid(0x0B00, 0x0083);
      yield return VidPid(0x0B00, 0x0052);
      yield return VidPid(0x0B00, 0x0096);
      yield return VidPid(0x0B00, 0x0099);
    }

    protected override bool IsUsbDeviceSupported(int vid, int pid)
    {
      var incomingVidPid = VidPid(vid, pid);

      // A table hit alone is not enough: if the driver-name result is anything other than "upp",
      // the method falls through to the second check.
      if ((Array.IndexOf(upp_vidpid, incomingVidPid) >= 0) && (Get0B000081DriverName(_kernel) == "upp"))
        return true;

      if (Check079B0028Compatibility(_kernel, "upp", vid, pid))
        return true;

      return false;
    }

    protected override StreamFactory GetStreamFactory(MsrDeviceCreateParams cp)
    {
      // Any explicit driver other than "upp" returns null at once. With no driver set, the
      // IsUsbDeviceSupported(cp) overload decides.
      switch (cp.DeviceProperties.Driver)
      {
        case null:
          if (!IsUsbDeviceSupported(cp))
            return null;
          break;

        case "upp":
          break;

        default:
          return null;
      }

      var comm = cp.Device;
      // The type tests run in this order and the first match wins, so an object implementing
      // several of these types gets the earliest creator; with no match, null is returned.
      if (comm is SocketDevice)
      {
        return TeliumMsrDeviceFactory.CreateStreamFromSocketDevice;
      }
      if (comm is IGenericStreamDevice)
      {
        return TeliumMsrDeviceFactory.CreateStreamFromGenericStreamDevice;
      }
      if (comm is IHidDevice)
      {
        return TeliumMsrDeviceFactory.CreateStreamFromHidDevice;
      }
      if (comm is IHidDeviceInfo)
      {
        return TeliumMsrDeviceFactory.CreateStreamFromHidDeviceInfo;
      }
      if (comm is LibUsbDeviceWrapper)
      {
        return TeliumMsrDeviceFactory.CreateStreamFromLibUsb;
      }
      return null;
    }

    protected override IMsrDeviceDriver CreateMsrDeviceObject(TeliumStreamBase stream, MsrDeviceCreateParams cp)
    {
      return new UppMsrDevice(stream, cp);
    }
  }
}
