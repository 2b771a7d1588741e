/*
 * Loads the IOKit framework once and supplies the HID property keys as Core Foundation strings.
 * The static constructor runs dlopen before any member is first used and keeps the result for
 * Handle. Each key property goes through CFSTR, which builds its CFString from a literal name on
 * the first read. Every later read hands back the same cached instance.
 */
using System;

namespace MsrLib.IoKit
{
    internal static class IoKitLibrary
    {
        #region Data Members

        /// <summary>
        /// Holds whatever dlopen returned; on a failed load that is IntPtr.Zero, and Handle passes
        /// it on unchanged.
        /// </summary>
        private static readonly IntPtr handle;

        #endregion

        //////////////////////////////////////////////////////////////////////

        // Static (de)initializer

        //////////////////////////////////////////////////////////////////////

        static IoKitLibrary()
        {
            // An explicit static constructor runs once, so the framework is opened a single time
            // no matter how many callers touch IoKitLibrary.
            handle = DylibUtil.dlopen("/System/Library/Frameworks/IOKit.framework/IOKit", 0);
        }

        //////////////////////////////////////////////////////////////////////

        // Static members

        //////////////////////////////////////////////////////////////////////

        public static IntPtr Handle
        {
            // Callers can pass this handle to dlsym, for example through DylibUtil.GetCFStringRef,
            // to look up symbols that this class does not cache.
            get { return handle; }
        }

        #region Public IOKit IOHIDFamily Symbols

        // These don't change across IOKit versions, so we can cache 'em..

        private static CFStringRef _kIOHIDCountryCodeKey;
        /// <summary>
        /// Every cache field starts null and is filled by the first read of its matching property;
        /// nothing in this class resets them.
        /// </summary>
        private static CFStringRef _kIOHIDDeviceKeyboardLanguageKey;
        private static CFStringRef _kIOHIDDeviceKeyboardStandardTypeKey;
        private static CFStringRef _kIOHIDDeviceUsageKey;
        private static CFStringRef _kIOHIDDeviceUsagePageKey;
        private static CFStringRef _kIOHIDDeviceUsagePairsKey;
        private static CFStringRef _kIOHIDLocationIDKey;
        private static CFStringRef _kIOHIDManufacturerKey;
        private static CFStringRef _kIOHIDMaxFeatureReportSizeKey;
        private static CFStringRef _kIOHIDMaxInputReportSizeKey;
        private static CFStringRef _kIOHIDMaxOutputReportSizeKey;
        private static CFStringRef _kIOHIDPrimaryUsageKey;
        private static CFStringRef _kIOHIDPrimaryUsagePageKey;
        private static CFStringRef _kIOHIDProductIDKey;
        private static CFStringRef _kIOHIDProductKey;
        private static CFStringRef _kIOHIDReportDescriptorKey;
        private static CFStringRef _kIOHIDReportIntervalKey;
        private static CFStringRef _kIOHIDResetKey;
        private static CFStringRef _kIOHIDSerialNumberKey;
        private static CFStringRef _kIOHIDStandardTypeKey;
        private static CFStringRef _kIOHIDTransportKey;
        private static CFStringRef _kIOHIDVendorIDKey;
        private static CFStringRef _kIOHIDVendorIDSourceKey;
        private static CFStringRef _kIOHIDVersionNumberKey;

        /// <summary>
        /// Taking the cache by ref lets one helper fill whichever field is passed. Worked case: the
        /// first read of kIOHIDVendorIDKey finds _kIOHIDVendorIDKey null, creates a CFString from
        /// "VendorID", stores it and returns it. Every later read returns that stored instance.
        /// </summary>
        private static CFStringRef CFSTR(ref CFStringRef cache, string name)
        {
            // The assignment inside the ?? is an expression, so the freshly created string is both
            // cached and returned in one step.
            return cache ?? (cache = CFStringRef.Create(name));
        }

        /// <summary>
        /// Each property below follows one pattern: its backing field and the literal key name are
        /// the only things that vary.
        /// </summary>
        public static CFStringRef kIOHIDCountryCodeKey
        {
            get { return CFSTR(ref _kIOHIDCountryCodeKey, "CountryCode"); }
        }

        public static CFStringRef kIOHIDDeviceKeyboardLanguageKey
        {
            get { return CFSTR(ref _kIOHIDDeviceKeyboardLanguageKey, "DeviceKeyboardLanguage"); }
        }

