/*
 * Decides whether a card-reader device can be driven by the Garlerix driver and, if it can,
 * returns a factory method that builds the driver later. GetFactoryMethod asks GetStreamFactory to
 * pick a stream builder from the driver name, the USB ids and the device object's type, and
 * nothing is opened at that point. When the returned method runs, the chosen builder yields a
 * device and pump pair, or null, and GarlerixMsrDevice wraps it.
 */
using MsrLib;
using MsrLib.Logging;
using LibUsbDotNet;

namespace MelraRo
{
	/// <summary>
	/// Both creators below put the same object in both fields.
	/// </summary>
	internal class GarlerixMsrDeviceCreateParams
	{
		public IGenericStreamDevice Device;
		public IStreamPump Pump;
	}

	internal class GarlerixMsrDeviceFactory : IMsrDeviceFactory
	{
		protected delegate GarlerixMsrDeviceCreateParams StreamFactory(MsrDeviceCreateParams cp);

		private readonly MsrLibKernelImpl _kernel;
		public GarlerixMsrDeviceFactory(MsrLibKernelImpl kernel)
		{
			_kernel = kernel;
		}

		protected static bool IsUsbDeviceSupported(int vid, int pid)
		{
			if (vid == 0x1513 && pid == 0x30)
				return true;
			return false; // give up
		}

		public MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams cp, IMsrLogger logger)
		{
			var fact = GetStreamFactory(cp);
			if (fact == null) return null;
			// The stream is built only when this delegate is invoked; if the chosen builder
			// returns null, the delegate returns a null driver.
			return createParams => {
				IMsrDeviceDriver result = null;
				var stream = fact(createParams);
				if (stream != null)
					result = CreateMsrDeviceObject(stream, createParams);
				return result;
			};
		}

		protected bool IsUsbDeviceSupported(MsrDeviceCreateParams cp)
		{
			var props = cp.DeviceProperties;
			int vid = props.GetUsbVendorId();
			// A negative id means the property is absent, so the device is declined before any
			// comparison.
			if (vid < 0) return false;
			int pid = props.GetUsbProductId();
			if (pid < 0) return false;
			return IsUsbDeviceSupported(vid, pid);
		}

		protected StreamFactory GetStreamFactory(MsrDeviceCreateParams cp)
		{
			// An explicit "garlerix" driver skips the USB id check; no driver at all requires a
			// matching USB id; any other driver name is declined.
			switch (cp.DeviceProperties.Driver)
			{
				case "garlerix":
					break;

				case null:
					if (!IsUsbDeviceSupported(cp)) return null;
					break;

				default:
					return null;
			}

			var _do = cp.Device;

			// The combined-interface check runs first, so an object that is also a LibUsb wrapper
			// is used directly.
			if (_do is IGenericStreamDevice && _do is IStreamPump)
				return CreateEasy;

			if (_do is LibUsbDeviceWrapper)
				return CreateFromLibUsb;

			return null;
		}

		protected static GarlerixMsrDeviceCreateParams CreateEasy(MsrDeviceCreateParams cp)
		{
			var easy = (IGenericStreamDevice)cp.Device;
			return new GarlerixMsrDeviceCreateParams
						{
							Device = easy,
							Pump = (IStreamPump)easy,
						};
		}

		protected static GarlerixMsrDeviceCreateParams CreateFromLibUsb(MsrDeviceCreateParams cp)
		{
			UsbDevice dev;
			var lusb = (LibUsbDeviceWrapper)cp.Device;
			// When Open fails this returns null, which the delegate from GetFactoryMethod turns
			// into a null driver.
			if (lusb.Open(out dev))
			{
				var sd = LibUsbStreamDevice.Create(dev);
				return new GarlerixMsrDeviceCreateParams
						{
							Device = sd,
							Pump = sd,
						};
			}
			return null;
		}

		protected IMsrDeviceDriver CreateMsrDeviceObject(GarlerixMsrDeviceCreateParams stream, MsrDeviceCreateParams cp)
		{
			return new GarlerixMsrDevice(stream, cp);
		}
	}
}
