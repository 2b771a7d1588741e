using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    /// <summary>
    /// A unit of work run by the RemoteUpdateProcessor; Run may hand back further jobs to queue.
    /// </summary>
    public interface IJob
    {
        string FriendlyName { get; }

        JobType JobType { get; }

        IJob[] Run(CancellationToken tokenSource);

        /// <summary>
        /// True when the first run is to wait delayTime milliseconds.
        /// </summary>
        bool TryGetStartDelay(out uint delayTime);
    }
}
