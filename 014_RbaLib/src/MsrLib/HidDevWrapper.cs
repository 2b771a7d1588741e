/*
 * Adapts a HidDevice to the IHidDevice interface, forwarding reads, writes, feature reports and
 * identity queries to the wrapped device. Consumers' DeviceRemoved handlers are collected in
 * _removed: the wrapper subscribes to the device's own removal event when the first handler
 * arrives and unsubscribes when the last one leaves, then re-raises removals with itself as
 * sender. Read failures carrying the not-connected HRESULT are passed to the device's removal
 * handling and reported as zero bytes read. Dispose sets a flag that the synchronous read and
 * write paths check first.
 */
using System;

using USB.HID;
using System.Runtime.InteropServices;
using MsrLib.IoKit;

namespace MsrLib
{
	class HidDevWrapper : IHidDevice
	{
		private HidDevice _dev;
		/// <summary>
		/// Set only by Dispose; only ReadInputReport and WriteOutputReport check it, and the other
		/// members keep forwarding to _dev.
		/// </summary>
		private bool _disposed = false;
		/// <summary>
		/// Combined consumer handlers. The wrapper subscribes to _dev.DeviceRemoved when this goes
		/// from null to non-null and unsubscribes when it returns to null. Both changes happen
		/// under lock(this).
		/// </summary>
		private EventHandler _removed;

		public HidDevice DeviceObject { get { return _dev; } }

		private delegate int IntReturner();

		public HidDevWrapper(HidDevice dev)
		{
			if (dev == null)
				throw new ArgumentNullException("_dev");
			_dev = dev;
		}

		public void Dispose()
		{
			this._disposed = true;
			this._dev.Dispose();
		}

		private void OnDeviceRemoved(HidDevice sender, EventArgs e)
		{
			// Copied to a local so that a concurrent unsubscribe between the null check and the
			// call cannot leave a null delegate to invoke.
			EventHandler cb = this._removed;
			if (cb != null)
			{
				cb(this, e);
			}
		}

		private void AddDeviceRemovedHandler(EventHandler eh)
		{
			lock (this)
			{
				// First subscriber: store it and hook the underlying event once, so later
				// subscribers are only combined in.
				if (this._removed == null)
				{
					this._removed = eh;
					this._dev.DeviceRemoved += new HidDeviceRemovedHandler(this.OnDeviceRemoved);
					return;
				}
				this._removed += eh;
			}
		}

		private void RemoveDeviceRemovedHandler(EventHandler eh)
		{
			lock (this)
			{
				if (this._removed == null)
				{
					return;
				}
				this._removed -= eh;
				// The last handler was removed, so stop listening to the device.
				if (this._removed == null)
				{
					_dev.DeviceRemoved -= OnDeviceRemoved;
				}
			}
		}

		public event EventHandler DeviceRemoved
		{
			add
			{
				AddDeviceRemovedHandler(value);
			}
			remove
			{
				RemoveDeviceRemovedHandler(value);
			}
		}

		public USB.HID.HidDevCapabilities Capabilities { get { return this._dev.Capabilities; } }

		public int ReadInputReport(byte[] buffer, int offset, int count)
		{
			if (_disposed)
				throw new ObjectDisposedException("dev");
			try
			{
				return _dev.ReadInput(buffer, offset, count);
			}
			catch (System.IO.IOException e)
			{
				const int ERROR_DEVICE_NOT_CONNECTED = unchecked((int)0x8007048F);
				// GetHRForException yields the HRESULT carried by the IOException. Any other I/O
				// error is rethrown unchanged.
				if (Marshal.GetHRForException(e) == ERROR_DEVICE_NOT_CONNECTED)
				{
					// Reading from a device that is no longer connected fails with
					// ERROR_DEVICE_NOT_CONNECTED. Treat this as a device removal
					// and stop all the work.
					_dev.OnDeviceRemoved();
					return 0;
				}
				throw;
			}
		}

