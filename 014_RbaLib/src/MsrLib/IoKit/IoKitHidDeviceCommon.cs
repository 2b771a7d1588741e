using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MsrLib.IoKit
{
	interface IHidDeviceCommon : IUsbDeviceInfo
	{
		int FeatureReportByteLength { get; }	// the maximum number of bytes included in a FeatureReport
		int OutputReportByteLength { get; }	// the maximum number of bytes included in an OutputReport
		int InputReportByteLength { get; }	// the maximum number of bytes included in an InputReport

		int Usage { get; } // USAGE bound to Win32
		int UsagePage { get; } // USAGE bound to Win32

		string DevicePath { get; }

		int Revision { get; }

		string GetManufacturerName();
		string GetProductName();
		string GetSerialNumber();
	}

	/// <summary>
	/// Reads device properties on every access. Only the path is cached.
	/// </summary>
	internal class IoKitHidDeviceCommon
	{
		protected IOHIDDeviceRef _dev;

		public IoKitHidDeviceCommon( IOHIDDeviceRef dev )
		{
			_dev = dev;
		}

		string _path;
		/// <summary>
		/// Formats as transport_vendor_product_location, all in hex. Vendor 0x1234, product 0x56
		/// and location 0x14200000 give "USB_1234_0056_14200000" when the transport is "USB".
		/// Vendor and product are cut to 16 bits.
		/// </summary>
		string make_path()
		{
			if ( _path != null )
				return _path;

			StringBuilder sb = new StringBuilder();
			string transport = _dev.GetStringProperty( IoKitLibrary.kIOHIDTransportKey );
			int locationID = _dev.GetIntProperty( IoKitLibrary.kIOHIDLocationIDKey );

			UInt16 vendor;
			UInt16 product;

			vendor = (UInt16)VendorId;
			product = (UInt16)ProductId;

			// {\?\hid#vid_%04x&pid_%04x#%s_%08x#{4d1e55b2-f16f-11cf-88cb-001111000030}"

			sb.AppendFormat( "{0}_{1:x4}_{2:x4}_{3:x}", transport, vendor, product, locationID );

			return _path = sb.ToString();
		}

		public string DevicePath { get { return make_path(); } }


		// though IOKit is purportedly not threadsafe, I believe they are referring to a high level of threadsafe-ness.

		public string GetManufacturerName()
		{
			return _dev.GetStringProperty( IoKitLibrary.kIOHIDManufacturerKey );
		}
		public string GetProductName()
		{
			return _dev.GetStringProperty( IoKitLibrary.kIOHIDProductKey );
		}
		public string GetSerialNumber()
		{
			return _dev.GetStringProperty( IoKitLibrary.kIOHIDSerialNumberKey );
		}

		public int VendorId { get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDVendorIDKey ); } }
		public int ProductId { get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDProductIDKey ); } }
		public int Revision { get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDVersionNumberKey ); } }

		/// <summary>
		/// The +1 leaves room for the report ID byte that this library puts first. A device maximum
		/// of 8 gives 9.
		/// </summary>
		public int FeatureReportByteLength { get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDMaxFeatureReportSizeKey ) + 1; } }
		public int OutputReportByteLength { get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDMaxOutputReportSizeKey ) + 1; } }
		public int InputReportByteLength { get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDMaxInputReportSizeKey ) + 1; } }

		public int Usage { get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDDeviceUsageKey ); } }
		public int UsagePage { get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDDeviceUsagePageKey ); } }

		// not part of interface:
		/// <summary>
		/// Note that this returns something a little different than Windows version, just for now will be ignored...
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return string.Format( "{0:x4}:{1:x4} ({2} {3})", VendorId, ProductId, GetManufacturerName(), GetProductName() );
		}

	}
}
