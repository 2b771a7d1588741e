/*
 * Plain data holders for the identifying properties of a device and for the location of a device
 * package.
 */
namespace Atlas.PalEngine
{
    public class PalDeviceProperties
    {
        public string FirmwareTypeCode;
        public string FirmwareVersion;
        public string DeviceId;
        public string DriverId;
        public string SegmentId;
        public string ProfileId;
    }


    public class PalDevicePackageCommand
    {
        public string Location;
    }
}
