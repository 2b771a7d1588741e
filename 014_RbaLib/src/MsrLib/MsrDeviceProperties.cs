using MsrLib.IoKit;
namespace MsrLib
{
    using MsrLib.Util;
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Globalization;

    #region MsrDeviceProperties

    /// <summary>
    /// A map of device properties to strings describing these properties.
    /// </summary>
    /// <remarks>
    /// MsrDeviceProperties values are case insensitive, as derived from NameValueCollection.
    /// </remarks>
    public class MsrDeviceProperties : NameValueCollection
    {
        /// <summary>
        /// Public ctor - creates a device properties instance with no values.
        /// Values may be obtained via GetEnumerator(),
        /// and retrieved by key, using the indexer.
        /// </summary>
        public MsrDeviceProperties() : base() {}

        /// <summary>
        /// Lookup order is an explicit ConfigKey, then AppSerialNumber, then UsbSerialNumber. If
        /// all three are missing, the result is null.
        /// </summary>
        internal string ConfigKey { get { return this["ConfigKey"] ?? AppSerialNumber ?? UsbSerialNumber; } set { this["ConfigKey"] = value; } }

        /// <summary>
        /// Usb vendor ID of the device.
        /// </summary>
        public string UsbVid { get { return this["UsbVid"]; } set { this["UsbVid"] = value; } }

        /// <summary>
        /// Usb Product ID of the device.
        /// </summary>
        public string UsbPid { get { return this["UsbPid"]; } set { this["UsbPid"] = value; } }

        /// <summary>
        /// Usb Rev of the device.
        /// </summary>
        public string UsbRev { get { return this["UsbRev"]; } set { this["UsbRev"] = value; } }

        /// <summary>
        /// Manufacturer name as presented by the USB specifications.
        /// </summary>
        public string UsbManufacturer { get { return this["UsbManufacturer"]; } set { this["UsbManufacturer"] = value; } }

        /// <summary>
        /// Serial number string as presented through the USB specifications.
        /// </summary>
        public string UsbSerialNumber { get { return this["UsbSerialNumber"]; } set { this["UsbSerialNumber"] = value; } }

        /// <summary>
        /// Physical descriptor of the device, as defined by USB.
        /// </summary>
        public string UsbPhysicalDescriptor { get { return this["UsbPhysicalDescriptor"]; } set { this["UsbPhysicalDescriptor"] = value; } }

        /// <summary>
        /// Product string as defined by USB.
        /// </summary>
        public string UsbProduct { get { return this["UsbProduct"]; } set { this["UsbProduct"] = value; } }

        /// <summary>
        /// The device driver for this USB device.
        /// </summary>
        public string Driver { get { return this["Driver"]; } set { this["Driver"] = value; } }

        /// <summary>
        /// The path where the device physically is.  This is a unique string that can be used for creating 
        /// an MsrDeviceCreateParams instance.
        /// </summary>
        public string DevicePath { get { return this["DevicePath"]; } set { this["DevicePath"] = value; } }

        /// <summary>
        /// The serial number of the device.  This can be from the USB PDF or queried directly from the
        /// device in an encrypted form.
        /// </summary>
        public string AppSerialNumber { get { return this["AppSerialNumber"]; } set { this["AppSerialNumber"] = value; } }

        /// <summary>
        /// Only set to a non-null value when the AppSerialNumber is a truncated value due to configuration not
        /// having been injected on the device yet.
        /// </summary>
        public string AppSerialNumber2
        {
            get { return this["AppSerialNumber2"]; }
            set { this["AppSerialNumber2"] = value; }
        }

        /// <summary>
        /// The manufacturing name of the device.  This can be from the USB PDF or queried directly from
        /// the device in an encrypted form.
        /// </summary>
        public string AppManufacturer { get { return this["AppManufacturer"]; } set { this["AppManufacturer"] = value; } }

        /// <summary>
        /// The product name of the device.  This can be from the USB PDF or queried directly from the device 
        /// in an encrypted form.
        /// </summary>
        public string AppProduct { get { return this["AppProduct"]; } set { this["AppProduct"] = value; } }

        /// <summary>
        /// The type code of the firmware version in use in this device.  This can be from the USB PDF or queried 
        /// directly from the device.
        /// </summary>
        public string FirmwareTypeCode
        {
            // A missing value reads as "not-available", never null.
            get { return this["FirmwareTypeCode"] ?? "not-available"; }
            set { this["FirmwareTypeCode"] = value; }
        }

        /// <summary>
        /// The version of the firmware in use in this device.  This can be from the USB PDF or queried directly from
        /// the device.
        /// </summary>
        public string FirmwareVersion
        {
            get { return this["FirmwareVersion"] ?? "not-available"; }
            set { this["FirmwareVersion"] = value; }
        }

        /// <summary>
        /// The segment ID of the device.  Only returned by a live device.
        /// </summary>
        public string SegmentId { get { return this["SegmentId"]; } set { this["SegmentId"] = (value == "") ? null : value; } }

        /// <summary>
        /// The Profile ID of the device.  Only returned by a live device.
        /// </summary>
        public string ProfileId { get { return this["ProfileId"]; } set { this["ProfileId"] = (value == "") ? null : value; } }

        /// <summary>
        /// The transport mechanism used to communicate between the device and host.
        /// </summary>
        public MsrDeviceTransport Transport
        {
            // A missing key parses as Unspecified. A stored text that is not a member name makes
            // Enum.Parse throw.
            get { return (MsrDeviceTransport)Enum.Parse(typeof(MsrDeviceTransport), this["Transport"] ?? MsrDeviceTransport.Unspecified.ToString()); }
            set { this["Transport"] = value.ToString(); }
        }

