namespace PellaRen.StoreAndForwardComponent.Enums
{
    public enum DatabaseType
    {
        Sqlite,
        SqlServer,
    }
}
