/*
 * Builds and copies replay records for queued messages. CreateEvent requires a message and its
 * EventType, rejecting either when missing, stamps ReplayDtUtc with the current UTC time and
 * replaces a null duplicate key or version with an empty string. The copy constructor carries over
 * every property except Id, so a copy starts without a storage id.
 */
using System;

namespace PellaRen.AssetManagement.Client.Queue {
    internal class AmaEvent {
        #region Properties
        internal long Id { get; set; }// Needed for storage engines
        internal string PreviousMessage { get; set; }
        internal DateTime ReplayDtUtc { get; set; }
        internal int EventType { get; set; }
        internal string DuplicateCheckKey { get; set; }
        internal string Version { get; set; }
        #endregion Properties

        internal static AmaEvent CreateEvent(AmaMessage message) {
            if (message == null)
                throw new ArgumentNullException("message");
            if (!message.EventType.HasValue)
                throw new ArgumentNullException(nameof(AmaMessage.EventType));
            return new AmaEvent(message.Message, DateTime.UtcNow, message.EventType.Value, message.DuplicateCheckKey, message.Version);
        }

        internal AmaEvent() { }

        internal AmaEvent(AmaEvent e) {
            PreviousMessage = e.PreviousMessage;
            ReplayDtUtc = e.ReplayDtUtc;
            EventType = e.EventType;
            DuplicateCheckKey = e.DuplicateCheckKey;
            Version = e.Version;
        }

        private AmaEvent(string previousMessage, DateTime replayDtUtc, int eventType, string duplicateCheckKey, string version) {
            PreviousMessage = previousMessage;
            ReplayDtUtc = replayDtUtc;
            EventType = eventType;
            DuplicateCheckKey = duplicateCheckKey ?? string.Empty;
            Version = version ?? string.Empty;
        }
    }
}
