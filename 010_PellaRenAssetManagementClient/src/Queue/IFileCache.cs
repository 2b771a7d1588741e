namespace PellaRen.AssetManagement.Client.Queue
{
    /// <summary>
    /// Downloaded command payloads, keyed by url path and hash.
    /// </summary>
    internal interface IFileCache
    {
        byte[] LookupFile(string absoluteUriPath, string hash);

        void CacheFile(string absoluteUriPath, byte[] blob, string hash);

        void PurgeOldFiles();

        void Truncate();
    }
}
