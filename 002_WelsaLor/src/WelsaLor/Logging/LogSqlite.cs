/*
 * Writes, prunes and clears rows of a SQLite Log table through an injected SQLiteDatabaseManager,
 * which this class owns and disposes. Each public operation takes the manager's SyncRoot lock,
 * opens a transaction from the manager, runs one parameterised statement and commits. Calls from
 * several threads on the same manager therefore run one at a time, and each change is committed on
 * its own.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Globalization;
using ZENLEVIO.DorneMex.Common.Sqlite;

namespace WelsaLor.Logging
{
    public class LogSqlite : ILogDatabase, IDisposable
    {
        #region Private fields
        /// <summary>
        /// Every method uses this manager, both for database access and for its SyncRoot lock, and
        /// Dispose releases it.
        /// </summary>
        private readonly SQLiteDatabaseManager _logSqliteDatabaseManager;
        #endregion

        #region Constructor
        public LogSqlite(SQLiteDatabaseManager logSqliteDatabaseManager)
        {
            // Rejecting null here lets the other methods use the manager without checks.
            if(logSqliteDatabaseManager == null)
            {
                throw new ArgumentNullException("logSqliteDatabaseManager");
            }
            _logSqliteDatabaseManager = logSqliteDatabaseManager;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Disposes the injected manager itself, so whoever created it must not keep using it once
        /// this object is disposed.
        /// </summary>
        public void Dispose()
        {
            _logSqliteDatabaseManager.Dispose();
        }

        /// <summary>
        /// Inserts one log row. Parameters are bound by name, so their order in the array need not
        /// match the column list. serverName is always written as null. A finishDate of
        /// DateTime.MaxValue is stored as null; any other finishDate is stored as invariant-culture
        /// text in the pattern yyyy-MM-dd HH:mm:ss.fff. startDate is passed as a DateTime.
        /// </summary>
        public void Add(DateTime startDate, string entryType, long? transactionId, string merchantReferenceCode,
            long processorTime, string requestId, DateTime finishDate, string fccRequest, string fccResponse,
            string processorRequest, string processorResponse, string errorMessage, string responseCode,
            string requestType)
        {
            // Holding SyncRoot across begin, execute and commit keeps another thread from
            // interleaving its own statements on the same manager.
            lock (_logSqliteDatabaseManager.SyncRoot)
            {
                // If ExecuteNonQuery throws, Commit is never reached and the using block disposes
                // the transaction uncommitted.
                using (var sqlite = _logSqliteDatabaseManager.BeginTransaction())
                {
                    _logSqliteDatabaseManager.ExecuteNonQuery(sqlite,
                    @"insert into Log(
                            startDate, 
                            entryType, 
                            transactionNumber, 
                            merchantReferenceCode, 
                            processorTime, 
                            requestId, 
                            finishDate, 
                            fccRequest, 
                            fccResponse, 
                            processorRequest, 
                            processorResponse, 
                            requestType, 
                            responseCode, 
                            serverName, 
                            errorMessage)
                        values(
                            @startDate, 
                            @entryType, 
                            @transactionNumber, 
                            @merchantReferenceCode, 
                            @processorTime, 
                            @requestId, 
                            @finishDate, 
                            @fccRequest, 
                            @fccResponse, 
                            @processorRequest, 
                            @processorResponse, 
                            @requestType, 
                            @responseCode, 
                            @serverName, 
                            @errorMessage);",
                    new[]
                    {
                       new SQLiteParameter("@startDate", startDate),
                       new SQLiteParameter("@entryType", entryType),
                       new SQLiteParameter("@transactionNumber", transactionId),
                       new SQLiteParameter("@merchantReferenceCode", merchantReferenceCode),
                       new SQLiteParameter("@processorTime", processorTime),
                       new SQLiteParameter("@requestId", requestId),
                       new SQLiteParameter("@finishDate", finishDate == DateTime.MaxValue ? null : finishDate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)),
                       new SQLiteParameter("@fccRequest", fccRequest),
                       new SQLiteParameter("@fccResponse", fccResponse),
                       new SQLiteParameter("@processorRequest", processorRequest),
                       new SQLiteParameter("@processorResponse", processorResponse),
                       new SQLiteParameter("@errorMessage", errorMessage),
                       new SQLiteParameter("@responseCode", responseCode),
                       new SQLiteParameter("@serverName", null),
                       new SQLiteParameter("@requestType", requestType),
                    });
                    // Nothing is persisted until this commit.
                    sqlite.Commit();
                }
            }
        }

        /// <summary>
        /// Removes log entries from the database which start before the date specified.
        /// </summary>
        /// <param name="deleteDate">Datetime back through which to remove log entries.</param>
        public void DeleteBeforeDate(DateTime deleteDate)
        {
            lock (_logSqliteDatabaseManager.SyncRoot)
            {
                using (var sqlite = _logSqliteDatabaseManager.BeginTransaction())
                {
                    // Only the date part of deleteDate is sent, as invariant-culture yyyy-MM-dd
                    // text, so any time of day it carries has no effect on the cutoff.
                    var rowsDeleted = _logSqliteDatabaseManager.ExecuteNonQuery(sqlite,
                        "delete from Log where startDate < @deleteDate;",
                        new SQLiteParameter("@deleteDate", deleteDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                    sqlite.Commit();
                }
            }
        }

        /// <summary>
        /// Removes all log entries from the database.
        /// </summary>
        public void Truncate()
        {
            // Uses the same lock and transaction pattern as Add, so a truncate cannot interleave
            // with an insert on the same manager.
            lock (_logSqliteDatabaseManager.SyncRoot)
            {
                using (var sqlite = _logSqliteDatabaseManager.BeginTransaction())
                {
                    // A delete with no where clause removes every row but keeps the table itself.
                    var rowsDeleted = _logSqliteDatabaseManager.ExecuteNonQuery(sqlite, "delete from Log;");
                    sqlite.Commit();
                }
            }
        }
        #endregion
    }
}
