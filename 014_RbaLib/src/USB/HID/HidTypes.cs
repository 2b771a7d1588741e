using System;
using System.IO;
using System.Runtime.InteropServices;

namespace USB.HID
{
	// Types of the Windows HID API (hidpi.h, hidsdi.h) and of this wrapper around it.

	/// <summary>
	/// NTSTATUS codes of the HID parser functions (HIDP_STATUS_*).
	/// </summary>
	public enum HidPStatus : uint
	{
		Success = 0x00110000,
		Null = 0x80110001,
		InvalidPreparsedData = 0xC0110001,
		InvalidReportType = 0xC0110002,
		InvalidReportLength = 0xC0110003,
		UsageNotFound = 0xC0110004,
		ValueOutOfRange = 0xC0110005,
		BadLogPhyValues = 0xC0110006,
		BufferTooSmall = 0xC0110007,
		InternalError = 0xC0110008,
		IncompatibleReportId = 0xC011000A,
		NotValueArray = 0xC011000B,
		IsValueArray = 0xC011000C,
		DataIndexNotFound = 0xC011000D,
		DataIndexOutOfRange = 0xC011000E,
		ButtonNotPressed = 0xC011000F,
		ReportDoesNotExist = 0xC0110010,
		NotImplemented = 0xC0110020,
	}

	/// <summary>
	/// HIDP_REPORT_TYPE.
	/// </summary>
	internal enum HidReportType
	{
		Input = 0,
		Output = 1,
		Feature = 2,
	}

	/// <summary>
	/// HID usage pages (USB HID Usage Tables).
	/// </summary>
	internal enum HidUsagePage : ushort
	{
		Undefined = 0x00,
		GenericDesktop = 0x01,
		Simulation = 0x02,
		VR = 0x03,
		Sport = 0x04,
		Game = 0x05,
		Keyboard = 0x07,
		Led = 0x08,
		Button = 0x09,
		Ordinal = 0x0A,
		Telephony = 0x0B,
		Consumer = 0x0C,
		Digitizer = 0x0D,
		Unicode = 0x10,
		Alphanumeric = 0x14,
		MagneticStripeReader = 0x8E,
		VendorDefinedStart = 0xFF00,
	}

	/// <summary>
	/// HIDP_CAPS: the top-level collection's usage and report sizes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct HidDevCapabilities
	{
		public ushort Usage;
		public ushort UsagePage;
		public ushort InputReportByteLength;
		public ushort OutputReportByteLength;
		public ushort FeatureReportByteLength;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
		public ushort[] Reserved;
		public ushort NumberLinkCollectionNodes;
		public ushort NumberInputButtonCaps;
		public ushort NumberInputValueCaps;
		public ushort NumberInputDataIndices;
		public ushort NumberOutputButtonCaps;
		public ushort NumberOutputValueCaps;
		public ushort NumberOutputDataIndices;
		public ushort NumberFeatureButtonCaps;
		public ushort NumberFeatureValueCaps;
		public ushort NumberFeatureDataIndices;
	}

	/// <summary>
	/// HIDP_VALUE_CAPS (the range form; HidReportItemRangeInfo reads the not-range form alike).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct HidValueCaps
	{
		public HidUsagePage UsagePage;
		public byte ReportID;
		[MarshalAs(UnmanagedType.U1)]
		public bool IsAlias;
		public ushort BitField;
		public ushort LinkCollection;
		public ushort LinkUsage;
		public ushort LinkUsagePage;
		[MarshalAs(UnmanagedType.U1)]
		public bool IsRange;
		[MarshalAs(UnmanagedType.U1)]
		public bool IsStringRange;
		[MarshalAs(UnmanagedType.U1)]
		public bool IsDesignatorRange;
		[MarshalAs(UnmanagedType.U1)]
		public bool IsAbsolute;
		[MarshalAs(UnmanagedType.U1)]
		public bool HasNull;
		public byte Reserved;
		public ushort BitSize;
		public ushort ReportCount;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public ushort[] Reserved2;
		public uint UnitsExp;
		public uint Units;
		public int LogicalMin;
		public int LogicalMax;
		public int PhysicalMin;
		public int PhysicalMax;
		public HidReportItemRangeInfo Range;
	}

	/// <summary>
	/// How a HID device is opened; the values are those of FileAccess.
	/// </summary>
	internal enum HidDeviceAccess
	{
		None = 0,
		Read = (int)FileAccess.Read,
		Write = (int)FileAccess.Write,
		ReadWrite = (int)FileAccess.ReadWrite,
	}

	internal delegate void HidDeviceRemovedHandler(HidDevice sender, EventArgs e);

	/// <summary>
	/// Chooses the devices HidDevice.FindDevices returns: first from the setup information,
	/// before the device is opened, then from the opened device.
	/// </summary>
	internal interface IHidDeviceFilter
	{
		bool IsDeviceAcceptable(SetupDeviceInstaller.DeviceInfo deviceInfo, SetupDeviceInstaller.DeviceInterface deviceInterface);

		bool IsDeviceAcceptable(HidDevice device);
	}

	[Serializable]
	public class HidDeviceException : Exception
	{
		public HidDeviceException(string message)
			: base(message)
		{
		}

		public HidDeviceException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}

namespace USB.HID.Interop
{
	/// <summary>
	/// The preparsed data of a HID device (HidD_GetPreparsedData), freed with
	/// HidD_FreePreparsedData.
	/// </summary>
	internal sealed class HidPreparsedData : SafeHandle
	{
		public HidPreparsedData(IntPtr preparsed)
			: base(IntPtr.Zero, true)
		{
			SetHandle(preparsed);
		}

		public override bool IsInvalid { get { return handle == IntPtr.Zero; } }

		protected override bool ReleaseHandle()
		{
			return HidDll.HidD_FreePreparsedData(handle);
		}

		public static explicit operator IntPtr(HidPreparsedData data)
		{
			return data.handle;
		}
	}
}
