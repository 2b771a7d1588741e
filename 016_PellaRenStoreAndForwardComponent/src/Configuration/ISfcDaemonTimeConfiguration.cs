using System;
using System.Threading;

namespace PellaRen.StoreAndForwardComponent.Configuration
{
    /// <summary>
    /// The clock and timer the replay daemon runs on.
    /// </summary>
    internal interface ISfcDaemonTimeConfiguration
    {
        DateTime UtcNow { get; }

        Timer CreateTimer(TimerCallback callback, object state, int dueTime, int period);

        /// <summary>
        /// The delay in milliseconds before the first replay, given the period.
        /// </summary>
        int GenerateDelay(int periodMs);
    }
}
