namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// Where a command payload or result is kept (StorageTypeId): a blob URL or a local file.
    /// </summary>
    public enum StorageType
    {
        Blob = 1,
        LogFile = 2
    }
}
