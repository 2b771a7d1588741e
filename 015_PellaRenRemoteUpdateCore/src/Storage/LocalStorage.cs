/*
 * Copies files for file-path URIs using their LocalPath; File.Copy throws if the destination
 * exists, while WriteAllBytes overwrites it.
 */
using System;
using System.IO;

namespace PellaRen.RemoteUpdateCore.Storage
{
    public class LocalStorage : IStorage
    {
        public void DownloadFile(Uri source, string destination)
        {
            File.Copy(source.LocalPath, destination);
        }

        public void UploadFile(Uri destination, byte[] data)
        {
            File.WriteAllBytes(destination.LocalPath, data);
        }
    }
}
