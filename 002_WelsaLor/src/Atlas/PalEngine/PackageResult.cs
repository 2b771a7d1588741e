/*
 * Read-only record of one package outcome: file name, hash and algorithm, and package name, plus
 * the variant, version and validation state copied from a PalPackageDbInfo, and any validation
 * results. It is what both package event args carry.
 */
namespace Atlas.PalEngine
{
   public class PackageResult
    {
        private string _fileName;
        private string _hash;
        private string _hashAlgorithm;

        private string _packageName;
        private string _variant;
        private string _version;
        private bool? _isValid;

        private ValidationResult[] _validations;

        /// <summary>
        /// Fixed at 1 for every instance.
        /// </summary>
        public int EventDataType { get { return 1; } }
        public string FileName { get { return _fileName; } }
        public string Hash { get { return _hash; } }
        public string HashAlgorithm { get { return _hashAlgorithm; } }
        public string PackageName { get { return _packageName; } }
        public string Variant { get { return _variant; } }
        public string Version { get { return _version; } }
        public bool? IsValid { get { return _isValid; } }
        public ValidationResult[] Validations { get { return _validations; } }
        internal PackageResult(string fileName, string packageName, string hash, string hashAlgorithm,
            PalPackageDbInfo dbInfo, ValidationResult[] validationResults)
        {
            _fileName = fileName;
            _hash = hash;
            _hashAlgorithm = hashAlgorithm;
            _packageName = packageName;
            _variant = dbInfo.Variant;
            // dbInfo must not be null; the version is kept only in its string form.
            _version = dbInfo.Version.ToString();
            // Stays null when the database record holds no validation state.
            _isValid = dbInfo.Validated;
            // The array reference is stored as given; PackageNotWrittenEventArgs picks its event
            // type from whether it is empty.
            _validations = validationResults;
        }
    }
}
