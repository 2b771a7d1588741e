/*
 * Works out when a message may next be retried, using the last matching replay event. The clock is
 * a replaceable delegate that the retry lambda reads on each call, so swapping GetCurrentUtcTime
 * changes the result.
 */
using System;

namespace PellaRen.AssetManagement.Client.Queue {
    internal class QueueUtilities {
        public Func<DateTime> GetCurrentUtcTime { get; set; } = () => DateTime.UtcNow;

        public QueueUtilities() {
            GetCurrentUtcTime = () => DateTime.UtcNow;
            GetRetryAfterDateFromLastUniqueEvent = (AmaEvent amaEvent, string messageVersion) => {
                DateTime utcNow = GetCurrentUtcTime();
                int offset = AssetManagementSettings.GetSettings().QueueMessageMaximumRetryAfterMinutes * 60 * 1000;

                if (amaEvent != null) {
                    // A version mismatch (null counted as empty) allows an immediate retry.
                    if ((messageVersion ?? string.Empty) != (amaEvent.Version ?? string.Empty))
                        return utcNow;

                    // With 10 minutes configured (600000 ms), an event replayed 4 minutes ago
                    // gives now plus 10 minutes. One replayed 20 minutes ago, or no event, gives
                    // now plus a random 0 to 599999 ms.
                    if (utcNow.Subtract(amaEvent.ReplayDtUtc).TotalMilliseconds <= offset) {
                        return utcNow.AddMilliseconds(offset);
                    }
                }

                return utcNow.AddMilliseconds(new Random().Next(offset));
            };
        }

        public delegate DateTime GetRetryAfterDateFromLastUniqueEventDelegate(AmaEvent amaEvent, string messageVersion);
        public GetRetryAfterDateFromLastUniqueEventDelegate GetRetryAfterDateFromLastUniqueEvent { get; set; }
    }
}
