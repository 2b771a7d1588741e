/*
 * Implements IFileSystem over System.IO as one shared instance, covering recursive directory copy,
 * directory creation with path normalization, pattern file listing, create-only file writes, file
 * reads and File.Replace. Argument checks use the ThrowIfNullOrWhiteSpace extension.
 * CreateFileWithContents calls GetOrCreateDirectory so the target folder exists before it writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PellaRen.Common
{
    public sealed class FileSystem : IFileSystem
    {
        /// <summary>
        /// The constructor is private, so this property is the only way to get an instance.
        /// </summary>
        public static FileSystem Singleton { get; } = new FileSystem();

        /// <summary>
        /// Private constructor to enforce singleton pattern
        /// </summary>
        private FileSystem()
        { }

        public void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName)
        {
            // File.Replace moves the source into the destination's place and keeps the old
            // destination under the backup name.
            File.Replace(sourceFileName, destinationFileName, destinationBackupFileName);
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/bb762914(v=vs.110).aspx
        /// </summary>
        public void CopyDirectory(
            DirectoryInfo sourceDirectoryInfo,
            string destinationDirectoryPath,
            bool allowExistingDestination = false)
        {
            if (sourceDirectoryInfo == null)
            {
                throw new ArgumentNullException(nameof(sourceDirectoryInfo));
            }

            // Whitespace-only input also reaches this block; the inner checks separate null, empty
            // and blank so the exception says which case it was.
            if (string.IsNullOrWhiteSpace(destinationDirectoryPath))
            {
                if (destinationDirectoryPath == null)
                {
                    throw new ArgumentNullException(nameof(destinationDirectoryPath));
                }
                if (string.IsNullOrEmpty(destinationDirectoryPath))
                {
                    throw new ArgumentException("Path cannot be empty.", nameof(destinationDirectoryPath));
                }
                throw new ArgumentException("Path cannot be only white space.", nameof(destinationDirectoryPath));
            }

            var destinationDirectoryInfo = new FileInfo(destinationDirectoryPath.ToString());

            if (!sourceDirectoryInfo.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory " + sourceDirectoryInfo.FullName + " does not exist");
            }

            // With the flag off, an existing destination is rejected before anything is written.
            // With it on, the same flag also lets File.Copy overwrite files that already exist.
            if (!allowExistingDestination && Directory.Exists(destinationDirectoryPath))
            {
                throw new InvalidOperationException("Destination directory " + destinationDirectoryPath + " already exists");
            }

            if (!Directory.Exists(destinationDirectoryPath))
            {
                Directory.CreateDirectory(destinationDirectoryPath);
            }

            foreach (var fileInfo in sourceDirectoryInfo.GetFiles())
            {
                File.Copy(fileInfo.FullName, Path.Combine(destinationDirectoryPath, fileInfo.Name), allowExistingDestination);
            }

            foreach (DirectoryInfo subDirectoryInfo in sourceDirectoryInfo.GetDirectories())
            {
                // Subfolders are handled after this level's files, each copied recursively into a
                // same-named folder under the destination with the same flag.
                CopyDirectory(subDirectoryInfo, Path.Combine(destinationDirectoryPath, subDirectoryInfo.Name), allowExistingDestination);
            }
        }

        /// <summary>
        /// Gets/creates the directory on disk and returns the normalized full path.
        /// </summary>
        public string GetOrCreateDirectory(string path)
        {
            path.ThrowIfNullOrWhiteSpace();

            // Resolves relative paths against the current directory; for example, logs with
            // working folder C:\app becomes C:\app\logs.
            path = Path.GetFullPath(path);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        public IReadOnlyList<string> GetFilesFromDirectory(
            string directory,
            string filePattern)
        {
            directory.ThrowIfNullOrWhiteSpace();
            filePattern.ThrowIfNullOrWhiteSpace();

            var directoryInfo = new DirectoryInfo(directory);

            // A missing directory returns an empty list instead of throwing, and the search covers
            // only the top level.
            if (!directoryInfo.Exists)
            {
                return Array.Empty<string>();
            }

            return directoryInfo.GetFiles(filePattern).Select(fp => fp.FullName).ToList().AsReadOnly();
        }

        public string CreateFileWithContents(
            string directory,
            string fileName,
            IEnumerable<byte> contents)
        {
            directory.ThrowIfNullOrWhiteSpace();
            fileName.ThrowIfNullOrWhiteSpace();

            if (contents == null)
            {
                throw new ArgumentNullException(nameof(contents));
            }

            // GetOrCreateDirectory both makes sure the folder exists and returns its full path, so
            // the result is absolute even when the directory argument is relative.
            var fullDirectoryPath = new DirectoryInfo(GetOrCreateDirectory(directory)).FullName;
            var fullFilePath = Path.Combine(fullDirectoryPath, fileName);

            // Refuses to overwrite an existing file and throws InvalidOperationException instead.
            if (File.Exists(fullFilePath))
            {
                throw new InvalidOperationException(
                    "File already exists at path '" + fullFilePath + "'. Cannot create a new one.");
            }

            // The byte sequence is materialized here, so a lazy source is enumerated once.
            File.WriteAllBytes(fullFilePath, contents.ToArray());

            return fullFilePath;
        }

        public IReadOnlyList<byte> ReadFileBytes(string path)
        {
            path.ThrowIfNullOrWhiteSpace();

            // Checking first produces a message that includes the path; the byte array is returned
            // as an IReadOnlyList.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    "No file exists at path '" + path + "'. Cannot read contents of file.");
            }

            return File.ReadAllBytes(path);
        }
    }
}
