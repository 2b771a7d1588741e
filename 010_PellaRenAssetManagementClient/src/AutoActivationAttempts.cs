/*
 * Records the local time of the latest activation attempt for each store, terminal and client
 * triple, so callers can check when one was last tried.
 */
using System;
using System.Collections.Concurrent;

namespace PellaRen.AssetManagement.Client
{
    public class AutoActivationAttempts
    {
        /// <summary>
        /// Thread-safe map; concurrent AddAttempt calls for one key leave whichever write ran last.
        /// </summary>
        ConcurrentDictionary<ActivationAttemptKey, DateTime> attempts = new ConcurrentDictionary<ActivationAttemptKey, DateTime>();

        /// <summary>
        /// Uses the default struct equality, which compares all three strings by value, so equal
        /// identifiers map to the same entry.
        /// </summary>
        struct ActivationAttemptKey
        {
            string storeId;
            string terminalId;
            string clientId;

            public ActivationAttemptKey(string storeId_, string terminalId_, string clientId_)
            {
                storeId = storeId_;
                terminalId = terminalId_;
                clientId = clientId_;
            }
        }

        public DateTime? GetLastAttempt(string storeId, string terminalId, string clientId)
        {
            DateTime result;
            // Null means no attempt has been recorded for this triple since creation or the last
            // Clear.
            return attempts.TryGetValue(new ActivationAttemptKey(storeId, terminalId, clientId), out result) ? result : (DateTime?)null;
        }

        public void AddAttempt(string storeId, string terminalId, string clientId)
        {
            // Overwrites any earlier time for the same triple.
            attempts[new ActivationAttemptKey(storeId, terminalId, clientId)] = DateTime.Now;
        }

        public void Clear()
        {
            attempts.Clear();
        }
    }
}
