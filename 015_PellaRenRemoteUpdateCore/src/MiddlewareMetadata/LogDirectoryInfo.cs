/*
 * Mutable holder for one log folder to collect: its root, its filename regex patterns and an
 * optional subfolder name.
 */
namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    public class LogDirectoryInfo
    {
        // Constructors
        public LogDirectoryInfo()
        { }

        // Properties
        public string LogDirectoryRoot { get; set; }
        public string[] LogFilePatterns { get; set; }
        public string CollectionSubfolderName { get; set; }
    }
}
