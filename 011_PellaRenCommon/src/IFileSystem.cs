using System.Collections.Generic;
using System.IO;

namespace PellaRen.Common
{
    /// <summary>
    /// File-system operations behind FileSystem.Singleton, so callers can be given another one.
    /// </summary>
    public interface IFileSystem
    {
        void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName);

        void CopyDirectory(DirectoryInfo sourceDirectoryInfo, string destinationDirectoryPath, bool allowExistingDestination = false);

        string GetOrCreateDirectory(string path);

        IReadOnlyList<string> GetFilesFromDirectory(string directory, string filePattern);

        string CreateFileWithContents(string directory, string fileName, IEnumerable<byte> contents);

        IReadOnlyList<byte> ReadFileBytes(string path);
    }
}