        /// <summary>
        /// The FREEWAY Security Device Serial Number of the device, in full, without truncation.
        /// For example, in the case of a Walter 4.0, this will be 97100023770001, while the App Serial Number
        /// will by injected with only 3770001.
        /// This property is never interpreted by MsrLib, but may be useful for key management purposes by
        /// the host application.
        /// </summary>
        public string FullHardwareSerialNumber { get { return this["FullHardwareSerialNumber"]; } set { this["FullHardwareSerialNumber"] = (!string.IsNullOrEmpty(value)) ? value : null; } }

        void Populate(IUsbDeviceInfo usbdev)
        {
            // Written as 4 lowercase hex digits, for example 0x0801 becomes "0801". This matches
            // what DecodeUsbValue expects.
            UsbVid = usbdev.VendorId.ToString("x4");
            UsbPid = usbdev.ProductId.ToString("x4");
        }

        internal void Populate(IHidDeviceCommon device)
        {
            Populate((IUsbDeviceInfo)device);
            UsbRev = device.Revision.ToString("x4");
            UsbManufacturer = device.GetManufacturerName();
            UsbProduct = device.GetProductName();
            UsbSerialNumber = device.GetSerialNumber();
        }

        /// <summary>
        /// A helper method to simplify retrieving the first value set for the given key. (Base class returns an ArrayList of values.)
        /// </summary>
        /// <param name="key">The key to be tested.</param>
        /// <returns>The first value set for the key, null if the array does not exist for the given key, or the key is invalid.</returns>
        public string GetFirst(string key)
        {
            // BaseGet returns every value added under the key. Only the first one is used here.
            ArrayList list = (ArrayList)BaseGet(key);
            if (list == null || list.Count == 0)
            {
                return null;
            }
            return (string)list[0];
        }

        static int DecodeUsbValue(string s)
        {
            // Only exactly 4 hex digits are accepted. For example "0801" gives 2049, while "801"
            // or "x801" gives -1.
            if (s == null || s.Length != 4)
            {
                return -1;
            }
            int val;
            if (!int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val))
            {
                return -1;
            }
            return val;
        }


        /// <summary>
        /// Retrieves the value for this device for USB Vendor ID.
        /// </summary>
        /// <returns>The value, or negative one if not set or invalid.</returns>
        public int GetUsbVendorId()
        {
            return DecodeUsbValue(UsbVid);
        }

        /// <summary>
        /// Retrieves the value for this device for USB Product ID.
        /// </summary>
        /// <returns>The value, or negative one if not set or invalid.</returns>
        public int GetUsbProductId()
        {
            return DecodeUsbValue(UsbPid);
        }

        /// <summary>
        /// Retrieves the value for this device for USB Revision.
        /// </summary>
        /// <returns>The value, or negative one if not set or invalid.</returns>
        public int GetUsbRevision()
        {
            return DecodeUsbValue(UsbRev);
        }
        /// <summary>
        /// A derived method to only set non-null / non-empty values in device properties.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value of the property.</param>
        public override void Add(string name, string value)
        {
            // Null and empty values are skipped entirely. The indexer setters do not go through
            // Add.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            base.Add(name, value);
        }

        #region KnownKeys

        /// <summary>
        /// Defines all keys that may be used with the MsrDeviceProperties class.
        /// </summary>
        public static class KnownKeys
        {
            /// <summary>
            /// UsbVid
            /// </summary>
            public const string UsbVid = "UsbVid";

            /// <summary>
            /// UsbPid
            /// </summary>
            public const string UsbPid = "UsbPid";

            /// <summary>
            /// UsbRev
            /// </summary>
            public const string UsbRev = "UsbRev";

            /// <summary>
            /// UsbManufacturer
            /// </summary>
            public const string UsbManufacturer = "UsbManufacturer";

            /// <summary>
            /// UsbSerialNumber
            /// </summary>
            public const string UsbSerialNumber = "UsbSerialNumber";

            /// <summary>
            /// UsbPhysicalDescriptor
            /// </summary>
            public const string UsbPhysicalDescriptor = "UsbPhysicalDescriptor";

            /// <summary>
            /// UsbProduct
            /// </summary>
            public const string UsbProduct = "UsbProduct";

            /// <summary>
            /// Driver
            /// </summary>
            public const string Driver = "Driver";

            /// <summary>
            /// DevicePath
            /// </summary>
            public const string DevicePath = "DevicePath";

            /// <summary>
            /// AppSerialNumber
            /// </summary>
            public const string AppSerialNumber = "AppSerialNumber";

            /// <summary>
            /// AppSerialNumber2
            /// </summary>
            public const string AppSerialNumber2 = "AppSerialNumber2";

            /// <summary>
            /// AppManufacturer
            /// </summary>
            public const string AppManufacturer = "AppManufacturer";

            /// <summary>
            /// AppProduct
            /// </summary>
            public const string AppProduct = "AppProduct";

            /// <summary>
            /// FirmwareTypeCode
            /// </summary>
            public const string FirmwareTypeCode = "FirmwareTypeCode";

            /// <summary>
            /// FirmwareVersion
            /// </summary>
            public const string FirmwareVersion = "FirmwareVersion";

            /// <summary>
            /// SegmentId
            /// </summary>
            public const string SegmentId = "SegmentId";

            /// <summary>
            /// Transport
            /// </summary>
            public const string Transport = "Transport";

            /// <summary>
            /// FullHardwareSerialNumber
            /// </summary>
            public const string FullHardwareSerialNumber = "FullHardwareSerialNumber";

            /// <summary>
            /// ProfileId
            /// </summary>
            public const string ProfileId = "ProfileId";
        }

        #endregion
    }
    #endregion
}
