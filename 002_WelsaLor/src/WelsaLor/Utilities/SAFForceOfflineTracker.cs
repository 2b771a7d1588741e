/*
 * Decides whether work must be forced offline by combining a counter limit with a set of
 * IForceOffline checks plus a manual override. The constructor appends the override to the
 * caller's list and builds an aggregate over that list. SetCounter must be called before
 * IsForceOffline, which reads the counter first.
 */
using PellaRen.Components.OfflineTracker;
using MsrLib.Logging;
using WelsaLor.Transactions;
using System;
using System.Collections.Generic;

namespace WelsaLor.Utilities
{
    public class SAFForceOfflineTracker : IForceOffline, IDisposable
    {
        /// <summary>
        /// These fields are static, so every instance shares them, and a later construction with a
        /// logger replaces them.
        /// </summary>
        private static ForceOfflineOverride overridder;
        private static AggregateForceOffline worker;
        private static IReadOnlyAtomicCounter m_counter;

        public void SetCounter(IReadOnlyAtomicCounter new_counter)
        {
            m_counter = new_counter;
        }

        public SAFForceOfflineTracker(ISfcLogger logger, List<IForceOffline> queue)
        {
            if (queue == null)
                queue = new List<IForceOffline>();

            // With a null logger nothing is built, and whatever an earlier instance set stays in
            // place.
            if (logger != null)
            {
                overridder = new ForceOfflineOverride(logger);
                queue.Add(overridder);
                worker = new AggregateForceOffline( queue.ToArray() );
            }
        }

        public void SetOverrideOfflineStatus(bool forceOffline, IMsrLogger logger)
        {
            if (overridder != null)
            {
                overridder.ForcedOffline = forceOffline;
                if (forceOffline == false)
                {
                    logger.LogMessage(MsrLogLevel.Debug, "GoOnline has been called, turning off force offline.");
                }
                else
                {
                    logger.LogMessage(MsrLogLevel.Debug, "GoOffline has been called, forcing offline.");
                }
            }
        }

        public bool IsForceOffline(bool forceOnline, bool isReplayEvent)
        {
            // If the counter reports its limit exceeded, the aggregate is not consulted.
            return m_counter.LimitExceeded(forceOnline || isReplayEvent) || worker.IsForceOffline(forceOnline, isReplayEvent);
        }

        public void Dispose()
        {
            if (overridder != null)
            {
                overridder.Dispose();
            }
            if (worker != null)
            {
                worker.Dispose();
            }
        }
    }
}
