/*
 * Read-only view over a MsrDeviceProperties instance; each property forwards to the wrapped object
 * when read, so values follow that object's current state rather than a copy taken at
 * construction.
 */
using System;

namespace MsrLib
{
    [Serializable]
    [Obsolete("Use MsrDeviceProperties instead")]
    public sealed class MsrDeviceIdentity
    {
        private MsrDeviceProperties _data;

        public MsrDeviceIdentity(MsrDeviceProperties parms)
        {
            _data = parms;
        }

        public string DevicePath { get { return _data.DevicePath; } }
        /// <summary>
        /// The USB identifiers are computed by calls on the wrapped object on each read, not stored
        /// here.
        /// </summary>
        public int VendorId { get { return _data.GetUsbVendorId(); } }
        public int ProductId { get { return _data.GetUsbProductId(); } }
        public int Revision { get { return _data.GetUsbRevision(); } }
        public string MfgName { get { return _data.UsbManufacturer; } }
        public string ProductName { get { return _data.UsbProduct; } }
        /// <summary>
        /// Only a null AppSerialNumber falls back to UsbSerialNumber; an empty one is returned as
        /// is.
        /// </summary>
        public string SerialNumber { get { return _data.AppSerialNumber ?? _data.UsbSerialNumber; } }
        public string SerialNumber2 { get { return _data.AppSerialNumber2; } }
        public string ConfigKey { get { return _data.ConfigKey; } }
    }
}
