using System;

namespace MsrLib.IoKit
{
	// I want to wrap this eventually with the HidDeviceCommon class. That's whats basically missing.
	interface IHidDeviceInfo : IHidDeviceCommon, IDisposable
	{
		IHidDevice Open();
	}

	// in theory device info's Open method would return a 'nice' HidDevice instead.
	// ANd in theory, talking to an interrupt simultaneously from multiple
	// devices is just a bad news bears sort of endeavor anyhow.

	class IoKitHidDeviceInfo : IoKitHidDeviceCommon, IHidDeviceInfo
	{
		public IoKitHidDeviceInfo( IOHIDDeviceRef dev )
			: base( dev )
		{
		}


		/// <summary>
		/// Works on a copy of the ref so that the opened device owns and disposes its own. Seize
		/// requests exclusive access. The copy is disposed if opening fails or the device
		/// constructor throws.
		/// </summary>
		public IHidDevice Open()
		{
			IOHIDDeviceRef newDev = _dev.Copy();
			try
			{
				int openVal = newDev.OpenDevice( IOHIDOptionsType.kIOHIDOptionsTypeSeizeDevice );
				if ( openVal != 0 )
					throw new Exception( "Error opening device: " + openVal.ToString() );

				return new IoKitHidDevice( newDev );
			}
			catch
			{
				newDev.Dispose();
				throw;
			}
		}

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			// nothing to do here mac-wise...
		}

		#endregion
	}
}
