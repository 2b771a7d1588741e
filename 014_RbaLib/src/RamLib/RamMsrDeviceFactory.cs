/*
 * Decides whether a device the kernel offers should be driven as a RAM device. If so, it returns a
 * deferred factory that wraps the device in a stream, pump and communication manager and builds a
 * RamMsrDevice. GetStreamFactory first accepts the device by its configured driver name or, when
 * there is none, by USB vendor and product id, then picks a creation method by the runtime type of
 * cp.Device. A null at either step tells the caller that this factory does not handle the device.
 */
using System;
using MsrLib;
using MsrLib.Logging;
using static RamLib.RamMsrDevice;
using RbaLib.Ram;
using RbaLib;

namespace RamLib
{
	/// <summary>
	/// Carries the three objects a RamMsrDevice needs; in every creator here, Device and Pump are
	/// the same object.
	/// </summary>
	internal class RamMsrDeviceCreateParams
	{
		public IGenericStreamDevice Device;
		public IStreamPump Pump;
		public RamCommManager CommManager;
	}

	internal class RamMsrDeviceFactory : IMsrDeviceFactory
	{
		// Delegate to create the stream for one of the supported device types.
		//
		protected delegate RamMsrDeviceCreateParams StreamFactory(MsrDeviceCreateParams cp);

		private readonly MsrLibKernelImpl _kernel;

		public RamMsrDeviceFactory(MsrLibKernelImpl kernel)
		{
			_kernel = kernel;
		}

		public MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams cp, IMsrLogger logger)
		{
			StreamFactory fact = GetStreamFactory(cp);
			if (fact == null)
				return null;

			// The returned delegate does the actual opening later, and it yields null when the
			// creation step fails, for example when a libusb device will not open.
			return createParams =>
			       {
				       IMsrDeviceDriver msrDriver = null;
				       RamMsrDeviceCreateParams ramParams = fact(createParams);
				       if (ramParams != null)
				       {
					       msrDriver = CreateMsrDeviceObject(ramParams, createParams);
				       }
				       return msrDriver;
			       };
		}

		#region Private methods

		/// <summary>
		/// Accepts vendor 0x0B00 with one of the listed product ids only when the kernel's driver
		/// name for that family equals "ram", compared case-sensitively.
		/// </summary>
		protected bool IsUsbDeviceSupported(int vid, int pid)
		{
			// Does this PID match the new 079B:0028 pattern?
			if (TeliumMsrDeviceFactory.Check079B0028Compatibility(_kernel, "ram", vid, pid)) return true;

			// Is this PID is a Tetra?
			if (vid == 0x0B00 && Array.IndexOf(GetTetraPids(), pid) >= 0)
			{
				var driver = TeliumMsrDeviceFactory.Get0B000081DriverName(_kernel);

				if (driver == "ram")
					return true;
			}

			return false;
		}

		private static int[] GetTetraPids()
		{
			return new int[] { 0x84, 0x81, 0x56, 0x82, 0x83, 0x52 };
		}

		protected bool IsUsbDeviceSupported(MsrDeviceCreateParams cp)
		{
			MsrDeviceProperties props = cp.DeviceProperties;

			int vid = props.GetUsbVendorId();
			// A negative id is refused before any vendor or product matching.
			if (vid < 0)
				return false; // sanity check

			int pid = props.GetUsbProductId();
			if (pid < 0)
				return false; // sanity check

			return IsUsbDeviceSupported(vid, pid);
		}

		protected StreamFactory GetStreamFactory(MsrDeviceCreateParams cp)
		{
			// Don't even try if the device driver we're asked to create isn't RAM.
			string driver = cp.DeviceProperties.Driver;
			// An explicit driver name decides on its own, compared case-insensitively, so "RAM"
			// passes and the USB ids are not checked; only when no name is set do the USB ids
			// decide.
			if (driver != null)
			{
				if (!driver.Equals("Ram", StringComparison.OrdinalIgnoreCase))
					return null;
			}
			else if (!IsUsbDeviceSupported(cp))
				return null;

			// Try to match the IGenericStreamDevice that the kernel gives us.
			object deviceData = cp.Device;

			// Sockets / telnet port
			if (deviceData is SocketDevice)
				return CreateStreamFromSocketDevice;

			// IGenericStreamDevice from MsrKernel (rare case)
			if (deviceData is IGenericStreamDevice && deviceData is IStreamPump)
				return CreateEasy;

			// libusb
			if (deviceData is LibUsbDeviceWrapper)
				return CreateFromLibUsb;

			// Other stuff we don't understand?
			return null;
		}

		// Easy: the device already implements stream interface.
		protected static RamMsrDeviceCreateParams CreateEasy(MsrDeviceCreateParams cp)
		{
			return new RamMsrDeviceCreateParams {
				Device = (IGenericStreamDevice)cp.Device,
				Pump = (IStreamPump)cp.Device,
				CommManager = new RamCommManagerUsb((IGenericStreamDevice)cp.Device, (IStreamPump)cp.Device, null)
			};
		}

		// Sockets
		protected static RamMsrDeviceCreateParams CreateStreamFromSocketDevice(MsrDeviceCreateParams cp)
		{
			SocketDevice sock = cp.Device as SocketDevice;

			var retVal = new RamMsrDeviceCreateParams();
			retVal.Device = new RamNetworkStream2(sock);
			// RamNetworkStream2 serves as both stream and pump, so this cast requires it to
			// implement IStreamPump.
			retVal.Pump = (IStreamPump)retVal.Device;
			retVal.CommManager = new TcpRamCommManager(retVal.Device, retVal.Pump, null);

			return retVal;
		}

		// Libusb
		protected static RamMsrDeviceCreateParams CreateFromLibUsb(MsrDeviceCreateParams cp)
		{
			LibUsbDotNet.UsbDevice usb;
			// A failed Open returns null, which the factory delegate passes on as no driver.
			if (((LibUsbDeviceWrapper)cp.Device).Open(out usb))
			{
				LibUsbStreamDevice stream = LibUsbStreamDevice.Create(usb);
				return new RamMsrDeviceCreateParams {
					Device = stream,
					Pump = stream,
					CommManager = new RamCommManagerUsb(stream, stream, null)
				};
			}

			return null;
		}

		protected IMsrDeviceDriver CreateMsrDeviceObject(RamMsrDeviceCreateParams stream, MsrDeviceCreateParams cp)
		{
			return new RamMsrDevice(stream.CommManager, stream, cp, null);
		}

		#endregion

	}
}
