/*
 * Wraps a socket device as an enumerated TCP entry whose Driver property holds the given driver
 * type, which ToString also prints.
 */
using System;

namespace MsrLib {
	/// <summary>Used internally to build an EnumeratedDeviceCollection.</summary>
	internal class EnumeratedSocketDevice : EnumeratedDevice {
		public EnumeratedSocketDevice(string driverType, SocketDevice dev) : base(new MsrDeviceProperties(), dev) {
			Properties.DevicePath = dev.DevicePath;
			Properties.Transport = MsrDeviceTransport.TCP;
			Properties.Driver = driverType;
		}

		public override string ToString() {
			return string.Format("SocketDevice(Type = {0}, {1})", this.Properties.Driver, _deviceObject);
		}
	}
}
