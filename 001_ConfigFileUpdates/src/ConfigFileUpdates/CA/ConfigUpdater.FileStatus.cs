namespace ConfigFileUpdates.CA
{
    /// <summary>
    /// Snapshot of paths and existence flags for one file; it goes stale once files are created,
    /// which is why Execute reads it again.
    /// </summary>
    public sealed class FileStatus
    {
        public FileStatus(
            string sourcePath,
            string destinationPath,
            string defaultTransformPath,
            bool sourceExists,
            bool destinationExists,
            bool defaultTransformExists)
        {
            SourcePath = sourcePath.ThrowIfNull();
            TargetPath = destinationPath.ThrowIfNull();
            DefaultTransformPath = defaultTransformPath.ThrowIfNull();
            SourceExists = sourceExists;
            TargetExists = destinationExists;
            DefaultTransformExists = defaultTransformExists;
        }

        /// <summary>
        /// Gets the source file path.
        /// </summary>
        public string SourcePath { get; }

        /// <summary>
        /// Gets the target file path.
        /// </summary>
        public string TargetPath { get; }

        /// <summary>
        /// Gets the default transform file path.
        /// </summary>
        public string DefaultTransformPath { get; }

        /// <summary>
        /// Gets a value indicating whether the source file exists.
        /// </summary>
        public bool SourceExists { get; }

        /// <summary>
        /// Gets a value indicating whether the target file exists.
        /// </summary>
        public bool TargetExists { get; }

        /// <summary>
        /// Gets a value indicating whether the default transform file exists.
        /// </summary>
        public bool DefaultTransformExists { get; }
    }
}
