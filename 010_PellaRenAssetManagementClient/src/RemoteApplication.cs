namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// The application that talks to the asset-management server; its name is sent as text
    /// (applicationName, X-Application-Name).
    /// </summary>
    public enum RemoteApplication
    {
        Unknown,
        All,
        EmvEngine,
        RemoteUpdateService,
        FCC,
        DeviceService,
        FigaroAgent,
        DataFreedomOffLine
    }
}
