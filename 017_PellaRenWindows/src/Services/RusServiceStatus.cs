namespace PellaRen.Windows.Services
{
    /// <summary>
    /// The states a Windows service reports (ServiceControllerStatus).
    /// </summary>
    public enum RusServiceStatus
    {
        Stopped,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }
}
