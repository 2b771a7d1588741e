namespace PellaRen.StoreAndForwardComponent.TruncateHandler
{
    /// <summary>
    /// Empties the store-and-forward database.
    /// </summary>
    internal interface ITruncate
    {
        void TruncateDatabase();
    }
}
