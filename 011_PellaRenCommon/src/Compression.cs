/*
 * Zips a single file, or the top-level files of a directory, into an archive placed beside them,
 * and can also extract an archive or list its entry names through System.IO.Compression. Both zip
 * methods open the target with OpenOrCreate in Update mode, so an existing archive with the same
 * name is reopened and the new entries are added to it.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PellaRen.Common
{
    public static class Compression
    {
        /// <summary>
        /// Adds the specified file to a zip file with the same name and preserves the LastWriteTime's
        /// </summary>
        /// <param name="fileInfo"></param>
        public static void Zip(FileInfo fileInfo)
        {
            // Only the extension changes, so C:\out\report.txt yields C:\out\report.zip in the
            // same folder.
            string destinationZipFilename = Path.ChangeExtension(fileInfo.FullName, ".zip");

            using (var destinationFileStream = new FileStream(destinationZipFilename, FileMode.OpenOrCreate))
            {
                using (var archive = new ZipArchive(destinationFileStream, ZipArchiveMode.Update))
                {
                    archive.CreateEntryFromFile(fileInfo.FullName, fileInfo.Name);
                }
            }

            //Preserve the original file write datetime
            var destinationFileInfo = new FileInfo(destinationZipFilename);
            // This runs after the using blocks because disposing the archive writes the zip, which
            // would otherwise reset its write time.
            destinationFileInfo.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
        }

        public static string ZipDirectory(string directory)
        {
            var directoryInfo = new DirectoryInfo(directory);
            // ChangeExtension appends the folder name to the parent path, so C:\data\scan gives
            // C:\data.scan.zip, beside the parent folder rather than inside it.
            string destinationZipFilename = Path.ChangeExtension(directoryInfo.Parent.FullName, directoryInfo.Name + ".zip");

            using (var destinationFileStream = new FileStream(destinationZipFilename, FileMode.OpenOrCreate))
            {
                using (var archive = new ZipArchive(destinationFileStream, ZipArchiveMode.Update))
                {
                    //We accommodate only files (not folders) in the scan directory
                    var scannedFileNames = Directory.GetFiles(directory);

                    foreach (var scannedFileName in scannedFileNames)
                    {
                        var fileInfo = new FileInfo(scannedFileName);

                        archive.CreateEntryFromFile(fileInfo.FullName, fileInfo.Name);
                    }
                }
            }

            return destinationZipFilename;
        }


        public static void Unzip(string zipFilePath, string destinationDirectory)
        {
            ZipFile.ExtractToDirectory(zipFilePath, destinationDirectory);
        }

        public static IEnumerable<string> GetFileNames(string zipFilePath)
        {
            // As an iterator, this method opens the archive only when enumeration starts and
            // closes it when enumeration ends or the enumerator is disposed. Name drops any folder
            // part of the entry path.
            using (ZipArchive za = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
            {
                foreach (var entry in za.Entries)
                {
                    yield return entry.Name;
                }
            }
        }
    }
}
