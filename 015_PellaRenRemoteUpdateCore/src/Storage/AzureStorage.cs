/*
 * Moves files to and from HTTP(S) locations with a new WebClient for each call. Traffic goes
 * through ProxyUrl when it is set and otherwise through WebClient's default proxy.
 */
using System;
using System.Net;

namespace PellaRen.RemoteUpdateCore.Storage
{
    public class AzureStorage : IStorage
    {
        public Uri ProxyUrl { get; set; }

        public void DownloadFile(Uri source, string destination)
        {
            using (var client = new WebClient())
            {
                if (ProxyUrl != null)
                {
                    client.Proxy = new WebProxy(ProxyUrl);
                }
                client.DownloadFile(source, destination);
            }
        }

        public void UploadFile(Uri destination, byte[] data)
        {
            using (var client = new WebClient())
            {
                // Azure Blob Storage requires this header on a PUT that creates a blob, and the
                // whole byte array is sent as one block blob.
                client.Headers.Add("x-ms-blob-type", "BlockBlob");
                if (ProxyUrl != null)
                {
                    client.Proxy = new WebProxy(ProxyUrl);
                }
                client.UploadData(destination, "PUT", data);
            }
        }
    }
}
