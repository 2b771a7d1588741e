namespace MsrLib
{
    using MsrLib.Logging;
    #region MsrDeviceCreateParams

    /// <summary>
    /// Contains the information that will be used to create a new device instance.
    /// </summary>
    public sealed class MsrDeviceCreateParams
    {
        private EnumeratedDevice _dev;
        private IMsrLogger _logger;
        private bool _isNewlyAttached;
        private MsrLibKernelImpl _kernel;

        /// <summary>
        /// The kernel that the new device instance will belong to. This class itself never reads
        /// it.
        /// </summary>
        public MsrLibKernelImpl Kernel { get { return _kernel; } set { _kernel = value; } }

        /// <summary>
        /// An opaque object which represents the physical device instance. The concrete type is device-specific, but always publicly documented.
        /// </summary>
        public EnumeratedDevice DeviceInfo { get { return _dev; } set { _dev = value; } }

        /// <summary>
        /// The platform-specific, mostly-opaque device identifier.
        /// </summary>
        public string DevicePath { get { return DeviceInfo.DevicePath; } }

        /// <summary>
        /// Returns an opaque object which represents the physical device instance. The concrete type is device-specific, but always publicly documented.
        /// </summary>
        public object Device { get { return _dev.DeviceObject; } }

        /// <summary>
        /// A table of identifiers and properties describing the device.
        /// </summary>
        public MsrDeviceProperties DeviceProperties { get { return _dev.Properties; } }

        /// <summary>
        /// The logging sink to be attached to the new device instance.
        /// </summary>
        public IMsrLogger Logger { get { return _logger; } set { _logger = value; } }

        /// <summary>
        /// Whether we're attaching to a previously connected (removed) device.
        /// </summary>
        public bool IsNewlyAttached { get { return _isNewlyAttached; } set { _isNewlyAttached = value; } }
    }
    #endregion
}
