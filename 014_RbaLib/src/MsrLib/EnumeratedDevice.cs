using System;

namespace MsrLib {
	/// <summary>
	/// Wraps one way of reaching a reader found during enumeration. It pairs the properties that
	/// describe it with the transport object that opens it.
	/// </summary>
	public class EnumeratedDevice : IDisposable {
		private MsrDeviceProperties		_deviceProperties;
		protected object				_deviceObject;
        /// <summary>
        /// Once set, the device object belongs to whoever called OpenDevice, so Dispose no longer
        /// destroys it.
        /// </summary>
        private bool                    _opened; // True if the device was opened (with .OpenDevice)

		public EnumeratedDevice(MsrDeviceProperties props, object devobj) {
			if (props == null) {
				throw new ArgumentNullException("props");
			}
			this._deviceProperties = props;
			this._deviceObject = devobj;
		}

		public string DevicePath {
			get { return _deviceProperties.DevicePath; }
		}

		public MsrDeviceProperties Properties {
			get { return _deviceProperties; }
		}

        /// <summary>
        /// Hands out the same wrapped object, not a new one. The flag is set in finally so
        /// ownership passes even when the object is null.
        /// </summary>
        public object OpenDevice() {
            try {
                return _deviceObject;
            } finally {
                _opened = true;
            }
		}

		/// <summary>
		/// Fetch the object type that this EnumeratedDevice wraps;
		/// don't assume it's one thing; it could be a HidDevice
		/// or a SerialPort or a ... whatever.
		/// </summary>
		/// <remarks>
		/// If the device object has already been opened (see <see cref="OpenDevice"/>),
		/// we don't know what it is.
		/// </remarks>
		public object DeviceObject {
			get { return _deviceObject; }
		}

		/// <summary>
		/// Only an object that was never opened is destroyed here. After OpenDevice the caller owns
		/// it and must release it.
		/// </summary>
		public void Dispose() {
            if (!_opened) {
                MsrLibKernelImpl.DestroyIfDisposable(_deviceObject);
            }
		}

		/// <summary>
		/// Fetch the name of the type of device object described
		/// by this enum item.
		/// </summary>
		/// <remarks><para>This method can be overridden by derived types to
		/// lie and pretend that they are some other type.</para>
		/// </remarks>
		public virtual string GetTypeName() {
			// With no device object, falls back to this wrapper's own type name, so derived types
			// still print something meaningful.
			if (_deviceObject != null) {
				return _deviceObject.GetType().Name;
			}
			return this.GetType().Name;
		}

		public override string ToString() {
			// Shows the device object if there is one, and otherwise the path. For example,
			// "HidDevice(path)" could come out as "EnumeratedDevice(path)".
			return string.Format("{0}({1})", GetTypeName(), DeviceObject ?? DevicePath);
		}
	}
}
