using System;

namespace PellaRen.AssetManagement.Client.Queue
{
    /// <summary>
    /// Store-and-forward queue of messages waiting to be sent to the server.
    /// </summary>
    internal interface IEcosystemEventMessageQueue : IDisposable
    {
        void Enqueue(AmaMessage message);

        AmaMessage Peek();

        void Remove(AmaMessage message);

        void IncrementRetryCount(AmaMessage message);

        void MoveDeadMessage(AmaMessage message, string errorMessage);

        void PurgeOldMessages();

        void MoveAllMessagesForDeviceToDead(string deviceId, int eventType);

        void AddSuccessEvent(AmaMessage message);

        void Truncate();

        void DeleteBeforeDate(DateTime pruneDate);
    }
}
