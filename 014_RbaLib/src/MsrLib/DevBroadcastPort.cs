using System;

namespace MsrLib
{
    /// <summary>
    /// Represents the DEV_BROADCAST_PORT structure.
    /// </summary>
    internal class DevBroadcastPort : DevBroadcastHeader
    {
        /// <summary>
        /// Built by DevBroadcastMarshaler from a native record, or by managed code for sending one.
        /// </summary>
        private string _name;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DevBroadcastPort() : base(DevBroadcastType.Port, null) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DevBroadcastPort(DevBroadcastType type, byte[] rawData, string name) : base(type, rawData)
        {
            // rawData holds the whole native record, including the name bytes.
            _name = name;
        }

        /// <summary>
        /// Gets or sets the name of the port.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Overridden. Returns the class values as a formatted string.
        /// </summary>
        /// <returns>A string containing class values.</returns>
        public override string ToString()
        {
            return string.Format("Type={0}, Name={1}", Type, Name);
        }
    }
}
