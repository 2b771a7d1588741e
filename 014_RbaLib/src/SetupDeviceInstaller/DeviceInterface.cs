using System;

namespace SetupDeviceInstaller
{
	/// <summary>
	/// One interface of a device, with the paths CreateFile opens it by.
	/// </summary>
	internal sealed class DeviceInterface
	{
		public DeviceInterface(Guid interfaceClassGuid, string[] paths)
		{
			InterfaceClassGuid = interfaceClassGuid;
			Paths = paths;
		}

		public Guid InterfaceClassGuid { get; private set; }

		public string[] Paths { get; private set; }
	}
}
