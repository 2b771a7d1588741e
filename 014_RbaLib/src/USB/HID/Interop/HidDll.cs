/*
 * Declares P/Invoke bindings into the Windows hid library and adds managed helpers for feature
 * reports and device strings. Each private underscore-named import is reached through a public
 * wrapper. The string wrappers allocate a fixed buffer, call the native function and decode the
 * UTF-16 result, returning null when the call reports failure. The other imports are exposed as
 * they are, so callers size buffers, pass lengths and check results or status themselves.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;

namespace USB.HID.Interop
{
	internal class HidDll
	{
		/// <summary>
		/// Win32 error codes 234 (more data is available) and 122 (data area too small), as read
		/// through Marshal.GetLastWin32Error.
		/// </summary>
		private const int ERROR_MORE_DATA = 234;
		private const int ERROR_INSUFFICIENT_BUFFER = 122;

		/// <summary>
		/// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error after
		/// a false return; the same holds for every import here that sets it.
		/// </summary>
		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_FlushQueue
		(
			IntPtr HidDeviceObject
		);
		
		/// <summary>
		/// Frees the pointer returned by HidD_GetPreparsedData; each successful get should be
		/// paired with one free.
		/// </summary>
		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_FreePreparsedData
		(
			IntPtr PreparsedData
		);

		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_GetAttributes
		(
			IntPtr HidDeviceObject,
			out HidDevAttributes Attributes
		);

		/// <summary>
		/// Bound to the same native entry point as the public three-argument HidD_SetFeature, and
		/// called by the two-argument wrapper, which passes the whole array length.
		/// </summary>
		[DllImport("hid", EntryPoint = "HidD_SetFeature", SetLastError = true)]
		private static extern bool _HidD_SetFeature
		(
			IntPtr HidDeviceObject,
			[MarshalAs(UnmanagedType.LPArray)] byte[] ReportBuffer,
			uint ReportBufferLength
		);

		[DllImport("hid", EntryPoint = "HidD_GetFeature", SetLastError = true)]
		private static extern bool __HidD_GetFeature
		(
			IntPtr HidDeviceObject,
			[MarshalAs(UnmanagedType.LPArray)] byte[] ReportBuffer,
			uint ReportBufferLength
		);

		/// <summary>
		/// Returns the HID device interface class GUID and reports no error code, so it is imported
		/// without SetLastError and wrapped to return the GUID directly.
		/// </summary>
		[DllImport("hid", EntryPoint = "HidD_GetHidGuid")]
		private static extern void _HidD_GetHidGuid(out Guid _guid);

		[DllImport("hid", EntryPoint = "HidD_GetIndexedString", SetLastError = true)]
		private static extern bool _HidD_GetIndexedString
		(
			IntPtr HidDeviceObject,
			uint StringIndex,
			[MarshalAs(UnmanagedType.LPArray)] byte[] Buffer,
			uint BufferLength
		);

		/// <summary>
		/// The array is marshalled in and out, so the report read by the driver lands back in the
		/// caller's array. SizeParamIndex 2 ties the marshalled length to ReportBufferLength.
		/// </summary>
		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_GetInputReport
		(
			IntPtr HidDeviceObject,
			[In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] ReportBuffer,
			uint ReportBufferLength
		);

		[DllImport("hid", EntryPoint = "HidD_GetManufacturerString", SetLastError = true)]
		private static extern bool _HidD_GetManufacturerString
		(
			IntPtr HidDeviceObject,
			[MarshalAs(UnmanagedType.LPArray)] byte[] Buffer,
			uint BufferLength
		);

		/// <summary>
		/// Reports how many input reports the driver buffers for this handle;
		/// HidD_SetNumInputBuffers changes that count.
		/// </summary>
		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_GetNumInputBuffers
		(
			IntPtr HidDeviceObject,
			out uint NumberBuffers
		);

		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_GetPhysicalDescriptor
		(
			IntPtr HidDeviceObject,
			[MarshalAs(UnmanagedType.LPArray)] byte[] Buffer,
			uint BufferLength
		);

		/// <summary>
		/// The returned pointer is what the HidP_ functions take as PreparsedData, and it must
		/// later go to HidD_FreePreparsedData.
		/// </summary>
		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_GetPreparsedData
		(
			IntPtr HidDeviceObject,
			out IntPtr PreparsedData
		);

		[DllImport("hid", EntryPoint = "HidD_GetProductString", SetLastError = true)]
		private static extern bool _HidD_GetProductString
		(
			IntPtr HidDeviceObject,
			[MarshalAs(UnmanagedType.LPArray)] byte[] Buffer,
			uint BufferLength
		);

		[DllImport("hid", EntryPoint = "HidD_GetSerialNumberString", SetLastError = true)]
		private static extern bool _HidD_GetSerialNumberString
		(
			IntPtr HidDeviceObject,
			[MarshalAs(UnmanagedType.LPArray)] byte[] Buffer,
			uint BufferLength
		);

		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_SetFeature
		(
			IntPtr HidDeviceObject,
			[In, MarshalAs(UnmanagedType.LPArray)] byte[] ReportBuffer,
			uint ReportBufferLength
		);

		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_SetNumInputBuffers
		(
			IntPtr HidDeviceObject,
			uint NumberBuffers
		);

		[DllImport("hid", SetLastError = true)]
		public static extern bool HidD_SetOutputReport
		(
			IntPtr HidDeviceObject,
			[In, MarshalAs(UnmanagedType.LPArray)] byte[] ReportBuffer,
			uint ReportBufferLength
		);

		/// <summary>
		/// Takes the report type and the preparsed data; the caps length is passed by reference
		/// and receives the number of entries returned.
		/// </summary>
		[DllImport("hid", SetLastError = true)]
		public static extern bool HidP_GetButtonCaps
		(
			HidReportType ReportType,
			out HidValueCaps ButtonCaps,
			ref uint ButtonCapsLength,
			IntPtr PreparsedData
		);
		
		/// <summary>
		/// HidP_ functions return an HidPStatus code rather than a bool, so callers test the status
		/// value instead of the last Win32 error.
		/// </summary>
		[DllImport("hid", SetLastError = true)]
		public static extern HidPStatus HidP_GetCaps
		(
			IntPtr PreparsedData,
			out HidDevCapabilities Capabilities
		);

		/// <summary>
		/// SizeParamIndex counts parameters from zero: 2 is DataLength and 5 is ReportLength.
		/// Report is passed as ref byte, so callers pass the first element of their report array.
		/// </summary>
		[DllImport("hid", SetLastError = true)]
		public static extern HidPStatus HidP_GetData
		(
			HidReportType ReportType,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out HidReportData DataList,
			ref uint DataLength,
			IntPtr PreparsedData,
			[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] ref byte Report,
			uint ReportLength
		);

		[DllImport("hid", SetLastError = true)]
		public static extern HidPStatus HidP_GetScaledUsageValue
		(
			HidReportType ReportType,
			HidUsagePage UsagePage,
			ushort LinkCollection,
			ushort Usage,
			out uint UsageValue,
			IntPtr PreparsedData,
			[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] ref byte Report,
			uint ReportLength
		);

		[DllImport("hid", SetLastError = true)]
		public static extern HidPStatus HidP_GetUsages
		(
			HidReportType ReportType,
			HidUsagePage UsagePage,
			ushort LinkCollection,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] out ushort UsageList,
			ref uint UsageLength,
			IntPtr PreparsedData,
			[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] ref byte Report,
			uint ReportLength
		);

		[DllImport("hid", SetLastError = true)]
		public static extern HidPStatus HidP_GetUsageValue
		(
			HidReportType ReportType,
			HidUsagePage UsagePage,
			ushort LinkCollection,
			ushort Usage,
			out uint UsageValue,
			IntPtr PreparsedData,
			[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] ref byte Report,
			uint ReportLength
		);

		[DllImport("hid", SetLastError = true)]
		public static extern HidPStatus HidP_GetUsageValueArray
		(
			HidReportType ReportType,
			HidUsagePage UsagePage,
			ushort LinkCollection,
			ushort Usage,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] out byte UsageValue,
			ushort UsageValueByteLength,
			IntPtr PreparsedData,
			[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] ref byte Report,
			uint ReportLength
		);

		[DllImport("hid", SetLastError = true)]
		public static extern HidPStatus HidP_GetValueCaps
		(
			HidReportType ReportType,
			out HidValueCaps ValueCaps,
			ref uint ValueCapsLength,
			IntPtr PreparsedData
		);

		/// <summary>
		/// Decodes the buffer as UTF-16 little-endian and stops at the first NUL. With no NUL, all
		/// decoded characters are kept; a 514-byte buffer gives 257.
		/// </summary>
		public static string ConvertHidString(byte[] buffer)
		{
			var s = Encoding.Unicode.GetChars(buffer);
			int pos = Array.IndexOf(s, '\0');
			return pos >= 0 ? new string(s, 0, pos) : new string(s);
		}

		public static bool HidD_SetFeature(IntPtr HidDeviceObject, byte[] buffer)
		{
			// Throws NullReferenceException on a null buffer, because its length is read before
			// the native call.
			return _HidD_SetFeature(HidDeviceObject, buffer, (uint)buffer.Length);
		}

		public static Guid HidD_GetHidGuid()
		{
			_HidD_GetHidGuid(out Guid _guid);
			return _guid;
		}

		public static string HidD_GetIndexedString(IntPtr HidDeviceObject, uint StringIndex)
		{
			// 514 bytes hold 257 UTF-16 characters. The length passed to the native call is in
			// bytes, not characters.
			var buffer = new byte[514];
			return _HidD_GetIndexedString(HidDeviceObject, StringIndex, buffer, (uint)buffer.Length) ? ConvertHidString(buffer) : null;
		}

		public static string HidD_GetManufacturerString(IntPtr HidDeviceObject)
		{
			var buffer = new byte[514];
			return _HidD_GetManufacturerString(HidDeviceObject, buffer, (uint)buffer.Length) ? ConvertHidString(buffer) : null;
		}

		public static string HidD_GetProductString(IntPtr HidDeviceObject)
		{
			var buffer = new byte[514];
			return _HidD_GetProductString(HidDeviceObject, buffer, (uint)buffer.Length) ? ConvertHidString(buffer) : null;
		}

		public static string HidD_GetSerialNumberString(IntPtr HidDeviceObject)
		{
			var buffer = new byte[514];
			if (_HidD_GetSerialNumberString(HidDeviceObject, buffer, (uint)buffer.Length))
			{
				string str = ConvertHidString(buffer);
				// A one-character serial equal to string index 0 is reported as null. If index 0
				// cannot be read, the comparison is with null and the serial is returned.
				if ((str.Length == 1) && (str == HidD_GetIndexedString(HidDeviceObject,0)) )
					return null;
				else
					return str;
			}
			else
				return null;
		}
	}

	internal class DeviceDriverHelper
	{
	}
}
