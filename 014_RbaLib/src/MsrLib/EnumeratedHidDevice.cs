/*
 * Wraps a HID device as an enumerated USB entry, copying its path and filling other properties
 * from the device.
 */
using MsrLib.IoKit;
namespace MsrLib {
	/// <summary>Used internally to build an EnumeratedDeviceCollection.</summary>
	internal class EnumeratedHidDevice : EnumeratedDevice {
		public EnumeratedHidDevice(IHidDeviceCommon dev) : base(new MsrDeviceProperties(), dev) {
			Properties.DevicePath = dev.DevicePath;
			Properties.Transport = MsrDeviceTransport.USB;
			Properties.Populate(dev);
		}
	}
}
