namespace PellaRen.RemoteUpdateCore.Storage
{
    /// <summary>
    /// Where a payload or result lives (storageTypeId): a local path, an Azure-style blob URL, or
    /// a set of files each with its own locations.
    /// </summary>
    public enum StorageType
    {
        Unknown = 0,
        FilePath = 1,
        Azure = 2,
        FileSet = 3
    }
}
