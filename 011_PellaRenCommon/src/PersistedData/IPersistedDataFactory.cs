namespace PellaRen.Common.PersistedData
{
    /// <summary>
    /// Gives the persisted data store for one kind of data.
    /// </summary>
    public interface IPersistedDataFactory<T>
    {
        IHierarchicalPersistedData GetPersistedDataStore(T key);
    }
}
