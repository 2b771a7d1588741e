using System;

namespace WelsaLor.Logging
{
    /// <summary>
    /// A database sink for transaction log entries (LogSqlite, LogSqlServer).
    /// </summary>
    public interface ILogDatabase
    {
        void Add(DateTime startDate, string entryType, long? transactionId, string merchantReferenceCode,
            long processorTime, string requestId, DateTime finishDate, string fccRequest, string fccResponse,
            string processorRequest, string processorResponse, string errorMessage, string responseCode,
            string requestType);
    }
}
