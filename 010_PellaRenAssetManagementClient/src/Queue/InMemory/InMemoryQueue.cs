using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.AssetManagement.Client.Queue.InMemory
{
    /// <summary>
    /// The queue of AmaSqlite kept in process memory: lost when the process ends. Same rules:
    /// duplicate keys replace a queued message, retries wait QueueRetryMinutes, and messages of one
    /// event category are sent oldest first.
    /// </summary>
    internal class InMemoryQueue : IEcosystemEventMessageQueue
    {
        // Keep in step with the EventType table of AmaSqliteDatabase.
        private static readonly Dictionary<int, string> EventCategories = new Dictionary<int, string>
        {
            { (int)EcosystemEvent.ServiceStart, "Service" },
            { (int)EcosystemEvent.ServiceStop, "Service" },
            { (int)EcosystemEvent.DeviceAttach, "Device" },
            { (int)EcosystemEvent.DeviceDetach, "Device" }
        };

        private readonly object _syncRoot = new object();
        private readonly List<AmaMessage> _messages = new List<AmaMessage>();
        private readonly List<AmaMessage> _deadMessages = new List<AmaMessage>();
        private readonly List<AmaEvent> _successEvents = new List<AmaEvent>();
        private long _nextId = 1;

        public QueueUtilities QueueUtility { get; } = new QueueUtilities();

        public void Enqueue(AmaMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            lock (_syncRoot)
            {
                var now = QueueUtility.GetCurrentUtcTime();
                var queued = new AmaMessage(message)
                {
                    DateUtc = now,
                    RetryCount = 0,
                    RetryAfterDtUtc = QueueUtility.GetRetryAfterDateFromLastUniqueEvent(FindSuccessEvent(message), message.Version)
                };

                var existing = string.IsNullOrEmpty(message.DuplicateCheckKey)
                    ? null
                    : _messages.FirstOrDefault(m => m.DuplicateCheckKey == message.DuplicateCheckKey);
                if (existing != null)
                {
                    queued.Id = existing.Id;
                    queued.SkipCount = existing.SkipCount + 1;
                    _messages[_messages.IndexOf(existing)] = queued;
                }
                else
                {
                    queued.Id = _nextId++;
                    _messages.Add(queued);
                }
            }
        }

        public AmaMessage Peek()
        {
            lock (_syncRoot)
            {
                var now = QueueUtility.GetCurrentUtcTime();
                var next = _messages.Where(m => m.RetryAfterDtUtc <= now).OrderBy(m => m.RetryAfterDtUtc).FirstOrDefault();
                if (next == null)
                {
                    return null;
                }

                var category = GetCategory(next);
                if (category == null)
                {
                    return new AmaMessage(next);
                }

                return new AmaMessage(_messages.Where(m => GetCategory(m) == category).OrderBy(m => m.DateUtc).First());
            }
        }

        public void Remove(AmaMessage message)
        {
            lock (_syncRoot)
            {
                _messages.RemoveAll(m => m.Id == message.Id);
            }
        }

        public void IncrementRetryCount(AmaMessage message)
        {
            lock (_syncRoot)
            {
                foreach (var queued in _messages.Where(m => m.Id == message.Id))
                {
                    queued.RetryCount++;
                    queued.RetryAfterDtUtc = QueueUtility.GetCurrentUtcTime() + TimeSpan.FromMinutes(AssetManagementSettings.GetSettings().QueueRetryMinutes);
                }
            }
        }

        public void MoveDeadMessage(AmaMessage message, string errorMessage)
        {
            lock (_syncRoot)
            {
                _deadMessages.AddRange(_messages.Where(m => m.Id == message.Id));
                _messages.RemoveAll(m => m.Id == message.Id);
            }
        }

        public void PurgeOldMessages()
        {
            var settings = AssetManagementSettings.GetSettings();
            var now = DateTime.UtcNow;
            lock (_syncRoot)
            {
                if (settings.SqliteMessagePurgeDays > 0)
                {
                    _messages.RemoveAll(m => m.DateUtc < now.AddDays(-settings.SqliteMessagePurgeDays));
                }
                if (settings.SqliteDeadMessagePurgeDays > 0)
                {
                    _deadMessages.RemoveAll(m => m.DateUtc < now.AddDays(-settings.SqliteDeadMessagePurgeDays));
                }
            }
        }

        public void MoveAllMessagesForDeviceToDead(string deviceId, int eventType)
        {
            lock (_syncRoot)
            {
                Predicate<AmaMessage> match = m => m.DeviceId == deviceId && m.EventType == eventType;
                _deadMessages.AddRange(_messages.FindAll(match));
                _messages.RemoveAll(match);
            }
        }

        public void AddSuccessEvent(AmaMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (message.EventType == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                _successEvents.RemoveAll(e => e.EventType == message.EventType && e.DuplicateCheckKey == message.DuplicateCheckKey);
                _successEvents.Add(new AmaEvent
                {
                    PreviousMessage = message.Message,
                    ReplayDtUtc = QueueUtility.GetCurrentUtcTime(),
                    EventType = message.EventType.Value,
                    DuplicateCheckKey = message.DuplicateCheckKey,
                    Version = message.Version
                });
            }
        }

        public void Truncate()
        {
            lock (_syncRoot)
            {
                _messages.Clear();
                _deadMessages.Clear();
                _successEvents.Clear();
            }
        }

        public void DeleteBeforeDate(DateTime pruneDate)
        {
            lock (_syncRoot)
            {
                _messages.RemoveAll(m => m.DateUtc < pruneDate);
                _deadMessages.RemoveAll(m => m.DateUtc < pruneDate);
            }
        }

        public void Dispose()
        {
        }

        private AmaEvent FindSuccessEvent(AmaMessage message)
        {
            return _successEvents.FirstOrDefault(e => e.EventType == message.EventType && e.DuplicateCheckKey == message.DuplicateCheckKey);
        }

        private static string GetCategory(AmaMessage message)
        {
            return message.EventType.HasValue && EventCategories.TryGetValue(message.EventType.Value, out var category) ? category : null;
        }
    }
}
