using System;
using System.Collections.Generic;
using ZENLEVIO.DorneMex.Common.Sqlite;

namespace OperaServiceLibrary.Data
{
    /// <summary>
    /// Fcc.db: one WppTransaction row per payment and one WppRequest row per request made on it
    /// (the initial request and its follow-ups). The columns are the ones FccSqlite reads and
    /// writes.
    /// </summary>
    public class FccSqliteDatabase : SqliteDatabase
    {
        private static readonly Dictionary<int, string> _schemas;

        private const int DatabaseVersion = 1;

        public const string FileName = @"Fcc.db";

        static FccSqliteDatabase()
        {
            _schemas = new Dictionary<int, string>();

            _schemas.Add(1, @"create table [WppTransaction] (
                    [Id] integer primary key not null,
                    [dateUtc] text not null default(strftime('%Y-%m-%d %H:%M:%f', 'now')),
                    [folioDate] text null,
                    [folioNumber] text null,
                    [requestId] text null,
                    [storeId] text null,
                    [terminalId] text null,
                    [clientEnvironment] text null,
                    [useDcc] integer not null default(0),
                    [allowIncrAuth] integer not null default(0),
                    [token] text null,
                    [expiryDate] text null,
                    [maskedCardNumber] text null,
                    [cardType] text null,
                    [chipData] text null,
                    [originalChipData] text null,
                    [sigData] text null,
                    [emvTagData] text null,
                    [offlineTrans] integer not null default(0),
                    [cardData] text null
                );
                create table [WppRequest] (
                    [Id] integer primary key not null,
                    [transactionId] integer null,
                    [dateUtc] text not null default(strftime('%Y-%m-%d %H:%M:%f', 'now')),
                    [requestId] text null,
                    [merchantReferenceCode] text null,
                    [approvalCode] text null,
                    [approvedAmount] text null,
                    [errorCode] text null,
                    [tipAmount] text null,
                    [userData] text null,
                    [isInitialRequest] integer not null default(0),
                    [transRequest] text null,
                    [posResponse] text null,
                    [cardData] text null,
                    [tor] integer null
                );
                create index [IX_WppTransaction_requestId] on [WppTransaction] ([requestId]);
                create index [IX_WppTransaction_dateUtc] on [WppTransaction] ([dateUtc]);
                create index [IX_WppRequest_transactionId] on [WppRequest] ([transactionId], [merchantReferenceCode]);
                create index [IX_WppRequest_requestId] on [WppRequest] ([requestId]);
                create index [IX_WppRequest_merchantReferenceCode] on [WppRequest] ([merchantReferenceCode]);
                create index [IX_WppRequest_dateUtc] on [WppRequest] ([dateUtc]);");
        }

        public FccSqliteDatabase(string databaseFilePath, Action<string> log = null)
            : base(databaseFilePath: databaseFilePath,
                   log: log)
        {
        }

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
