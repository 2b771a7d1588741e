namespace PellaRen.RemoteUpdateCore.Jobs
{
    /// <summary>
    /// Command jobs run before maintenance jobs.
    /// </summary>
    public enum JobType
    {
        Command,
        Maintenance
    }
}
