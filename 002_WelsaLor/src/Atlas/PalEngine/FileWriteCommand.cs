/*
 * Describes one file to deliver to a device: where it is fetched from, the name it gets on the
 * device, and whether to unpack it, plus version and firmware flags. CommandClass is always
 * FileWrite.
 */
namespace Atlas.PalEngine
{
    public class FileWriteCommand : ManifestCommandBase
    {
        private bool _unpack;
        private string _fileSource;
        private string _localName;
        private string _newVersion;
        private bool _isFirmware;


        public override CommandClass CommandClass { get { return CommandClass.FileWrite; } }
        public string NewVersion { get { return _newVersion; } set { _newVersion = value; } }
        public bool IsFirmware { get { return _isFirmware; } set { _isFirmware = value; } }
        public bool UnpackRequired { get { return _unpack; } set { _unpack = value; } }
        public string FileLocation { get { return _fileSource; } set { _fileSource = value; } }
        /// <summary>
        /// The parser fills this from the third argument, or from the last path segment of
        /// FileLocation when there is none.
        /// </summary>
        public string LocalName { get { return _localName; } set { _localName = value; } }


        public override string ToString() { return "file"; }
    }
}
