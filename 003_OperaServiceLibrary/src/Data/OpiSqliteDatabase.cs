/*
 * Describes the SQLite OPI database to the shared SqliteDatabase base as a versioned series of
 * scripts with current version 3. Version 1 creates the Opi transaction table and a
 * sequence-number tracker. Versions 2 and 3 each add one column to Opi. The script dictionary is
 * filled once in the static constructor and looked up by version number.
 */
using System;
using System.Collections.Generic;
using ZENLEVIO.DorneMex.Common.Sqlite;

namespace OperaServiceLibrary.Data
{
    public class OpiSqliteDatabase : SqliteDatabase
    {
        /// <summary>
        /// Keyed by version: 1 creates the tables, while 2 and 3 are incremental ALTER scripts.
        /// </summary>
        private static readonly Dictionary<int, string> _schemas;

        /// <summary>
        /// Equals the highest key in _schemas. A new schema change needs both a new script key and
        /// a raise of this value.
        /// </summary>
        private const int DatabaseVersion = 3;

        public const string FileName = @"Opi.db";

        static OpiSqliteDatabase()
        {
            _schemas = new Dictionary<int, string>();

            // Amounts are text columns defaulting to '0.00'. dateUtc defaults to the current UTC
            // time with fractional seconds, formatted by strftime.
            _schemas.Add(1, @"create table [Opi] (
                    [Id] integer primary key not null,
                    [OriginalId] integer null,
                    [SequenceNo] integer null,
                    [folioNumber] text null,
                    [dateUtc] text not null default(strftime('%Y-%m-%d %H:%M:%f', 'now')),
                    [freewayRequestId] text null,
                    [allowIncrAuth] integer not null,
                    [amount] text not null default('0.00'),
                    [authorizedAmount] text not null default('0.00'),
                    [capturedAmount] text null,
                    [opiTransType] text null,
                    [opiCheckInDate] text null,
                    [token] text null,
                    [posResponse] text null,
                    [exp] text null,
                    [dccSelection] integer null,
                    [foreignAmount] text null,
                    [foreignCurrency] text null
                );
                create table [OpiSequenceNumberTracker] (
                    [SequenceNumber] integer primary key not null,
                    [dateUtc] text null
                );
                create index [IX_Opi_OriginalId_Id] on [Opi] ([OriginalId], [Id]);
                create index [IX_OpiSequenceNumberTracker_dateUtc] on [OpiSequenceNumberTracker] ([dateUtc]);");

            // Adds exchangeRate on top of version 1.
            _schemas.Add(2, @"alter table [Opi] add exchangeRate text null;");

            // Adds transDateTime on top of version 2.
            _schemas.Add(3, @"ALTER TABLE Opi ADD transDateTime text;");
        }

        public OpiSqliteDatabase(string databaseFilePath, Action<string> log = null)
            : base(databaseFilePath: databaseFilePath,
                   log: log)
        {
        }

        /// <summary>
        /// Returns null for versions with no script, such as 0 or 4.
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
