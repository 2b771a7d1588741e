using System;
using System.Runtime.InteropServices;

namespace SetupDeviceInstaller
{
	// Structures and flags of the Windows setupapi (setupapi.h). Each structure comes in the
	// 32-bit and the 64-bit layout; SetupDi picks the one for the running process.

	[Flags]
	internal enum GetClassDevsFlags : uint
	{
		Default = 0x00000001,
		Present = 0x00000002,
		AllClasses = 0x00000004,
		Profile = 0x00000008,
		DeviceInterface = 0x00000010,
	}

	internal interface SP_DEVINFO_DATA
	{
		Guid ClassGuid { get; }
		uint DevInst { get; }
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct SP_DEVINFO_DATA_32 : SP_DEVINFO_DATA
	{
		public uint cbSize;
		public Guid classGuid;
		public uint devInst;
		public uint Reserved;

		public SP_DEVINFO_DATA_32()
		{
			cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA_32));
			classGuid = Guid.Empty;
			devInst = 0;
			Reserved = 0;
		}

		public Guid ClassGuid { get { return classGuid; } }
		public uint DevInst { get { return devInst; } }
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct SP_DEVINFO_DATA_64 : SP_DEVINFO_DATA
	{
		public uint cbSize;
		public Guid classGuid;
		public uint devInst;
		public ulong Reserved;

		public SP_DEVINFO_DATA_64()
		{
			cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA_64));
			classGuid = Guid.Empty;
			devInst = 0;
			Reserved = 0;
		}

		public Guid ClassGuid { get { return classGuid; } }
		public uint DevInst { get { return devInst; } }
	}

	internal interface SP_DEVICE_INTERFACE_DATA
	{
		Guid InterfaceClassGuid { get; }
		uint Flags { get; }
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct SP_DEVICE_INTERFACE_DATA_32 : SP_DEVICE_INTERFACE_DATA
	{
		public uint cbSize;
		public Guid interfaceClassGuid;
		public uint flags;
		public uint Reserved;

		public SP_DEVICE_INTERFACE_DATA_32()
		{
			cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA_32));
			interfaceClassGuid = Guid.Empty;
			flags = 0;
			Reserved = 0;
		}

		public Guid InterfaceClassGuid { get { return interfaceClassGuid; } }
		public uint Flags { get { return flags; } }
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct SP_DEVICE_INTERFACE_DATA_64 : SP_DEVICE_INTERFACE_DATA
	{
		public uint cbSize;
		public Guid interfaceClassGuid;
		public uint flags;
		public ulong Reserved;

		public SP_DEVICE_INTERFACE_DATA_64()
		{
			cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA_64));
			interfaceClassGuid = Guid.Empty;
			flags = 0;
			Reserved = 0;
		}

		public Guid InterfaceClassGuid { get { return interfaceClassGuid; } }
		public uint Flags { get { return flags; } }
	}
}
