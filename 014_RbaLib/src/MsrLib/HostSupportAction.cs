namespace MsrLib
{
    /// <summary>
    /// What a host-support plug-in asks the driver to do after an authorisation.
    /// </summary>
    public enum HostSupportAction : int
    {
        None = 0,
        RequestKeys = 1,
        RetryTransaction = 2,
    }
}
