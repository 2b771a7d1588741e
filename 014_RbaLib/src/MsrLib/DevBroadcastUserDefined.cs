using System;

namespace MsrLib
{
    /// <summary>
    /// Represents the DEV_BROADCAST_USERDEFINED structure.
    /// </summary>
    internal class DevBroadcastUserDefined : DevBroadcastHeader
    {
        /// <summary>
        /// Same layout as the port record, a header followed by a wide-string name.
        /// </summary>
        private string _name;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DevBroadcastUserDefined() : base(DevBroadcastType.UserDefined, null) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DevBroadcastUserDefined(DevBroadcastType type, byte[] rawData, string name)
            : base(type, rawData)
        {
            // The name is also present inside rawData when this object comes from a native record.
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
