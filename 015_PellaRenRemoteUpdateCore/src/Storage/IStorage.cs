using System;

namespace PellaRen.RemoteUpdateCore.Storage
{
    public interface IStorage
    {
        void DownloadFile(Uri source, string destination);

        void UploadFile(Uri destination, byte[] data);
    }
}
