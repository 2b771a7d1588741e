/*
 * Wraps a libusb device as an enumerated USB entry, recording its path and its vendor and product
 * ids.
 */
namespace MsrLib {
	/// <summary>Used internally to build an EnumeratedDeviceCollection.</summary>
	internal class EnumeratedLibUsbDevice : EnumeratedDevice {
		public EnumeratedLibUsbDevice(LibUsbDeviceWrapper device) : base(new MsrDeviceProperties(), device) {
			Properties.DevicePath = device.DevicePath;
			// Written as four lowercase hex digits, so id 1234 becomes "04d2".
			Properties.UsbVid = device.VendorId.ToString("x4");
			Properties.UsbPid = device.ProductId.ToString("x4");
			Properties.Transport = MsrDeviceTransport.USB;
		}
	}
}
