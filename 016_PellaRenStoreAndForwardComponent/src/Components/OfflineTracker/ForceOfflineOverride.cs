using System;

namespace PellaRen.Components.OfflineTracker
{
    /// <summary>
    /// A manual switch: while ForcedOffline is set, everything but a forced-online request goes
    /// offline.
    /// </summary>
    public class ForceOfflineOverride : IForceOffline, IDisposable
    {
        private readonly ISfcLogger _logger;
        private volatile bool _forcedOffline;

        public ForceOfflineOverride(ISfcLogger logger)
        {
            _logger = logger;
        }

        public bool ForcedOffline
        {
            get { return _forcedOffline; }
            set
            {
                if (_forcedOffline != value)
                {
                    _logger?.LogMessage(LogLevel.Debug, "Force offline override {0}.", value ? "on" : "off");
                }
                _forcedOffline = value;
            }
        }

        public bool IsForceOffline(bool forceOnline, bool isReplayEvent)
        {
            return _forcedOffline && !forceOnline;
        }

        public void Dispose()
        {
            _forcedOffline = false;
        }
    }
}
