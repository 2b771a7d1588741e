using System;
using System.IO;

namespace Atlas.PalEngine
{
    /// <summary>
    /// A SimplePackageContentReader implements package content using the local
    /// file system.  The "package" is merely one or more directories containing
    /// ordinary files.
    /// </summary>
    public sealed class SimplePackageContentReader : IPalPackageContentReader
    {
        /// <summary>
        /// Holds no resources; streams returned by ReadFile belong to the caller.
        /// </summary>
        void IDisposable.Dispose ()
        {
        }

        private readonly string _baseDirectory;
        
        private const FileShare FileShare_Delete = FileShare.Delete;
        
        public SimplePackageContentReader(string baseDirectory)
        {
            _baseDirectory = baseDirectory;
        }

        public string LocationDescription { get { return _baseDirectory; } }

        public Stream ReadFile(string name)
        {
            // Sharing Read and Delete lets other readers open the file and lets it be deleted or
            // renamed while this stream is open.
            return new FileStream(Path.Combine(_baseDirectory, name), FileMode.Open, FileAccess.Read, FileShare.Read|FileShare_Delete);
        }

        public bool Exists(string name)
        {
            return File.Exists(Path.Combine(_baseDirectory, name));
        }

        /// <summary>
        /// Packages read from a directory therefore carry an empty Hash and HashAlgorithm in their
        /// manifests.
        /// </summary>
        public string GetHash()
        {
            // This one does not currently support generation of a SHA hash for these temporary, local packages.
            return String.Empty;
        }

        public string GetHashAlgorithm()
        {
            // This one does not currently support generation of a SHA hash for these temporary, local packages.
            return String.Empty;
        }
    }

    /// <summary>
    /// A SimplePackageContentReaderFactory returns a SimplePackageContentReader for
    /// <i>subdirectories</i> of a base directory.  This implementation is not capable
    /// of handling an arbitrary file-system-valid path, since such an implementation
    /// would not be able to guarantee that the SimplePackageContentReader that it
    /// returned was confined within a specific directory hierarchy.
    /// </summary>
    public class SimplePackageContentReaderFactory : IPalPackageContentReaderFactory
    {
        protected  readonly string _baseDirectory;
        public const string PalpkgExtension = ".palpkg";

        public SimplePackageContentReaderFactory(string baseDirectory)
        {
            _baseDirectory = baseDirectory;
        }

        private IPalPackageContentReader GetArchiveReaderOrNull(string name)
        {
            string archiveName = name + PalpkgExtension;
            // A directory of the same name wins over the archive. Example: name "pkgs\net" opens
            // "pkgs\net.palpkg" only when no "pkgs\net" directory exists.
            if (File.Exists(archiveName) && !Directory.Exists(name))
            {
                return new ZipArchiveContentReader(archiveName);
            }
            return null;
        }

        public virtual IPalPackageContentReader GetPackageContentReader(string name)
        {
            string basename = Path.Combine(_baseDirectory, name);
            IPalPackageContentReader r = GetArchiveReaderOrNull(basename);
            if (r != null) return r;
            return new SimplePackageContentReader(basename);
        }
    }
}
