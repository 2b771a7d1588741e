/*
 * Describes the SQLite PosiTouch database to the shared SqliteDatabase base: current version 1 and
 * a single script that creates the PosiTouchRequest table. That table has a composite index on
 * posiTouchId and requestType.
 */
using System;
using System.Collections.Generic;
using ZENLEVIO.DorneMex.Common.Sqlite;

namespace OperaServiceLibrary.Data
{
    public class PosiTouchSqliteDatabase : SqliteDatabase
    {
        private static readonly Dictionary<int, string> _schemas;

        /// <summary>
        /// Equals the only key in _schemas.
        /// </summary>
        private const int DatabaseVersion = 1;

        public const string FileName = @"PosiTouch.db";

        static PosiTouchSqliteDatabase()
        {
            _schemas = new Dictionary<int, string>();

            // posiTouchId is the only required column besides id. requestType and isDebit default
            // to 0.
            _schemas.Add(1, @"create table [PosiTouchRequest] (
                    [id] integer primary key not null,
                    [requestId] text null,
                    [posiTouchId] text not null,
                    [requestType] integer null default(0),
                    [requestDate] text null,
                    [isDebit] integer null default(0)
                );
                create index [IX_PosiTouchRequest_posiTouchId_requestType] on [PosiTouchRequest] ([posiTouchId], [requestType]);");
        }

        public PosiTouchSqliteDatabase(string databaseFilePath, Action<string> log = null)
            : base(databaseFilePath: databaseFilePath,
                   log: log)
        {
        }

        /// <summary>
        /// Returns null for any version other than 1.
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
