/*
 * Gives static access to one registered SAFForceOfflineTracker and forwards override changes and
 * offline queries to it. Until a tracker is registered, or after null is registered, overrides are
 * ignored and IsForceOffline returns false.
 */
using PellaRen.Components.OfflineTracker;
using MsrLib.Logging;

namespace WelsaLor.Utilities
{
    public static class FCCOfflineTrackerTool
    {
        private static SAFForceOfflineTracker m_real_live_tracker;

        /// <summary>
        /// A later call replaces the registered tracker.
        /// </summary>
        static public void SetOfflineTracker(SAFForceOfflineTracker tracker)
        {
            m_real_live_tracker = tracker;
        }

        static public void SetOverrideOfflineStatus(bool forceOffline, IMsrLogger logger)
        {
            if (m_real_live_tracker != null)
            {
                m_real_live_tracker.SetOverrideOfflineStatus(forceOffline, logger);
            }
        }

        static public bool IsForceOffline(bool forceOnline, bool isReplayEvent)
        {
            bool b_ForceOffline = false;
            if (m_real_live_tracker != null)
            {
                b_ForceOffline = m_real_live_tracker.IsForceOffline(forceOnline, isReplayEvent);
            }

            return b_ForceOffline;
        }
    }
}
