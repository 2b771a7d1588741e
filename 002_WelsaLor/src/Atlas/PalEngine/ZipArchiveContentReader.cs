/*
 * Serves package files from a .palpkg ZIP archive and reports a SHA-256 hash of the whole archive
 * file. The constructor opens the file, hashes it, rewinds the stream and opens the archive on
 * that same stream, which stays open until Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using MsrLib;

namespace Atlas.PalEngine
{
    /// <summary>
    /// A ZipArchiveContentReader can open the content of a PAL package from closed ZIP
    /// archive file.
    /// </summary>
    public class ZipArchiveContentReader : IPalPackageContentReader
    {
        private string _filename;        
        private ZipArchive arc;
        private const FileShare FileShare_Delete = FileShare.Delete;
        private string _hash;
        private string _hashAlgorithm;

        public ZipArchiveContentReader(string filename)
        {
            _filename = filename;
            _hashAlgorithm = null;

            var fs = new FileStream(filename, FileMode.Open, FileAccess.Read,
                                FileShare.Read|FileShare_Delete);
            using(var sha = SHA256.Create())
            {
                // The digest is kept as a hex string; LoadProfilePackages copies it into each
                // parsed manifest.
                _hash = HexUtil.HexFromBytes(sha.ComputeHash(fs));
            }
            // ComputeHash reads the stream to its end; without rewinding, ZipArchive would start
            // reading at the end of the file.
            fs.Position = 0;

            this.arc = new ZipArchive(fs, ZipArchiveMode.Read);
        }

        public string LocationDescription { get { return _filename; } }

        public void Dispose()
        {
            // A ZipArchive created without leaveOpen also closes the file stream it was given.
            arc.Dispose();
        }

        public Stream ReadFile(string name)
        {
            // ZIP entry names use '/', so Windows-style paths are converted before the lookup.
            if (name.IndexOf('\\') >= 0)
            {
                name = name.Replace('\\', '/');
            }
            // GetEntry returns null for a name not in the archive; CreatePalPackageContext checks
            // Exists before calling this.
            return arc.GetEntry(name).Open();
        }

        public bool Exists(string name)
        {
            name = name.Replace('\\', '/');
            // A linear scan over the entries with an exact, case-sensitive match on the full entry
            // path.
            foreach (ZipArchiveEntry entry in arc.Entries)
            {
                if (entry.FullName.Equals(name))
                    return true;
            }
            return false;
        }

        public string GetHash()
        {
            return _hash;
        }

        public string GetHashAlgorithm()
        {
            return _hashAlgorithm;
        }
    }
}
