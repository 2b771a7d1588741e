/*
 * Carries the endpoint, device instance and change action of a device change notification. All
 * three are fixed at construction and exposed through read-only properties.
 */
using System;

namespace MsrLib
{
	public class DeviceChangeEventArgs : EventArgs
	{
		public DeviceChangeEventArgs(IMsrDeviceEndpoint endpoint, IMsrDeviceInstance deviceObject, DeviceChangeAction action)
		{
			_endpoint = endpoint;
			_deviceObject = deviceObject;
			_changeAction = action;
		}

		private readonly IMsrDeviceEndpoint _endpoint;
		public IMsrDeviceEndpoint Endpoint
		{
			get { return _endpoint; }
		}

		private readonly IMsrDeviceInstance _deviceObject;
		public IMsrDeviceInstance Device
		{
			get { return _deviceObject; }
		}

		private readonly DeviceChangeAction _changeAction;
		public DeviceChangeAction Action
		{
			get { return _changeAction; }
		}
	}
}
