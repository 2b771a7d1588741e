using System;
using System.Diagnostics.Tracing;

namespace MsrLib
{
	/// <summary>
	/// This MUST be the same size as IntPtr to keep just enough space for a pointer on the stack.
	/// </summary>
	public struct MsrOperationDeviceData
	{
		/// <summary>
		/// The single reference field keeps the struct the size of a pointer, as required above.
		/// </summary>
		internal readonly IMsrOperation RealOperation;

		internal MsrOperationDeviceData(IMsrOperation realOperation)
		{
			this.RealOperation = realOperation;
		}
	}
}
