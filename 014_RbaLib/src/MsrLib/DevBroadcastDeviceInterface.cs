using System;
using System.Runtime.InteropServices;

namespace MsrLib
{
    /// <summary>
    /// Represents the DEV_BROADCAST_DEVICEINTERFACE structure.
    /// </summary>
    internal class DevBroadcastDeviceInterface : DevBroadcastHeader
    {
        /// <summary>
        /// Holds the interface class GUID and the device path name from a
        /// DEV_BROADCAST_DEVICEINTERFACE record.
        /// </summary>
        private Guid _classGuid;
        private string _name;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DevBroadcastDeviceInterface() : base(DevBroadcastType.DeviceInterface, null) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="classGuid">Guid of the device.</param>
        /// <param name="name">Name of the device.</param>
        public DevBroadcastDeviceInterface(Guid classGuid, string name)
            : this(DevBroadcastType.DeviceInterface, null, classGuid, name) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DevBroadcastDeviceInterface(DevBroadcastType type, byte[] rawData,
            Guid classGuid, string name)
            : base(type, rawData)
        {
            // When the object comes from native data, both values are already parsed; rawData
            // keeps the original bytes.
            _classGuid = classGuid;
            _name = name;
        }

        /// <summary>
        /// Gets or sets the device's Guid.
        /// </summary>
        public Guid ClassGuid
        {
            get { return _classGuid; }
            set { _classGuid = value; }
        }

        /// <summary>
        /// Gets or sets the name of the port.
        /// </summary>
        public string Name
        {
            // The marshaler writes this out as a NUL-terminated UTF-16 string and reads it back to
            // the first NUL.
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Overridden. Returns the class values as a formatted string.
        /// </summary>
        /// <returns>A string containing class values.</returns>
        public override string ToString()
        {
            return string.Format("Type={0}, Guid={1}, Name={2}", Type, ClassGuid, Name);
        }
    }
}
