/*
 * Implements IBlobHandler on the local disk. Each instance owns a fresh working directory under a
 * root, and every write resolves its relative path inside that directory and creates missing
 * parent folders. Package zips the whole directory and returns the archive bytes, and Name holds
 * the directory's full path.
 */
using PellaRen.Common.Logging;
using System;
using System.IO;
using System.IO.Compression;

namespace PellaRen.Common.Storage
{
    public class LocalStorageBlobHandler : IBlobHandler
    {
        private readonly string _rootPath;

        public LocalStorageBlobHandler(string rootPath)
        {
            // The current UTC ticks name the folder, and an existing folder with that name is
            // deleted and recreated.
            var instanceId = DateTime.UtcNow.Ticks.ToString();
            _rootPath = CreateWorkingBlobDirectory(rootPath, instanceId, true);
            Name = _rootPath;
        }

        public static string CreateWorkingBlobDirectory(string rootPath, string workingDirectoryName, bool deleteIfExists)
        {
            var path = Path.Combine(rootPath, workingDirectoryName);
            if (Directory.Exists(path))
            {
                // When deleteIfExists is true, the old folder and everything in it are removed;
                // otherwise the call throws instead of reusing it.
                if (deleteIfExists)
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    throw new Exception("Directory " + path + " already exists");
                }
            }

            Directory.CreateDirectory(path);

            return path;
        }

        public string Name { get; }

        public void Copy(string source, string destination)
        {
            // Path.Combine returns a rooted destination unchanged, so only relative paths land
            // under the working directory.
            var fullDestination = Path.Combine(_rootPath, destination);
            var info = new FileInfo(fullDestination);
            if (!info.Directory.Exists)
            {
                info.Directory.Create();
            }
            // Without an overwrite flag, copying onto an existing file throws IOException.
            File.Copy(source, fullDestination);
        }

        public void AppendLine(string path, string content)
        {
            var fullPath = Path.Combine(_rootPath, path);
            var info = new FileInfo(fullPath);
            if (!info.Directory.Exists)
            {
                info.Directory.Create();
            }
            File.AppendAllLines(fullPath, new string[] { content });
        }

        public void WriteAllText(string path, string contents)
        {
            var fullPath = Path.Combine(_rootPath, path);
            var info = new FileInfo(fullPath);
            if (!info.Directory.Exists)
            {
                info.Directory.Create();
            }

            File.WriteAllText(fullPath, contents);
        }

        public void WriteAllLines(string path, string[] contents)
        {
            var fullPath = Path.Combine(_rootPath, path);
            var info = new FileInfo(fullPath);
            if (!info.Directory.Exists)
            {
                info.Directory.Create();
            }

            File.WriteAllLines(fullPath, contents);
        }

        public byte[] Package()
        {
            var directory = new DirectoryInfo(_rootPath);
            var archiveDestination = _rootPath + ".zip";
            // The zip is first written beside the folder so it is not part of its own input; for
            // example, C:\blobs\123 gives C:\blobs\123.zip, which is then moved to
            // C:\blobs\123\123.zip.
            ZipFile.CreateFromDirectory(directory.FullName, archiveDestination);

            var archivePath = Path.Combine(_rootPath, directory.Name + ".zip");
            File.Move(archiveDestination, archivePath);

            return File.ReadAllBytes(archivePath);
        }
    }
}
