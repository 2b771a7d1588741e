using System;
using System.Collections;
using System.Collections.Generic;

namespace MsrLib {
	/// <summary>
	/// Return value from the EnumerateDevices method, contains the set of possible
	/// ways of opening the MSR device.
	/// </summary>
	/// <remarks><para>There may be more than one way of accessing the MSR; some readers
	/// (e.g. the ID TECH Shuttle RF and the OTI VP900) are both serial and USB capable, so
	/// on a system with such a device attached, EnumerateDevices may return a collection
	/// with six USB elements (one for each type of USB device) and two serial port elements.
	/// </para></remarks>
	public class EnumeratedDeviceCollection : IEnumerable<EnumeratedDevice>, IEnumerable, IDisposable {
		/// <summary>
		/// Can stay null when built with the empty constructor. Enumeration replaces null with an
		/// empty array, so callers never see null.
		/// </summary>
		protected EnumeratedDevice[]    _devices;

		public EnumeratedDeviceCollection() {
		}

		public EnumeratedDeviceCollection(params EnumeratedDevice[] devices) {
			this._devices = devices;
		}

		/// <summary>
		/// On first enumeration a null array becomes an empty one, so iterating an empty collection
		/// yields nothing instead of throwing.
		/// </summary>
		public virtual IEnumerator<EnumeratedDevice> GetEnumerator() {
			if (_devices == null) {
				_devices = new EnumeratedDevice[0];
			}
			return ((IEnumerable<EnumeratedDevice>)_devices).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return this.GetEnumerator();
		}

		/// <summary>
		/// Disposes every entry, including devices a caller may still be using from this
		/// collection.
		/// </summary>
		public virtual void Dispose() {
			MsrLibUtil.DisposeArray(_devices);
		}
	}
}
