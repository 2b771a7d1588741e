using System;

namespace Atlas.PalEngine
{
    public abstract class PalPackageDatBase
    {
        public string                 PackageLocation;
        public string                 Hash;
        public string                 HashAlgorithm;
        public string                 Name;
        public string                 Description;
        public string                 Variant;
        public string                 Type;

        // Timeout is now parsed in seconds (TIMEOUT: manifest command)
        // Execution timeout in milliseconds
        public int Timeout;
        public PalPackageVersion Version;
        public bool UseSchedule;

        protected PalPackageDatBase ()
        {
        }
    }

    public class PalPackageDat<T> : PalPackageDatBase
        where T : CommandBase
    {
        // Array of command objects (different for the manifest/commands file and the verify file)
        public T[] Commands;
    }
}
