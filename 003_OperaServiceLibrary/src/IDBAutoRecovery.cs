namespace OperaServiceLibrary
{
    /// <summary>
    /// A recovery step the host runs once at start, before the databases are opened.
    /// </summary>
    public interface IDBAutoRecovery
    {
        void PreformRecovery();
    }
}
