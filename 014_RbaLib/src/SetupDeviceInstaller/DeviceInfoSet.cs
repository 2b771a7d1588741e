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
		/// The devices of the given setup or interface class (null classGuid: all classes) whose
		/// enumerator is <paramref name="enumerator"/> (null: any). The set lives while the
		/// devices are enumerated and is destroyed at the end.
		/// </summary>
		public static IEnumerable<DeviceInfo> GetClassDevices(Guid? classGuid, string enumerator, IntPtr hwndParent, GetClassDevsFlags flags)
		{
			IntPtr h;
			if (classGuid.HasValue)
			{
				Guid g = classGuid.Value;
				h = SetupDi.SetupDiGetClassDevs_WithGuid(ref g, enumerator, hwndParent, flags);
			}
			else
			{
				h = SetupDi.SetupDiGetClassDevs_WithoutGuid(IntPtr.Zero, enumerator, hwndParent, flags | GetClassDevsFlags.AllClasses);
			}
			if (h == IntPtr.Zero || h == new IntPtr(-1))
				throw new ExternalException("SetupDiGetClassDevs failed", Marshal.GetHRForLastWin32Error());
			return Enumerate(new DeviceInfoSet(h));
		}

		private static IEnumerable<DeviceInfo> Enumerate(DeviceInfoSet set)
		{
			using (set)
			{
				foreach (DeviceInfo d in set.GetDevices())
					yield return d;
			}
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
