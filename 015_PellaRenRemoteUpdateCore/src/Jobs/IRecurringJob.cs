namespace PellaRen.RemoteUpdateCore.Jobs
{
    /// <summary>
    /// A job that is queued again after each run, RepeatIntervalInMilliseconds later.
    /// </summary>
    public interface IRecurringJob : IJob
    {
        uint RepeatIntervalInMilliseconds { get; }
    }
}
