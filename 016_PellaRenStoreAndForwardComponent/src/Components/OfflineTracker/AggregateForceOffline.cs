using System;
using System.Linq;

namespace PellaRen.Components.OfflineTracker
{
    /// <summary>
    /// Offline when any of its trackers says so; null entries are skipped. It does not own the
    /// trackers, so Dispose leaves them alone.
    /// </summary>
    public class AggregateForceOffline : IForceOffline, IDisposable
    {
        private IForceOffline[] _trackers;

        public AggregateForceOffline(params IForceOffline[] trackers)
        {
            _trackers = trackers ?? new IForceOffline[0];
        }

        public bool IsForceOffline(bool forceOnline, bool isReplayEvent)
        {
            return _trackers.Any(t => t != null && t.IsForceOffline(forceOnline, isReplayEvent));
        }

        public void Dispose()
        {
            _trackers = new IForceOffline[0];
        }
    }
}
