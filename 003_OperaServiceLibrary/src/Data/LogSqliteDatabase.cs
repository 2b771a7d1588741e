/*
 * Describes the SQLite log database to the shared SqliteDatabase base through two overrides: a
 * current version number and a lookup of the SQL script for each version. The scripts are built
 * once in the static constructor. Version 1 creates a single Log table of request and response
 * details. Its indexes cover the merchant reference, request id, transaction number and start
 * date, and the composite indexes begin with startDate so date-range filters can use them.
 */
using System;
using System.Collections.Generic;
using ZENLEVIO.DorneMex.Common.Sqlite;

namespace OperaServiceLibrary.Data
{
    public class LogSqliteDatabase : SqliteDatabase
    {
        /// <summary>
        /// Maps a schema version to the script for that version; only version 1 is present.
        /// </summary>
        private static readonly Dictionary<int, string> _schemas;
        
        /// <summary>
        /// Equals the highest key in _schemas; raising it needs a matching script entry.
        /// </summary>
        private const int DatabaseVersion = 1;

        /// <summary>
        /// Same value as the literal Database passes when it builds the log file path.
        /// </summary>
        public const string FileName = @"Log.db";

        static LogSqliteDatabase()
        {
            _schemas = new Dictionary<int, string>();

            // Dates are stored as text, so ordering and range filters on startDate compare
            // strings.
            _schemas.Add(1, @"create table [Log] (
                    [id] integer primary key not null,
                    [entryType] text null,
                    [startDate] text null,
                    [transactionNumber] integer null,
                    [merchantReferenceCode] text null,
                    [processorTime] integer null,
                    [requestId] text null,
                    [finishDate] text null,
                    [fccRequest] text null,
                    [fccResponse] text null,
                    [processorRequest] text null,
                    [processorResponse] text null,
                    [requestType] text null,
                    [responseCode] text null,
                    [serverName] text null,
                    [errorMessage] text null);
                create index [IX_Log_merchantReferenceCode] on [Log] ([merchantReferenceCode]);
                create index [IX_Log_requestId] on [Log] ([requestId]);
                create index [IX_Log_startDate] on [Log] ([startDate]);
                create index [IX_Log_transactionNumber] on [Log] ([transactionNumber]);
                create index [IX_Log_startDate_responseCode] on [Log] ([startDate], [responseCode]);
                create index [IX_Log_startDate_requestType] on [Log] ([startDate], [requestType]);
                create index [IX_Log_startDate_serverName_responseCode] on [Log] ([startDate], [serverName], [responseCode]);");
        }

        public LogSqliteDatabase(string databaseFilePath, Action<string> log = null)
            : base(databaseFilePath: databaseFilePath,
                   log: log)
        {
        }

        /// <summary>
        /// Returns null for any version without an entry, for example 0 or 2.
        /// </summary>
        protected override string GetSchemaScript(int userVersion)
        {
            string script;
            if (!_schemas.TryGetValue(userVersion, out script))
                return null;
            return script;
        }

        protected override int CurrentDatabaseVersion
        {
            get
            {
                return DatabaseVersion;
            }
        }
    }
}
