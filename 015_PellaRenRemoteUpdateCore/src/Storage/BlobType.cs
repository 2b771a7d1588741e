namespace PellaRen.RemoteUpdateCore.Storage
{
    /// <summary>
    /// Where collected files are gathered before packaging: in memory or in a folder on disk.
    /// </summary>
    public enum BlobType
    {
        InMemory,
        LocalStorage
    }
}
