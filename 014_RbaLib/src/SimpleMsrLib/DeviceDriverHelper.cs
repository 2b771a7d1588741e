/*
 * Gathers Win32 file-access constants for opening device handles, plus a helper that turns the
 * calling thread's last Win32 error into a .NET exception.
 */
using System;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

#pragma warning disable 1591, 618

namespace SimpleMsrLib {
	internal class DeviceDriverHelper {
		#region Win32 Dll Constants/Import functions (some visible to anybody that is a member of this class)

		// Constants from various header files.
		private const Int16 FILE_ATTRIBUTE_NORMAL = 0x80;
		private const Int16 INVALID_HANDLE_VALUE = -1;

		internal const UInt32 GENERIC_READ = 0x80000000;
		internal const UInt32 GENERIC_WRITE = 0x40000000;
		private const UInt32 FILE_SHARE_READ = 0x00000001;
		private const UInt32 FILE_SHARE_WRITE = 0x00000002;
		private const UInt32 OPEN_EXISTING = 3;

		private const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;

		/// <summary>
		/// Converts the last Win32 error to an HRESULT and then to the matching exception, so call
		/// it straight after the failing native call, before another call replaces that error.
		/// </summary>
		public static Exception GetExceptionForLastError() {
			return Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
		}

		#endregion
	}
}
#pragma warning restore 1591, 618
