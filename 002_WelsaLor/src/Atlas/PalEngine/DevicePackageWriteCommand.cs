/*
 * Carries the location of a device package to write; its CommandClass is always
 * DevicePackageWrite.
 */
namespace Atlas.PalEngine
{
    public class DevicePackageWriteCommand : ManifestCommandBase
    {
        private string _fileSource;


        public override CommandClass CommandClass { get { return CommandClass.DevicePackageWrite; } }
        public string PackageLocation { get { return _fileSource; } set { _fileSource = value; } }
    }
}