		/// <summary>
		/// Pairs with EndReadInputReport, which turns disposal and disconnection errors into a
		/// result of 0.
		/// </summary>
		public IAsyncResult BeginReadInputReport(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return _dev.BeginRead(buffer, offset, count, callback, state);
		}

		public int EndReadInputReport(IAsyncResult asyncResult)
		{
			try
			{
				// Callers see 0 both for a disposed device and for a disconnected one.
				return _dev.EndRead(asyncResult);
			}
			catch (ObjectDisposedException)
			{
				// The device was removed while we were waiting.  Act as if zero bytes were read
				return 0;
			}
			catch (System.IO.IOException e)
			{
				const int ERROR_DEVICE_NOT_CONNECTED = unchecked((int)0x8007048F);
				if (Marshal.GetHRForException(e) == ERROR_DEVICE_NOT_CONNECTED)
				{
					// Reading from a device that is no longer connected fails with
					// ERROR_DEVICE_NOT_CONNECTED. Treat this as a device removal
					// and stop all the work.
					_dev.OnDeviceRemoved();
					return 0;
				}
				throw;
			}
		}

		public void WriteOutputReport(byte[] data, int offset, int count)
		{
			if (_disposed)
				throw new ObjectDisposedException("dev");
			_dev.WriteOutput(data, offset, count);
		}

		public string DevicePath { get { return _dev.Path; } }

		public string GetManufacturerName()
		{
			return _dev.GetManufacturerName();
		}

		public string GetProductName()
		{
			return _dev.GetProductName();
		}

		public string GetSerialNumber()
		{
			return _dev.GetSerialNumber();
		}

		public int VendorId
		{
			get { return _dev.VendorAndProduct.VendorId; }
		}

		public int ProductId
		{
			get { return _dev.VendorAndProduct.ProductId; }
		}

		public int Revision
		{
			get { return _dev.VendorAndProduct.Revision; }
		}

		public int FeatureReportByteLength
		{
			get { return Capabilities.FeatureReportByteLength; }
		}

		public int OutputReportByteLength
		{
			get { return Capabilities.OutputReportByteLength; }
		}

		public int InputReportByteLength
		{
			get { return Capabilities.InputReportByteLength; }
		}

		public int Usage
		{
			get { return Capabilities.Usage; }
		}

		public int UsagePage
		{
			get { return Capabilities.UsagePage; }
		}

		public bool GetFeatureReport(byte[] buffer, out int nRead)
		{
			return _dev.GetFeatureReport(buffer, out nRead);
		}
		public bool SetFeatureReport(byte[] buffer)
		{
			return _dev.SetFeatureReport(buffer);
		}

		/// <summary>
		/// Sizes the buffer to FeatureReportByteLength with the report ID in byte 0, and returns
		/// null if the read fails. nRead is incremented to count the ID byte. For example, with
		/// length 9 and nRead 5, the first 6 bytes are copied into a new array. When nRead+1 equals
		/// the length, the buffer itself is returned.
		/// </summary>
		public byte[] GetFeatureReport(byte reportId)
		{
			byte[] buffer = new byte[FeatureReportByteLength];
			buffer[0] = reportId;
			int nRead;
			if (!GetFeatureReport(buffer, out nRead))
				return null;
			nRead++;
			if (nRead == buffer.Length)
				return buffer;
			byte[] result = new byte[nRead];
			Array.Copy(buffer, result, nRead);
			return result;
		}

		public void FlushQueue()
		{
			_dev.FlushQueue();
		}

		/// <summary>
		/// The wrapper already holds an open device, so opening returns the same instance.
		/// </summary>
		public IHidDevice Open()
		{
			return this;
		}

		public override string ToString()
		{
			// Vendor and product IDs are printed as four lowercase hex digits, e.g. 2816 becomes
			// "0b00".
			return string.Format("{0:x4}:{1:x4} ({2} {3})", this.VendorId, this.ProductId, this.GetManufacturerName(), this.GetProductName());
		}
	}
}
