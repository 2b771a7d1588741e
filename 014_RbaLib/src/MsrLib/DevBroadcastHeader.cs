using System;

namespace MsrLib
{
    /// <summary>
    /// Represents the DEV_BROADCAST_HDR structure.
    /// </summary>
    public class DevBroadcastHeader
    {
        /// <summary>
        /// Base for all WM_DEVICECHANGE records; subtypes add fields decoded from the same native
        /// data.
        /// </summary>
        private DevBroadcastType _type;
        private byte[] _rawData;

        /// <summary>
        /// Constructor
        /// </summary>
        public DevBroadcastHeader(DevBroadcastType type, byte[] rawData)
        {
            _type = type;
            // The array is stored by reference, not copied; it is null for objects built in
            // managed code.
            _rawData = rawData;
        }

        /// <summary>
        /// Gets or sets the raw data associated with the message.
        /// </summary>
        public byte[] RawData
        {
            get { return _rawData; }
            set { _rawData = value; }
        }

        /// <summary>
        /// Gets or sets the device type.
        /// </summary>
        public DevBroadcastType Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
