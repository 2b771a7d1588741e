/*
 * Defines the SQLite store for queued outgoing messages, dead messages, a file cache and, from
 * version 2, event replay data, with one database file per remote application. Schema scripts sit
 * in a static table keyed by version number. They reach the SqliteDatabase base class through
 * GetSchemaScript, while CurrentDatabaseVersion reports the newest version, 2.
 */
using System;
using ZENLEVIO.DorneMex.Common.Sqlite;
using System.Collections.Generic;
using System.IO;

namespace PellaRen.AssetManagement.Client.Queue.Sqlite
{
    public class AmaSqliteDatabase : SqliteDatabase
    {
        /// <summary>
        /// Each entry is a script that moves the schema up to its key's version. The version 2
        /// script alters AmaMessage, so it only works on a database where the version 1 script has
        /// already created that table. In version 2, skipCount is added as not null with a default
        /// because SQLite refuses to add a not-null column without one. Rows already queued are
        /// then backfilled so that none keeps a null retryAfterDtUtc.
        /// </summary>
        private static readonly Dictionary<int, string> _schemas = new Dictionary<int, string>()
                {
                    {
                        1,
                        @"create table [AmaMessage] 
                 (
                    [Id] integer primary key not null,
                    [registrationId] text not null,
                    [remoteApplication] text not null,
                    [eventName] text not null,
                    [uri] text not null,
                    [httpMethod] text not null,
                    [mediaType] text not null,
                    [message] text null,
                    [duplicateCheckKey] text null,
                    [deviceId] text null,
                    [eventTypeId] int null,
                    [retryCount] integer null,
                    [dateUtc] text not null default(strftime('%Y-%m-%d %H:%M:%f', 'now'))
                );
                create table[DeadAmaMessage] 
                (
                    [Id] integer primary key not null,
                    [registrationId] text not null,
                    [remoteApplication] text not null,
                    [eventName] text not null,
                    [uri] text not null,
                    [httpMethod] text not null,
                    [mediaType] text not null,
                    [message] text null,
                    [duplicateCheckKey] text null,
                    [deviceId] text null,
                    [eventTypeId] int null,
                    [errorMessage] text null,
                    [dateUtc] text not null default(strftime('%Y-%m-%d %H:%M:%f', 'now'))
                );
                create table [FileCache]
                (
                    [url] text primary key not null,
                    [file] blob not null,
                    [hash] text not null,
                    [dateUtc] text not null default(strftime('%Y-%m-%d %H:%M:%f', 'now'))            
                );
                create index [IX_FileCache_url] on [FileCache] ([url] asc);
                create index [IX_AmaMessage_dateUtc] on [AmaMessage] ([dateUtc] asc);
                create index [IX_DeadAmaMessage_dateUtc] on [DeadAmaMessage] ([dateUtc] asc);
                create index [IX_FileCache_dateUtc] on [FileCache] ([dateUtc] asc);"
                    },
                    {
                        2,
                        @"create table [AmaEvent]
                    (
                        [Id] integer primary key not null,
	                    [previousMessage] text not null,
	                    [replayDtUtc] text not null,
	                    [eventTypeId] int not null,
	                    [duplicateCheckKey] text null,
	                    [version] text null
                    );
                    create index [IX_AmaEvent_duplicateCheckKey] on AmaEvent(duplicateCheckKey);

                    -- If you modify the event categories, don't forget to update them in the `InMemoryQueue`
                    create table [EventType]
                    (
                        [id] integer primary key not null,
                        [name] text not null,
                        [categoryName] text not null
                    );
                    create index [IX_EventType_categoryName] on [EventType] (categoryName);
                    insert into EventType values
                        (1, 'ServiceStart', 'Service'),
                        (2, 'ServiceStop',  'Service'),
                        (3, 'DeviceAttach', 'Device'),
                        (4, 'DeviceDetach', 'Device');

                    -- Sqlite doesn't have declare so we build a temp table to hold a variable
                    -- this lets us set every single new entry to exactly the same 'now'
                    create temp table [VarTemp] ([dateDefault] string not null);
                    insert into VarTemp('dateDefault') VALUES(strftime('%Y-%m-%d %H:%M:%f', 'now'));

                    alter table[AmaMessage] add column [version] text null;
                    alter table[AmaMessage] add column [skipCount] int not null default 0;
                    alter table[AmaMessage] add column [retryAfterDtUtc] text null;
                    create index [IX_AmaMessage_retryAfterDtUtc] on [AmaMessage] (retryAfterDtUtc);
                    create index [IX_AmaMessage_duplicateCheckKey] on [AmaMessage] (duplicateCheckKey);

                    update [AmaMessage] SET retryAfterDtUtc = (SELECT [dateDefault] from [VarTemp] LIMIT 1) WHERE retryAfterDtUtc is null;

                    drop table [VarTemp];"
                    }
                };

        /// <summary>
        /// Equals the highest key in _schemas, so adding a schema version means adding a script
        /// under the next key and raising this value with it.
        /// </summary>
        private const int DatabaseVersion = 2;
        
        /// <summary>
        /// Placed under a folder named for the remote application, so each application gets its own
        /// database file.
        /// </summary>
        public const string FileName = "AmaClient.db";

        /// <summary>
        /// A null databaseFilePath becomes an empty string, which Path.Combine skips. For an
        /// application named Foo that gives the relative path Foo/AmaClient.db, with the platform's
        /// separator, and with a base folder of Data it gives Data/Foo/AmaClient.db.
        /// </summary>
        public AmaSqliteDatabase(RemoteApplication remoteApplication, String databaseFilePath, Action<String> log)
            : base(Path.Combine(databaseFilePath ?? string.Empty, remoteApplication.GetName(), FileName), log)
        { }

        protected override string GetSchemaScript(int userVersion)
        {
            string script;
            // A version with no script, such as 0 or 3, yields null rather than throwing, while 1
            // and 2 return their creation and upgrade scripts.
            return _schemas.TryGetValue(userVersion, out script) ? script : null;
        }

        protected override int CurrentDatabaseVersion => DatabaseVersion;
    }
}
