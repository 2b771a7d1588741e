/*
 * Event data for a package write on a device. One type reports success and carries the package
 * name and an off-schedule flag; the other reports failure and carries a message. Both expose the
 * PackageResult and a numeric event type id.
 */
using System;


namespace Atlas.PalEngine
{
    public class PackageWrittenEventArgs : EventArgs
    {
        private readonly string _deviceId;
        private readonly string _packageId;
        private readonly PackageResult _packageData;
        private readonly bool _offSchedule;


        /// <summary>
        /// Always 5 for a written package.
        /// </summary>
        public int EventTypeId { get { return 5; } }

        internal PackageWrittenEventArgs(string deviceId, string packageId, bool offSchedule, PackageResult packageData)
        {
            _deviceId = deviceId;
            _packageId = packageId;
            _packageData = packageData;
            _offSchedule = offSchedule;
        }

        public string DeviceId { get { return _deviceId; } }
        /// <summary>
        /// Returns the packageId passed to the constructor.
        /// </summary>
        public string PackageName { get { return _packageId; } }
        public bool OffSchedule { get { return _offSchedule; } }
        public PackageResult PackageData { get { return _packageData; } }
    }


    public class PackageNotWrittenEventArgs : EventArgs
    {
        private readonly string _deviceId;
        private readonly string _message;
        private readonly PackageResult _packageData;
        private int _eventTypeId;


        public int EventTypeId { get { return _eventTypeId; } }


        internal PackageNotWrittenEventArgs(string deviceId, string message, PackageResult packageData)
        {
            _deviceId = deviceId;
            _message = message;
            _packageData = packageData;
            // packageData must not be null, or this throws. The id is 7 when Validations holds at
            // least one entry and 6 otherwise, so a null or empty array gives 6.
            _eventTypeId = (packageData.Validations != null &&
                            packageData.Validations.Length != 0)
                            ? 7
                            : 6;
        }

        public string DeviceId { get { return _deviceId; } }
        public string Message { get { return _message; } }
        public PackageResult PackageData { get { return _packageData; } }
    }
}
