/*
 * Base for named, typed jobs; by default a job requests no start delay.
 */
using System.Threading;
using PellaRen.RemoteUpdateCore.Exceptions;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public abstract class JobBase : IJob
    {
        public abstract string FriendlyName { get; }
        public abstract JobType JobType { get; }

        public abstract IJob[] Run(CancellationToken tokenSource);

        public virtual bool TryGetStartDelay(out uint delayTime)
        {
            // Returning false with zero means run without waiting.
            delayTime = 0;
            return false;
        }
    }
}
