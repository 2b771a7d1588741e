using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SetupDeviceInstaller
{
	/// <summary>
	/// A setupapi device information set: the devices of one class (or of all classes) present on
	/// the machine. Dispose destroys the set.
	/// </summary>
	internal sealed class DeviceInfoSet : IDisposable
	{
		private IntPtr _handle;

		private DeviceInfoSet(IntPtr handle)
		{
			_handle = handle;
		}

		public IntPtr Handle { get { return _handle; } }

		/// <summary>
		/// The devices of the given setup or interface class; null classGuid takes all classes.
		/// </summary>
		public static DeviceInfoSet GetClassDevices(Guid? classGuid, GetClassDevsFlags flags)
		{
			IntPtr h;
			if (classGuid.HasValue)
			{
				Guid g = classGuid.Value;
				h = SetupDi.SetupDiGetClassDevs_WithGuid(ref g, null, IntPtr.Zero, flags);
			}
			else
			{
				h = SetupDi.SetupDiGetClassDevs_WithoutGuid(IntPtr.Zero, null, IntPtr.Zero, flags | GetClassDevsFlags.AllClasses);
			}
			if (h == IntPtr.Zero || h == new IntPtr(-1))
				throw new ExternalException("SetupDiGetClassDevs failed", Marshal.GetHRForLastWin32Error());
			return new DeviceInfoSet(h);
		}

		public DeviceInfo[] GetDevices()
		{
			List<DeviceInfo> devices = new List<DeviceInfo>();
			for (uint i = 0; ; ++i)
			{
				SP_DEVINFO_DATA did = SetupDi.Create_SP_DEVINFO_DATA();
				if (!SetupDi.SetupDiEnumDeviceInfo(_handle, i, ref did))
					break;
				devices.Add(new DeviceInfo(this, did));
			}
			return devices.ToArray();
		}

		public void Dispose()
		{
			if (_handle != IntPtr.Zero)
			{
				SetupDi.SetupDiDestroyDeviceInfoList(_handle);
				_handle = IntPtr.Zero;
			}
		}
	}
}
