namespace PellaRen.RemoteUpdateCore
{
    /// <summary>
    /// The persisted data stores the service reads and writes (registry keys on Windows).
    /// </summary>
    public enum PersistedDataTypes
    {
        RusUpdateData,
        MartinData,
        PalData
    }
}
