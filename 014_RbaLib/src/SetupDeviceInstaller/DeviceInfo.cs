using System;
using System.Collections.Generic;

namespace SetupDeviceInstaller
{
	/// <summary>
	/// One device of a DeviceInfoSet.
	/// </summary>
	internal sealed class DeviceInfo
	{
		private readonly DeviceInfoSet _set;
		private SP_DEVINFO_DATA _data;

		public DeviceInfo(DeviceInfoSet set, SP_DEVINFO_DATA data)
		{
			_set = set;
			_data = data;
		}

		public Guid ClassGuid { get { return _data.ClassGuid; } }

		/// <summary>
		/// The device's interfaces of the given interface class, each with its device paths.
		/// </summary>
		public DeviceInterface[] GetInterfaces(Guid interfaceClassGuid)
		{
			List<DeviceInterface> interfaces = new List<DeviceInterface>();
			for (uint i = 0; ; ++i)
			{
				SP_DEVICE_INTERFACE_DATA did = SetupDi.Create_SP_DEVICE_INTERFACE_DATA();
				if (!SetupDi.SetupDiEnumDeviceInterfaces(_set.Handle, ref _data, ref interfaceClassGuid, i, ref did))
					break;
				interfaces.Add(new DeviceInterface(did.InterfaceClassGuid, SetupDi.SetupDiGetDeviceInterfaceDetail(_set.Handle, ref did)));
			}
			return interfaces.ToArray();
		}
	}
}