        public static CFStringRef kIOHIDDeviceKeyboardStandardTypeKey
        {
            get { return CFSTR(ref _kIOHIDDeviceKeyboardStandardTypeKey, "DeviceKeyboardStandardType"); }
        }

        public static CFStringRef kIOHIDDeviceUsageKey
        {
            get { return CFSTR(ref _kIOHIDDeviceUsageKey, "DeviceUsage"); }
        }

        public static CFStringRef kIOHIDDeviceUsagePageKey
        {
            get { return CFSTR(ref _kIOHIDDeviceUsagePageKey, "DeviceUsagePage"); }
        }

        public static CFStringRef kIOHIDDeviceUsagePairsKey
        {
            get { return CFSTR(ref _kIOHIDDeviceUsagePairsKey, "DeviceUsagePairs"); }
        }

        public static CFStringRef kIOHIDLocationIDKey
        {
            get { return CFSTR(ref _kIOHIDLocationIDKey, "LocationID"); }
        }

        public static CFStringRef kIOHIDManufacturerKey
        {
            get { return CFSTR(ref _kIOHIDManufacturerKey, "Manufacturer"); }
        }

        public static CFStringRef kIOHIDMaxFeatureReportSizeKey
        {
            get { return CFSTR(ref _kIOHIDMaxFeatureReportSizeKey, "MaxFeatureReportSize"); }
        }

        public static CFStringRef kIOHIDMaxInputReportSizeKey
        {
            get { return CFSTR(ref _kIOHIDMaxInputReportSizeKey, "MaxInputReportSize"); }
        }

        public static CFStringRef kIOHIDMaxOutputReportSizeKey
        {
            get { return CFSTR(ref _kIOHIDMaxOutputReportSizeKey, "MaxOutputReportSize"); }
        }

        public static CFStringRef kIOHIDPrimaryUsageKey
        {
            get { return CFSTR(ref _kIOHIDPrimaryUsageKey, "PrimaryUsage"); }
        }

        public static CFStringRef kIOHIDPrimaryUsagePageKey
        {
            get { return CFSTR(ref _kIOHIDPrimaryUsagePageKey, "PrimaryUsagePage"); }
        }

        /// <summary>
        /// ProductID and Product are distinct keys with distinct caches; passing the wrong field by
        /// ref would make one key return the other's string.
        /// </summary>
        public static CFStringRef kIOHIDProductIDKey
        {
            get { return CFSTR(ref _kIOHIDProductIDKey, "ProductID"); }
        }

        public static CFStringRef kIOHIDProductKey
        {
            get { return CFSTR(ref _kIOHIDProductKey, "Product"); }
        }

        public static CFStringRef kIOHIDReportDescriptorKey
        {
            get { return CFSTR(ref _kIOHIDReportDescriptorKey, "ReportDescriptor"); }
        }

        public static CFStringRef kIOHIDReportIntervalKey
        {
            get { return CFSTR(ref _kIOHIDReportIntervalKey, "ReportInterval"); }
        }

        /// <summary>
        /// Returns the CFString "Reset"; like the other keys, the name is built locally, and
        /// nothing here reads it from the IOKit handle.
        /// </summary>
        public static CFStringRef kIOHIDResetKey
        {
            get { return CFSTR(ref _kIOHIDResetKey, "Reset"); }
        }

        public static CFStringRef kIOHIDSerialNumberKey
        {
            get { return CFSTR(ref _kIOHIDSerialNumberKey, "SerialNumber"); }
        }

        public static CFStringRef kIOHIDStandardTypeKey
        {
            get { return CFSTR(ref _kIOHIDStandardTypeKey, "StandardType"); }
        }

        public static CFStringRef kIOHIDTransportKey
        {
            get { return CFSTR(ref _kIOHIDTransportKey, "Transport"); }
        }

        /// <summary>
        /// VendorID and VendorIDSource likewise each keep their own field, so both can be cached at
        /// once.
        /// </summary>
        public static CFStringRef kIOHIDVendorIDKey
        {
            get { return CFSTR(ref _kIOHIDVendorIDKey, "VendorID"); }
        }

        public static CFStringRef kIOHIDVendorIDSourceKey
        {
            get { return CFSTR(ref _kIOHIDVendorIDSourceKey, "VendorIDSource"); }
        }

        public static CFStringRef kIOHIDVersionNumberKey
        {
            // This is the last key; adding another means a new static field plus a property that
            // passes that field to CFSTR.
            get { return CFSTR(ref _kIOHIDVersionNumberKey, "VersionNumber"); }
        }

        #endregion
    }
}
