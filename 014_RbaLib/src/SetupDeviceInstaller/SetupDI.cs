using System;
using System.Runtime.InteropServices;

namespace SetupDeviceInstaller
{
	/// <summary>Acts as a base class for all the <c>SetupDi</c> functions that
	/// may be necessary.  Although the VS IDE may not display static members
	/// in its auto-list drop-down, they can be accessed by using the <c>
	/// using static</c> compiler directive.</summary>
	internal class SetupDi
	{
		/// <summary>The number returned by <c>GetErrorLastWin32()</c> if function
		/// failed due to there being no more items left in the specified device/interface set.</summary>
		public const uint ERROR_NO_MORE_ITEMS = 259;
		/// <summary>Value returned by GetLastWin32Error() when SetupDiGetDeviceInterfaceDetail called with null pointer for DeviceInterfaceDetailData</summary>
		public const int ERROR_INSUFFICIENT_BUFFER = 122;


		/// <summary>
		/// Opens a device information set limited to one setup or interface class; the caller owns
		/// the returned handle and must release it with SetupDiDestroyDeviceInfoList.
		/// </summary>
		[DllImport("setupapi", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr SetupDiGetClassDevs_WithGuid(
			[In] ref System.Guid ClassGuid,
			string Enumerator,
			IntPtr HwndParent,
			GetClassDevsFlags flags);

		/// <summary>
		/// Same entry point as above, but with the class pointer passed as zero, so the set is not
		/// limited to one class and the flags must say which devices to include.
		/// </summary>
		[DllImport("setupapi", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr SetupDiGetClassDevs_WithoutGuid(
			IntPtr mustBeZero,
			string Enumerator,
			IntPtr HwndParent,
			GetClassDevsFlags flags);

		[DllImport("setupapi", EntryPoint = "SetupDiDestroyDeviceInfoList")]
		public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

		/// <summary>
		/// The 32-bit and 64-bit structure layouts get separate imports so each marshals with its
		/// own layout; only the wrappers below choose between them.
		/// </summary>
		[DllImport("setupapi", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
		private static extern bool SetupDiEnumDeviceInfo32(
			IntPtr DeviceInfoSet,
			uint MemberIndex,
			ref SP_DEVINFO_DATA_32 DeviceInfoData);

		[DllImport("setupapi", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
		private static extern bool SetupDiEnumDeviceInfo64(
			IntPtr DeviceInfoSet,
			uint MemberIndex,
			ref SP_DEVINFO_DATA_64 DeviceInfoData);

		[DllImport("setupapi", EntryPoint = "SetupDiEnumDeviceInterfaces", SetLastError = true)]
		private static extern bool SetupDiEnumDeviceInterfaces32(
			IntPtr DeviceInfoSet,
			[In] ref SP_DEVINFO_DATA_32 DeviceInfoData,
			[In] ref Guid InterfaceClassGuid,
			uint MemberIndex,
			ref SP_DEVICE_INTERFACE_DATA_32 DeviceInterfaceData);

		[DllImport("setupapi", EntryPoint = "SetupDiEnumDeviceInterfaces", SetLastError = true)]
		private static extern bool SetupDiEnumDeviceInterfaces64(
			IntPtr DeviceInfoSet,
			[In] ref SP_DEVINFO_DATA_64 DeviceInfoData,
			[In] ref Guid InterfaceClassGuid,
			uint MemberIndex,
			ref SP_DEVICE_INTERFACE_DATA_64 DeviceInterfaceData);

		/// <summary>Version of SetupDiGetDeviceInterfaceDetail that works on 32-bit versions of Windows.
		/// Generally called as
		/// SetupDiGetDeviceInfterfaceDetail32_NoDID(devinfoset, id, null, 0, out reqsize);
		/// </summary>
		/// <remarks>
		/// Don't call this directly.  Call the <c>SetupDiGetDeviceInterfaceDetail</c> function
		/// instead, which will intelligently call the proper API based on the size of <c>
		/// IntPtr</c>.
		/// </remarks>
		[DllImport("setupapi", EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool _SetupDiGetDeviceInterfaceDetail32_NoDID(
			IntPtr DeviceInfoSet,
			[In] ref SP_DEVICE_INTERFACE_DATA_32 DeviceInterfaceData,
			IntPtr DeviceInterfaceDetailData, // SP_DEVICE_INTERFACE_DETAIL_DATA
			int DeviceInterfaceDetailDataSize,
			out int RequiredSize,
			IntPtr DeviceInfoData);

		[DllImport("setupapi", EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool _SetupDiGetDeviceInterfaceDetail64_NoDID(
			IntPtr DeviceInfoSet,
			[In] ref SP_DEVICE_INTERFACE_DATA_64 DeviceInterfaceData,
			IntPtr DeviceInterfaceDetailData, // SP_DEVICE_INTERFACE_DETAIL_DATA
			int DeviceInterfaceDetailDataSize,
			out int RequiredSize,
			IntPtr DeviceInfoData);

		/// <summary>
		/// Picks the structure layout that matches the process bitness at run time, so callers can
		/// hold the boxed base type and never choose a layout themselves.
		/// </summary>
		public static SP_DEVINFO_DATA Create_SP_DEVINFO_DATA()
		{
			if (IntPtr.Size == 8)
				return new SP_DEVINFO_DATA_64();
			else
				return new SP_DEVINFO_DATA_32();
		}

		public static SP_DEVICE_INTERFACE_DATA Create_SP_DEVICE_INTERFACE_DATA()
		{
			if (IntPtr.Size == 8)
				return new SP_DEVICE_INTERFACE_DATA_64();
			else
				return new SP_DEVICE_INTERFACE_DATA_32();
		}

		/// <summary>
		/// The boxed value is unboxed to a local, passed by ref, then boxed again and stored back,
		/// so the caller's reference sees what the native call wrote.
		/// </summary>
		public static bool SetupDiEnumDeviceInfo(
			IntPtr DeviceInfoSet,
			uint MemberIndex,
			ref SP_DEVINFO_DATA DeviceInfoData)
		{
			// Dispatch goes by the runtime type of the boxed value, not by IntPtr.Size, so a
			// structure from Create_SP_DEVINFO_DATA always reaches the matching import.
			if (DeviceInfoData is SP_DEVINFO_DATA_32)
			{
				SP_DEVINFO_DATA_32 did32 = (SP_DEVINFO_DATA_32)DeviceInfoData;
				bool result = SetupDiEnumDeviceInfo32(DeviceInfoSet, MemberIndex, ref did32);
				DeviceInfoData = (SP_DEVINFO_DATA)did32;
				return result;
			}
			else
			{
				SP_DEVINFO_DATA_64 did64 = (SP_DEVINFO_DATA_64)DeviceInfoData;
				bool result = SetupDiEnumDeviceInfo64(DeviceInfoSet, MemberIndex, ref did64);
				DeviceInfoData = (SP_DEVINFO_DATA)did64;
				return result;
			}
		}

		/// <summary>
		/// Both structures must come from the same factory pair; a 32-bit devinfo with a 64-bit
		/// interface structure would fail the cast in this branch.
		/// </summary>
		public static bool SetupDiEnumDeviceInterfaces(
			IntPtr DeviceInfoSet,
			[In] ref SP_DEVINFO_DATA DeviceInfoData,
			[In] ref Guid InterfaceClassGuid,
			uint MemberIndex,
			ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData)
		{
			if (DeviceInfoData is SP_DEVINFO_DATA_32)
			{
				SP_DEVINFO_DATA_32 did32 = (SP_DEVINFO_DATA_32)DeviceInfoData;
				SP_DEVICE_INTERFACE_DATA_32 dev32 = (SP_DEVICE_INTERFACE_DATA_32)DeviceInterfaceData;
				bool result = SetupDiEnumDeviceInterfaces32(
					DeviceInfoSet, ref did32, ref InterfaceClassGuid,
					MemberIndex, ref dev32);
				DeviceInterfaceData = (SP_DEVICE_INTERFACE_DATA)dev32;
				return result;
			}
			else
			{
				SP_DEVINFO_DATA_64 did64 = (SP_DEVINFO_DATA_64)DeviceInfoData;
				SP_DEVICE_INTERFACE_DATA_64 dev64 = (SP_DEVICE_INTERFACE_DATA_64)DeviceInterfaceData;
				bool result = SetupDiEnumDeviceInterfaces64(
					DeviceInfoSet, ref did64, ref InterfaceClassGuid,
					MemberIndex, ref dev64);
				DeviceInterfaceData = (SP_DEVICE_INTERFACE_DATA)dev64;
				return result;
			}
		}

		/// <summary>
		/// Always passes a null devinfo pointer, so only the interface detail buffer is filled.
		/// </summary>
		private static bool _SetupDiGetDeviceInterfaceDetail_NoDID(
			IntPtr DeviceInfoSet,
			[In] ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
			IntPtr DeviceInterfaceDetailData, // SP_DEVICE_INTERFACE_DETAIL_DATA
			int DeviceInterfaceDetailDataSize,
			out int RequiredSize,
			IntPtr DeviceInfoData)
		{
			if (DeviceInterfaceData is SP_DEVICE_INTERFACE_DATA_32)
			{
				SP_DEVICE_INTERFACE_DATA_32 dev32 = (SP_DEVICE_INTERFACE_DATA_32)DeviceInterfaceData;
				return _SetupDiGetDeviceInterfaceDetail32_NoDID(
					DeviceInfoSet, ref dev32,
					DeviceInterfaceDetailData, DeviceInterfaceDetailDataSize,
					out RequiredSize, IntPtr.Zero);
			}
			else
			{
				SP_DEVICE_INTERFACE_DATA_64 dev64 = (SP_DEVICE_INTERFACE_DATA_64)DeviceInterfaceData;
				return _SetupDiGetDeviceInterfaceDetail64_NoDID(
					DeviceInfoSet, ref dev64,
					DeviceInterfaceDetailData, DeviceInterfaceDetailDataSize,
					out RequiredSize, IntPtr.Zero);
			}
		}

		/// <summary>
		/// Widening to Int64 first keeps the pointer arithmetic correct on both 32-bit and 64-bit
		/// processes.
		/// </summary>
		private static IntPtr OffsetPtr(IntPtr src, int offset)
		{
			return new IntPtr(src.ToInt64() + offset);
		}

		/// <summary>Gets the device path of the given device interface.  The
		/// SP_DEVICE_INTERFACE_DETAIL_DATA structure is defined as this:
		/// <code>
		/// typedef struct _SP_DEVICE_INTERFACE_DETAIL_DATA, {
		///   DWORD cbSize;
		///   TCHAR DevicePath[ANYSIZE_ARRAY];
		/// } SP_DEVICE_INTERFACE_DETAIL_DATA, *PSP_DEVICE_INTERFACE_DETAIL_DATA;
		/// </code>
		/// The cbSize written into the buffer is 6 on 32-bit and 8 on 64-bit processes.
		/// </summary>
		public static string[] SetupDiGetDeviceInterfaceDetail(
			IntPtr DeviceInfoSet,
			ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData)
		{
			// Two-call pattern: the first call gets the buffer size, the second fills the buffer.
			int req;

			IntPtr pAlloc = IntPtr.Zero;

			// Its return value is ignored; with no buffer this call is expected to fail, and only
			// the error code below says whether it reported a size.
			SetupDi._SetupDiGetDeviceInterfaceDetail_NoDID(
				DeviceInfoSet, ref DeviceInterfaceData,
				IntPtr.Zero, 0, out req,
				IntPtr.Zero);

			int iLastErr = Marshal.GetLastWin32Error();
			// Any error other than insufficient buffer means no usable size came back in req, so
			// it must stop here before allocating.
			if (iLastErr != SetupDi.ERROR_INSUFFICIENT_BUFFER)
				throw new ExternalException(
					String.Format("SetupDiGetDeviceInterfaceDetail failed! " +
						"Error={0}", iLastErr), Marshal.GetHRForLastWin32Error());

			try
			{
				// Allocate and write initialized structure to buffer
				pAlloc = Marshal.AllocHGlobal(req);

				// cbSize must hold the size of the fixed header as the native API expects for this
				// bitness, not the buffer length; the value is 6 for 32-bit layout and 8 for
				// 64-bit, and other values make the second call fail.
				int dw = (6);
				if (IntPtr.Size == 8) dw = 8;
				Marshal.WriteInt32(pAlloc, dw);
				int reqOut;
				if (!SetupDi._SetupDiGetDeviceInterfaceDetail_NoDID(
					DeviceInfoSet, ref DeviceInterfaceData,
					pAlloc, req, out reqOut,
					IntPtr.Zero))
				{
					iLastErr = Marshal.GetLastWin32Error();
					throw new ExternalException(
						String.Format("SetupDiGetDeviceInterfaceDetail failed! Error={0} RequiredSize={1} SuppliedSize={2}",
							iLastErr, reqOut, req), Marshal.GetHRForLastWin32Error());
				}

				// Drops the 4-byte cbSize field and the trailing terminator, then counts
				// characters. For example, req = 100 with 2-byte characters gives (100 - 4 - 2) /
				// 2 = 47 characters.
				int nlen = ((req - 4) - (Marshal.SystemDefaultCharSize)) / Marshal.SystemDefaultCharSize;
				String devPath = Marshal.PtrToStringUni(
					OffsetPtr(pAlloc, 4), nlen);
				// Splitting on embedded nulls gives a one-element array for a single path; a
				// terminator left inside the range gives an extra empty entry.
				return devPath.Split('\0');
			}
			finally
			{
				// pAlloc stays zero when AllocHGlobal throws, so this check keeps the finally
				// block from freeing a null pointer.
				if (pAlloc != IntPtr.Zero)
					Marshal.FreeHGlobal(pAlloc);
			}
		}

	} // class SetupDi
} // namespace
