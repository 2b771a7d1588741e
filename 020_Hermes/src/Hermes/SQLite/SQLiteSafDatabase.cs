/*
 * Keeps store-and-forward request records, their results, the last online success time and a hash
 * cache keyed by time block in one SQLite database. InitializeDatabase must run first: it opens
 * the connection, creates mgr and creates or migrates the schema to version 2, and every other
 * member then works through mgr, most of them under its SyncRoot lock and a transaction. A record
 * is created by CreateRecord and then taken by LockRecord and released by UnlockRecord.
 * UnlockRecord stores results, changes status and repoints or closes child records that name the
 * parent by its SAF request id. Each change bumps eventCounter and clears ackDtUtc, so
 * GetUpdatedRecords reports the record until AcknowledgeRecord is called with that counter.
 */
using ZENLEVIO.DorneMex.Common;
using Hermes.Tests;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace Hermes.SQLite
{
    internal sealed class SQLiteSafDatabase : SafDatabaseCommon, ISafDatabase, ISafDatabaseNoodlyAppendage
    {
        /// <summary>
        /// Connection string in which the constructor has already turned any relative data source
        /// into an absolute path; InitializeDatabase uses it to open the single connection.
        /// </summary>
        private readonly string _connstr;

        /// <summary>
        /// Created by InitializeDatabase, and every other member dereferences it, so none of them
        /// may be called before initialization. Its SyncRoot is the lock that serialises access to
        /// the shared connection across threads.
        /// </summary>
        private SQLiteDatabaseManager mgr;

        /// <summary>
        /// Target schema version kept in SQLite user_version; InitializeDatabase keeps upgrading
        /// until the file reports this value.
        /// </summary>
        private const int CurrentDbVersion = 2;

        /// <summary>
        /// Values of cbrcache.status. 0 is also the column default on insert, and the SQL strings
        /// below use the same numbers as literals, so changing a constant here does not change
        /// those queries.
        /// </summary>
        private const int CbrCache_Status_InProgress = 0;

        private const int CbrCache_Status_Completed = 1;

        private const int CbrCache_Status_ReversalRequested = 2;

        private const int CbrCache_Status_ReversalConfirmed = 3;

        /// <summary>
        /// Matches the text SQLite's current_timestamp produces (UTC, whole seconds), so values
        /// formatted in C# and column defaults compare correctly as plain strings.
        /// </summary>
        private const string SQLiteDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        private const long epoch_ticks = 621355968000000000L;

        #region SQL
        /// <summary>
        /// One row per request, unique on (requestTypeId, safRequestId). lockInstanceId and
        /// lockDtUtc form a soft lock that queries treat as held only when lockInstanceId &gt; 0
        /// and lockDtUtc is within the last 15 minutes. eventCounter and ackDtUtc track
        /// unacknowledged changes. The replayOrder index matches the ORDER BY in
        /// GetRecordsToReplay, which sorts rows with parent type 2 last.
        /// </summary>
        private static readonly string SafTransTableDefinition =
@"
create table saftrans (
    id integer primary key not null,
    safRequestId text not null,
    requestTypeId integer not null,
    noVoidCode integer not null,
    k integer not null default(0),
    requestDataFormat integer not null,
    requestData blob not null,
    statusId integer not null,
    lockInstanceId integer not null default(0),
    lockDtUtc text not null default('1970-01-01 00:00:00'),
    responseStatusId integer not null,
    parentRequestIdTypeId integer not null,
    parentRequestId text,
    rejectCount integer not null default(0),
    poisonCount integer not null default(0),
    retryAfterDtUtc text,
    eventCounter integer not null default(0),
    ackDtUtc text,

    createDtUtc text not null default(current_timestamp),
    updateDtUtc text not null default(current_timestamp),
    replayDtUtc text not null default(current_timestamp),

    constraint ak_saftrans unique (requestTypeId, safRequestId)
);

create index saftrans_parent_IX on saftrans (requestTypeId, parentRequestIdTypeId, parentRequestId);
create index saftrans_ackDtUtc_IX on saftrans (ackDtUtc);
create index saftrans_createDtUtc_IX on saftrans (createDtUtc);
create index saftrans_updateDtUtc_IX on saftrans (updateDtUtc);
create index saftrans_replayOrder_IX on saftrans (case when parentRequestIdTypeId = 2 then 2 else 1 end, replayDtUtc);
";

        /// <summary>
        /// Holds at most one result row per saftrans row and shares its id. When foreign keys are
        /// enabled, deleting the saftrans row deletes the result through the cascade.
        /// </summary>
        private static readonly string SafTransResultTableDefinition =
@"
create table saftransresult (
    id integer primary key not null,
    responseDataFormat integer not null,
    responseData blob not null,
    realRequestId text not null,

    constraint fk_saftransresult_saftrans foreign key (id) references saftrans (id) on delete cascade
);
";

        /// <summary>
        /// A single-row table: RecordOnlineSuccessSql always writes rowid 1, so it holds only the
        /// latest success time.
        /// </summary>
        private static readonly string LastOnlineTableDefinition =
@"
create table lastonline (
    lastOnlineTrans text not null
);
";

        // v1 to v2 upgrade migration
        private static readonly string V1_to_V2_RenameSafTrans = @"
pragma foreign_keys=off;
drop index saftrans_parent_IX;
drop index saftrans_ackDtUtc_IX;
drop index saftrans_createDtUtc_IX;
drop index saftrans_updateDtUtc_IX;
alter table saftrans rename to saftrans_v1;
";
        /// <summary>
        /// Copies v1 rows into the new v2 table. v1 had no format column, so requestDataFormat is
        /// set to -1, and replayDtUtc is seeded from updateDtUtc. poisonCount is not copied and
        /// takes its default of 0.
        /// </summary>
        private static readonly string V1_to_V2_RebuildSafTrans = @"
insert into saftrans (id, safRequestId, requestTypeId, noVoidCode, k, requestDataFormat, requestData, statusId, lockInstanceId, lockDtUtc, responseStatusId, parentRequestIdTypeId, parentRequestId, rejectCount, retryAfterDtUtc, eventCounter, ackDtUtc, createDtUtc, updateDtUtc, replayDtUtc)
select id, safRequestId, requestTypeId, noVoidCode, k, -1, requestData, statusId, lockInstanceId, lockDtUtc, responseStatusId, parentRequestIdTypeId, parentRequestId, rejectCount, retryAfterDtUtc, eventCounter, ackDtUtc, createDtUtc, updateDtUtc, updateDtUtc
from saftrans_v1;
drop table saftrans_v1;
--pragma foreign_keys=on;
";
        /// <summary>
        /// Moves the v1 result table aside so SafTransResultTableDefinition can create the v2 shape
        /// under the original name.
        /// </summary>
        private static readonly string V1_to_V2_RenameSafTransResult = @"
--pragma foreign_keys=off;
alter table saftransresult rename to saftransresult_v1;
";
        /// <summary>
        /// Result rows are copied the same way, with responseDataFormat set to -1 for migrated
        /// rows, before the old table is dropped.
        /// </summary>
        private static readonly string V1_to_V2_RebuildSafTransResult = @"
insert into saftransresult (id, responseDataFormat, responseData, realRequestId)
select id, -1, responseData, realRequestId
from saftransresult_v1;
drop table saftransresult_v1;
pragma foreign_keys=on;
";

        /// <summary>
        /// Each row ties a searchHash inside a timeBlock to a request id and a status (the
        /// CbrCache_Status_* values). The unique index allows one row per hash per block, which is
        /// why PrepareRequestForCbr deletes before it inserts. timeBlock also drives cleanup.
        /// </summary>
        private static readonly string CbrCacheTableDefinition =
@"
create table cbrcache (
    rowid integer primary key not null,
    timeBlock text not null,
    searchHash blob not null,
    status integer not null default(0),
    requestId text not null default(''),
    insertTime text not null default(current_timestamp)
);

create index cbrcache_cleanup_IX on cbrcache (timeBlock);
create unique index cbrcache_match_IX on cbrcache (timeBlock, searchHash);
 ";

        /// <summary>
        /// Sets the ack time only while the caller's eventCounter still matches. If the record
        /// changed again after it was read, the counter has moved on and no row is touched, so the
        /// newer change stays unacknowledged.
        /// </summary>
        private static readonly string AcknowledgeRecordSql =
            "update saftrans set ackDtUtc = current_timestamp where id = @id and eventCounter = @eventCounter;";

        /// <summary>
        /// Compares timestamps as text, which is correct only because both sides use the yyyy-MM-dd
        /// HH:mm:ss form.
        /// </summary>
        private static readonly string CheckOnlineSinceSql =
            "select rowid from lastonline where lastOnlineTrans >= @cutoff";

        private static readonly DateTime minCutoff = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static readonly string GetLastOnlineSuccessSql = "select lastOnlineTrans from lastonline";

        /// <summary>
        /// insert or replace on the fixed rowid 1 overwrites the one row instead of adding a new
        /// one.
        /// </summary>
        private static readonly string RecordOnlineSuccessSql = "insert or replace into lastonline (rowid, lastOnlineTrans) values (1, current_timestamp)";

        /// <summary>
        /// Removes cache entries whose timeBlock is more than 30 minutes before the current time.
        /// </summary>
        private static readonly string CleanCbr_Sql = "delete from cbrcache where timeBlock < datetime(current_timestamp, '-30 minutes')";

        /// <summary>
        /// Removes an earlier entry for the same hash in either block, so a repeated request
        /// replaces it rather than colliding with the unique (timeBlock, searchHash) index.
        /// </summary>
        private static readonly string PrepareRequestForCbr_Delete_Sql =
@"delete from cbrcache where searchHash = @searchHash and (timeBlock = @timeBlock or timeBlock = @prevTimeBlock)";

        /// <summary>
        /// Inserts with the default status 0 (in progress) and returns the new rowid in the same
        /// batch; callers hold that rowid as the cache handle.
        /// </summary>
        private static readonly string PrepareRequestForCbr_Insert_Sql =
@"insert into cbrcache (timeBlock, searchHash, requestId) values (@timeBlock, @searchHash, @requestId); select last_insert_rowid();";

        /// <summary>
        /// The status = 0 guard makes this match no row if PrepareCbrReversal has already moved the
        /// entry on, and FinalizeRequestForCbr reports that through the affected-row count.
        /// </summary>
        private static readonly string FinalizeRequestForCbr_Success_Sql =
@"update cbrcache set status = 1, requestId = @requestId where rowid = @rowid and status = 0";

        private static readonly string FinalizeRequestForCbr_Failed_Sql =
@"delete from cbrcache where rowid = @rowid";

        /// <summary>
        /// Finds an entry for the hash in the current or previous block. Status 3 (reversal
        /// confirmed) is excluded, and rows inserted more than 15 minutes ago are ignored even when
        /// their block still matches.
        /// </summary>
        private static readonly string PrepareCbrReversal_Search_Sql =
@"select status, requestId, rowid from cbrcache where (timeBlock = @timeBlock or timeBlock = @prevTimeBlock) and searchHash = @searchHash and status in (0, 1, 2) and insertTime >= datetime(current_timestamp, '-15 minutes')";

        /// <summary>
        /// Sets status 3. It is used both when an in-progress entry is reversed at once and by
        /// FinalizeCbrReversal.
        /// </summary>
        private static readonly string PrepareCbrReversal_ReversalComplete_Sql =
@"update cbrcache set status = 3 where rowid = @rowid";

        /// <summary>
        /// Sets status 2: a completed entry that now has a reversal requested.
        /// </summary>
        private static readonly string PrepareCbrReversal_ReversalPending_Sql =
@"update cbrcache set status = 2 where rowid = @rowid";

        #endregion

        /// <summary>
        /// Disposes the manager and its connection only when disposing is true; otherwise nothing
        /// is released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mgr.Dispose();
            }
        }

        #region Constructor/singleton/initialization
        /// <summary>
        /// Resolves the data source. An empty name, a name starting with ':' (such as SQLite's
        /// :memory:) or an absolute path is kept as it is. Any other relative name is placed under
        /// a fixed Databases subfolder of the common application data folder, so "saf.db" becomes
        /// an absolute path ending in Databases\saf.db.
        /// </summary>
        public SQLiteSafDatabase(ILogger logger, string connectionString)
            : base(logger)
        {
            var conStrBuilder = new SQLiteConnectionStringBuilder(connectionString);
            var dataSource = conStrBuilder.DataSource;
            if (!string.IsNullOrEmpty(dataSource) &&
                dataSource[0] != ':' &&
                !Path.IsPathRooted(dataSource))
            {
                conStrBuilder.DataSource = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Pellaren\\Atlas\\Databases",
                    dataSource);
            }
            _connstr = conStrBuilder.ToString();
        }

        /// <summary>
        /// Reads the current journal mode and switches to WAL only when it differs, logging the old
        /// value. In SQLite, WAL mode stays set in the database file once applied.
        /// </summary>
        private void EnableWal()
        {
            var journalMode = mgr.GetPragma(null, "journal_mode");
            if (!"wal".Equals(Convert.ToString(journalMode), StringComparison.OrdinalIgnoreCase))
            {
                Log("Changing database journal_mode from '{0}' to 'wal'", journalMode);
                mgr.SetPragma(null, "journal_mode", "wal");
            }
        }

        /// <summary>
        /// Called only after the schema transaction has committed, because migration runs with
        /// foreign keys turned off.
        /// </summary>
        private void EnableForeignKeys()
        {
            mgr.SetPragma(null, "foreign_keys", true);
        }

        /// <summary>
        /// Opens the single connection, wraps it in mgr and brings the schema to CurrentDbVersion
        /// inside one transaction. application_id stamps the file. auto_vacuum incremental is what
        /// lets PerformMaintenance release free pages, though SQLite applies it only to a database
        /// that has no tables yet, or after a VACUUM.
        /// </summary>
        public void InitializeDatabase()
        {
            var conn = new SQLiteConnection(_connstr).OpenAndReturn();
            mgr = new SQLiteDatabaseManager(conn);
            mgr.SetPragma(null, "application_id", 1395017216L);
            mgr.SetPragma(null, "auto_vacuum", "incremental");
            EnableWal();
            // Foreign key enforcement is turned off while tables are renamed, dropped and rebuilt;
            // EnableForeignKeys turns it back on after the commit.
            mgr.SetPragma(null, "foreign_keys", false);
            // Holds the version tried in the previous pass. If a step leaves user_version
            // unchanged, the next pass sees the same value and throws instead of looping forever.
            int? lastFail = null;
            try
            {
                using (var trans = mgr.BeginTransaction())
                {
                    var userDbVersion = mgr.GetUserVersion(trans);
                    // Each step sets user_version itself. For example, a v1 file runs
                    // UpgradeFromDbVersion1, which sets 2, and the loop exits; a new empty file
                    // reports 0 and goes straight to the v2 schema.
                    while (userDbVersion != CurrentDbVersion)
                    {
                        Log("Upgrading database from version {0}", userDbVersion);
                        if (lastFail == userDbVersion)
                        {
                            throw new InvalidOperationException(
                                string.Format(conn.FileName +
                                              " database schema upgrade process malfunction at version {0}",
                                    userDbVersion));
                        }
                        lastFail = userDbVersion;
                        switch (userDbVersion)
                        {
                            case CurrentDbVersion:
                                break;
                            case 0:
                                CreateNewDatabase(trans);
                                break;
                            case 1:
                                UpgradeFromDbVersion1(trans);
                                break;
                            // Any other value, such as a version newer than this code knows, is
                            // rejected rather than guessed at.
                            default:
                                throw new InvalidOperationException(
                                    string.Format(conn.FileName + " database schema is unknown version {0}!",
                                        userDbVersion));
                        }
                        userDbVersion = mgr.GetUserVersion(trans);
                    }
                    // The whole migration commits at once. An exception disposes the transaction
                    // without a commit, which rolls the file back to its previous schema.
                    trans.Commit();
                }
                EnableForeignKeys();
            }
            catch
            {
                // don't leave cxn open on schema upgrade failure
                if (conn != null)
                {
                    conn.Close();
                }
                conn = null;
                throw;
            }
        }

        /// <summary>
        /// Creates all four tables in the caller's transaction and sets user_version last, so a
        /// failure before that point leaves the version at 0.
        /// </summary>
        private void CreateNewDatabase(SQLiteTransaction trans)
        {
            mgr.ExecuteNonQuery(trans, SafTransTableDefinition);
            mgr.ExecuteNonQuery(trans, SafTransResultTableDefinition);
            mgr.ExecuteNonQuery(trans, LastOnlineTableDefinition);
            mgr.ExecuteNonQuery(trans, CbrCacheTableDefinition);
            mgr.SetUserVersion(trans, CurrentDbVersion);
        }

        /// <summary>
        /// Moves each v1 table aside, creates the v2 table under the original name, copies the rows
        /// and drops the old table. The v1 indexes are dropped first because SQLite index names are
        /// database-wide and the v2 definition recreates them under the same names. lastonline and
        /// cbrcache are created here because the v1 schema did not have them.
        /// </summary>
        private void UpgradeFromDbVersion1(SQLiteTransaction trans)
        {
            mgr.ExecuteNonQuery(trans, V1_to_V2_RenameSafTrans);
            mgr.ExecuteNonQuery(trans, SafTransTableDefinition);
            mgr.ExecuteNonQuery(trans, V1_to_V2_RebuildSafTrans);
            mgr.ExecuteNonQuery(trans, V1_to_V2_RenameSafTransResult);
            mgr.ExecuteNonQuery(trans, SafTransResultTableDefinition);
            mgr.ExecuteNonQuery(trans, V1_to_V2_RebuildSafTransResult);
            mgr.ExecuteNonQuery(trans, LastOnlineTableDefinition);
            mgr.ExecuteNonQuery(trans, CbrCacheTableDefinition);
            mgr.SetUserVersion(trans, CurrentDbVersion);
        }

        /// <summary>
        /// Mark a saf request record as acknowledged, i.e.the recipient has received our AppendSafResponse reply
        /// </summary>
        /// <param name="id">The database ID of the record to acknowledge</param>
        /// <param name="eventCounter">The current event counter on the record. Failure to match will result in it
        /// not being acknowledged to guard against lost updates</param>
        public void AcknowledgeRecord(long id, int eventCounter)
        {
            // The update touches no row when the id is unknown or the counter differs, and the
            // caller is not told which case occurred.
            mgr.ExecuteNonQuery(null, AcknowledgeRecordSql,
                new SQLiteParameter("@id", id),
                new SQLiteParameter("@eventCounter", eventCounter));
        }

        /// <summary>
        /// Start a request as a "follow-up" to or "void" of an already-received saf message.
        /// This checks whether there is such a message in our database and whether it has any record of
        /// being possibly received by the issuer.if there is, return either success or "request pending"
        /// or "request declined".if the request is not pending, this method will return the real (issuer)
        /// request id as evidence that no voiding action is necessary.
        /// In all cases, this method performs a lookup and returns its result without altering the record.
        /// </summary>
        /// <param name="requestTypeId">Request type database ID</param>
        /// <param name="requestId">SAF request ID of original message</param>
        /// <param name="realRequestId">If successful, RealRequestId from the prior request</param>
        /// <returns>SAFEC_NoError, SAFEC_RequestPending, SAFEC_RequestDeclined, SAFEC_RequestComplete, SAFEC_RequestNotFound...</returns>
        public SafErrorCode BeginFollowOnWithSafRequestId(int requestTypeId, string requestId, out string realRequestId)
        {
            // The lookup runs under the lock inside a transaction that is never committed. Nothing
            // is written, so disposing the transaction only ends the read. The row is parsed after
            // the lock is released.
            DataRow row;
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    row = _BeginFollowOnWithSafRequestId_DBLookup(trans, requestTypeId, requestId);
                }
            }
            return _BeginFollowOnWithSafRequestId_ParseResult(row, out realRequestId);
        }

        /// <summary>
        /// Does the same lookup and mapping but reuses the caller's transaction; CreateRecord calls
        /// it while already holding SyncRoot.
        /// </summary>
        private SafErrorCode _BeginFollowOnWithSafRequestId_ExistingTrans(
            SQLiteTransaction trans, int requestTypeId, string requestId, out string realRequestId)
        {
            var row = _BeginFollowOnWithSafRequestId_DBLookup(trans, requestTypeId, requestId);
            return _BeginFollowOnWithSafRequestId_ParseResult(row, out realRequestId);
        }

        /// <summary>
        /// Uses a left join so a record without a result row is still returned, with its result
        /// columns null.
        /// </summary>
        private DataRow _BeginFollowOnWithSafRequestId_DBLookup(
            SQLiteTransaction trans, int requestTypeId, string requestId)
        {
            var row = mgr.ExecuteDataRow(trans,
                @"select * from saftrans t
    left join saftransresult r on r.id = t.id
where
    t.requestTypeId = @requestTypeId
    and t.safRequestId = @requestId
;",
                new SQLiteParameter("@requestTypeId", requestTypeId),
                new SQLiteParameter("@requestId", requestId));
            return row;
        }

        /// <summary>
        /// Maps the stored status to a follow-on answer. For example, Pending with OnlineIncomplete
        /// returns RequestDeclined plus the stored realRequestId, while Pending with NoResponse
        /// returns RequestPending and a null id. A Pending row with any other response status falls
        /// out of the inner switch and ends at UnknownError. Archived and archive-pending rows
        /// report RequestNotFound.
        /// </summary>
        private SafErrorCode _BeginFollowOnWithSafRequestId_ParseResult(
            DataRow dr, out string realRequestId)
        {
            if (dr == null)
            {
                realRequestId = null;
                return SafErrorCode.RequestNotFound;
            }
            var statusId = (SafCompletionStatus)Convert.ToInt32(dr["statusId"]);
            var responseStatusId = (SafResponseStatus)Convert.ToInt32(dr["responseStatusId"]);
            switch (statusId)
            {
                case SafCompletionStatus.ArchivePending:
                case SafCompletionStatus.Archived:
                    realRequestId = null;
                    return SafErrorCode.RequestNotFound;

                case SafCompletionStatus.Pending:
                    switch (responseStatusId)
                    {
                        case SafResponseStatus.NoResponse:
                        case SafResponseStatus.OfflineIncomplete:
                        case SafResponseStatus.OfflineComplete:
                            realRequestId = null;
                            return SafErrorCode.RequestPending;
                        case SafResponseStatus.OnlineIncomplete:
                            realRequestId = NullableConvert.String(dr["realRequestId"]);
                            return SafErrorCode.RequestDeclined;
                    }
                    break;

                case SafCompletionStatus.Complete:
                    realRequestId = NullableConvert.String(dr["realRequestId"]);
                    return SafErrorCode.NoError;

                case SafCompletionStatus.Voiding:
                    realRequestId = null;
                    return SafErrorCode.RequestVoiding;

                case SafCompletionStatus.Voided:
                    realRequestId = null;
                    return SafErrorCode.RequestVoided;
            }
            realRequestId = null;
            return SafErrorCode.UnknownError;
        }

        /// <summary>
        /// Converts to UTC before formatting; ToUniversalTime treats a value of kind Unspecified as
        /// local time.
        /// </summary>
        private static string ToSQLiteDateTime(DateTime dt)
        {
            return dt.ToUniversalTime().ToString(SQLiteDateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Cause a record to be voided with the given request type and request id.
        /// </summary>
        /// <param name="requestTypeId">Request type database ID</param>
        /// <param name="requestId">SAF request ID of message to void</param>
        /// <param name="realRequestId">Real request ID from prior record, if return code is SAFEC_NoError</param>
        /// <param name="prevRequestIdType">Type of the prior request id, which will come from the request to void or from the RealRequestId on that request</param>
        /// <param name="prevRequestId">Prior request id, which will come from the request to void or from the RealRequestId on that request</param>
        /// <returns>If found and not locked, the request will be voided (marked as complete). If found and locked, there will be an exception.</returns>
        /// <remarks>In all cases, after this is called, if prevRequestIdType is RequestIdType.None, the void should return immediate success</remarks>
        public SafErrorCode BeginVoidWithSafRequestId(
            int requestTypeId, string requestId, out string realRequestId,
            out RequestIdType prevRequestIdType, out string prevRequestId)
        {
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    // lockStatusId is 1 while a replay lock is held, meaning lockInstanceId > 0
                    // and lockDtUtc within the last 15 minutes. Older locks count as expired.
                    var row = mgr.ExecuteDataRow(trans,
                        @"select *,
    case when lockInstanceId > 0 and lockDtUtc >= datetime(current_timestamp, '-15 minutes') then 1 else 0 end as lockStatusId
from saftrans t
    left join saftransresult r on r.id = t.id
where
    t.requestTypeId = @requestTypeId
    and t.safRequestId = @requestId
;",
                        new SQLiteParameter("@requestTypeId", requestTypeId),
                        new SQLiteParameter("@requestId", requestId));
                    // A missing record still commits the read-only transaction and returns
                    // RequestNotFound with prevRequestIdType None.
                    if (row == null)
                    {
                        trans.Commit();
                        realRequestId = null;
                        prevRequestIdType = RequestIdType.None;
                        prevRequestId = null;
                        return SafErrorCode.RequestNotFound;
                    }
                    var noVoidCode = (NoVoidCode)Convert.ToInt32(row["noVoidCode"]);
                    // Only records with no void restriction, or records that are themselves void
                    // requests, can go further; any other code returns RequestNotVoidable without
                    // touching the row.
                    if (noVoidCode != NoVoidCode.None && noVoidCode != NoVoidCode.VoidRequest)
                    {
                        trans.Commit();
                        realRequestId = null;
                        prevRequestIdType = RequestIdType.None;
                        prevRequestId = null;
                        return SafErrorCode.RequestNotVoidable;
                    }
                    // The double cast first unboxes the 64-bit integer SQLite returns, then
                    // converts it to the enum.
                    prevRequestIdType = (RequestIdType)(long)row["parentRequestIdTypeId"];
                    prevRequestId = NullableConvert.String(row["parentRequestId"]);
                    var statusId = (SafCompletionStatus)Convert.ToInt32(row["statusId"]);
                    switch (statusId)
                    {
                        case SafCompletionStatus.Pending:
                            {
                                SafErrorCode ret;
                                // An unlocked ordinary pending record is set to status 4 and its
                                // lock fields cleared, which this method reports as RequestVoided.
                                // A locked record, or a pending void request, is left unchanged
                                // and reported as RequestPending.
                                if (Convert.ToInt32(row["lockStatusId"]) == 0 && noVoidCode != NoVoidCode.VoidRequest)
                                {
                                    mgr.ExecuteNonQuery(trans,
                                        @"update saftrans set updateDtUtc = current_timestamp, lockInstanceId = 0, lockDtUtc = '', statusId = 4 where id = @id",
                                        new SQLiteParameter("@id", row["id"]));
                                    ret = SafErrorCode.RequestVoided;
                                }
                                else
                                {
                                    ret = SafErrorCode.RequestPending;
                                }
                                trans.Commit();
                                realRequestId = null;
                                return ret;
                            }

                        // Nothing changes for a completed record; its stored real request id is
                        // returned so the caller can void using it.
                        case SafCompletionStatus.Complete:
                            trans.Commit();
                            realRequestId = NullableConvert.String(row["realRequestId"]);
                            return SafErrorCode.NoError;

                        case SafCompletionStatus.Voiding:
                            // looks sketchy but... subsequent cancel-request reversals for the
                            // same original saf request id should have the original saf request id,
                            // but not the saf request id of the preceding cancel-request. So if
                            // this record is a cancel-request, find the one that's already been
                            // submitted and return the SAF request id that can be used to cancel it.
                            realRequestId = (string)mgr.ExecuteScalar(trans,
                                "select safRequestId from saftrans where requestTypeId = @requestTypeId and parentRequestId = @requestId",
                                new SQLiteParameter("@requestTypeId", requestTypeId),
                                new SQLiteParameter("@requestId", requestId));
                            trans.Commit();
                            return SafErrorCode.RequestVoiding;

                        case SafCompletionStatus.Voided:
                            trans.Commit();
                            realRequestId = null;
                            return SafErrorCode.RequestVoided;

                        case SafCompletionStatus.ArchivePending:
                        case SafCompletionStatus.Archived:
                            trans.Commit();
                            realRequestId = null;
                            return SafErrorCode.RequestNotFound;

                        // Unknown status values roll back, although nothing has been written in
                        // this transaction.
                        default:
                            trans.Rollback();
                            realRequestId = null;
                            return SafErrorCode.UnknownError;
                    }
                }
            }
        }

        #endregion

        #region Record Handling

        /// <summary>
        /// Create a saf request record
        /// </summary>
        /// <param name="requestTypeId">Request type database ID</param>
        /// <param name="safRequestId">Request ID as obtained by sending a request to a System/Pay issuer</param>
        /// <param name="noVoidCode">Void mode from original request</param>
        /// <param name="requestDataFormat">Format of saved request data</param>
        /// <param name="requestData">NOOD of saved request data</param>
        /// <param name="parentRequestIdType">Parent request id type, specifies whether parentRequestId is a real request ID or SAF request ID</param>
        /// <param name="parentRequestId">Parent original message request id, if applicable, else null</param>
        /// <param name="initial_result">Initial result</param>
        /// <param name="id">The database ID of the new record</param>
        /// <returns>SAFEC_NoError...</returns>
        /// <remarks>
        /// When voiding a previous request, the following occurs:
        ///     previous record is returned from the database and checked for a RetryAfter time
        ///     if it is not set, the only valid database status for the record is DC_SAF_RESPONSE_NONE
        ///         (i.e. no response from the issuer)
        ///         If this is not the case, the method fails with SAFEC_RequestNotVoidable
        ///                 (This means that explicit database records are only needed for two-step transactions)
        ///     The database ID of the previous record is returned as the parent request ID.
        ///     If the previous record has a real request id, it is _mandatory_ that the void
        ///         SAF send request to the issuer contain the real request ID.
        ///     If the previous record has only the SAF request id, it is Strongly Recommended that the
        ///         issuer use the user-supplied SAF request ID for the void request to minimize the
        ///         number of extra database records for seen messages.
        /// If it is determined that there exists a previous request which is complete, the method returns information about it
        ///     as if AppendSafResponse had been called.If the resulting response status from this method indicates
        ///     online success, the SafClient will cancel the request to void the transaction.
        ///
        /// LOCKING
        /// This method does not lock the new request implicitly.When the replay thread notices a new record
        /// it will lock the record to prevent the original processing thread from trying to use it at the same time.
        /// </remarks>
        public SafErrorCode CreateRecord(
            int requestTypeId, string safRequestId, NoVoidCode noVoidCode,
            int requestDataFormat, byte[] requestData,
            RequestIdType parentRequestIdType, string parentRequestId,
            SafReplayResultData initial_result,
            out long id)
        {
            // RetryAfter must have a value, because .Value throws on null. MinValue means replay
            // as soon as possible: it becomes the current UTC time, which passes the
            // retryAfterDtUtc <= current_timestamp test in GetRecordsToReplay.
            var retryAfter = initial_result.RetryAfter.Value;
            if (retryAfter == DateTime.MinValue)
            {
                retryAfter = DateTime.UtcNow;
            }

            var responseStatus = initial_result.ResponseStatus;
            var responseDataFormat = initial_result.ResponseDataFormat;
            var responseData = initial_result.ResponseData;
            var realRequestId = initial_result.RealRequestId;
            // Checked before the lock is taken, so bad arguments fail without touching the
            // database.
            ValidateCreateResponseStatusAndData(responseStatus, responseData, realRequestId);
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    // Handles a void whose target is named by SAF request id. The target's state
                    // decides whether the void is settled here or a new void record has to be
                    // inserted.
                    if (noVoidCode == NoVoidCode.VoidRequest && parentRequestIdType == RequestIdType.Saf)
                    {
                        var voidee = mgr.ExecuteDataRow(trans,
                            @"select *,
    case when lockInstanceId > 0 and lockDtUtc >= datetime(current_timestamp, '-15 minutes') then 1 else 0 end as lockStatusId
from saftrans t
    left join saftransresult r on r.id = t.id
where
    t.requestTypeId = @requestTypeId
    and t.safRequestId = @requestId
;",
                            new SQLiteParameter("@requestTypeId", requestTypeId),
                            new SQLiteParameter("@requestId", parentRequestId));
                        if (voidee == null)
                        {
                            id = 0;
                            realRequestId = null;
                            return SafErrorCode.RequestNotFound;
                        }
                        var statusId = (SafCompletionStatus)Convert.ToInt32(voidee["statusId"]);
                        var lockStatus = (SafLockStatus)Convert.ToInt32(voidee["lockStatusId"]);
                        switch (statusId)
                        {
                            case SafCompletionStatus.Voided:
                                trans.Commit();
                                id = 0;
                                realRequestId = null;
                                return SafErrorCode.RequestVoided;

                            case SafCompletionStatus.Pending:
                                // a voidee with no-void code 1 is not voided here, only the new record is created
                                if ((long)voidee["noVoidCode"] != 1)
                                {
                                    // An unlocked target is marked Voided, and the call returns
                                    // without inserting anything. A locked target is marked
                                    // Voiding and execution falls through to insert the void
                                    // record with its SAF parent. When the target's replay ends,
                                    // UnlockRecord either repoints that child or closes it.
                                    mgr.ExecuteNonQuery(trans, @"
update saftrans set
    updateDtUtc = current_timestamp,
    statusId = @newStatusId
where id = @id",
                                        new SQLiteParameter("@id", voidee["id"]),
                                        new SQLiteParameter("@newStatusId",
                                            lockStatus == SafLockStatus.Locked
                                                ? (int)SafCompletionStatus.Voiding
                                                : (int)SafCompletionStatus.Voided));
                                    if (lockStatus != SafLockStatus.Locked)
                                    {
                                        trans.Commit();
                                        id = 0;
                                        realRequestId = null;
                                        return SafErrorCode.RequestVoided;
                                    }
                                }
                                break;

                            // A void is already under way, so the target's own SAF request id is
                            // returned.
                            case SafCompletionStatus.Voiding:
                                trans.Commit();
                                id = 0;
                                realRequestId = (string)voidee["safRequestId"];
                                return SafErrorCode.RequestVoiding;

                            // The target completed, so the new void record will reference it by
                            // its real request id instead.
                            case SafCompletionStatus.Complete:
                                parentRequestId = (string)voidee["realRequestId"];
                                parentRequestIdType = RequestIdType.Real;
                                break;

                            case SafCompletionStatus.ArchivePending:
                            case SafCompletionStatus.Archived:
                                trans.Commit();
                                id = 0;
                                realRequestId = null;
                                return SafErrorCode.RequestNotFound;

                            default:
                                trans.Rollback();
                                id = 0;
                                realRequestId = null;
                                return SafErrorCode.UnknownError;
                        }
                    }
                    else if (parentRequestIdType == RequestIdType.Saf)
                    {
                        string newParentRequestId;
                        var err = _BeginFollowOnWithSafRequestId_ExistingTrans(trans, requestTypeId, parentRequestId, out newParentRequestId);
                        if (err == SafErrorCode.NoError)
                        {
                            parentRequestIdType = RequestIdType.Real;
                            parentRequestId = newParentRequestId;
                        }
                        else if (err != SafErrorCode.RequestPending && err != SafErrorCode.RequestDeclined)
                        {
                            id = 0;
                            return err;
                        }
                    }

                    // The new row starts with statusId 1 (pending), and its id comes from
                    // last_insert_rowid in the same command batch.
                    id = (long)mgr.ExecuteScalar(trans, @"
insert into saftrans (
    safRequestId,
    requestTypeId,
    noVoidCode,
    requestDataFormat,
    requestData,
    statusId,
    responseStatusId,
    parentRequestIdTypeId,
    parentRequestId,
    retryAfterDtUtc
)
values (@safRequestId, @requestTypeId, @noVoidCode, @requestDataFormat, @requestData, 1, @responseStatusId, @parentRequestIdTypeId, @parentRequestId, @retryAfterDtUtc);
select last_insert_rowid();
",
                        new SQLiteParameter("@safRequestId", safRequestId),
                        new SQLiteParameter("@requestTypeId", requestTypeId),
                        new SQLiteParameter("@noVoidCode", (int)noVoidCode),
                        new SQLiteParameter("@requestDataFormat", requestDataFormat),
                        new SQLiteParameter("@requestData", requestData),
                        new SQLiteParameter("@responseStatusId", (int)responseStatus),
                        new SQLiteParameter("@parentRequestIdTypeId", (int)parentRequestIdType),
                        new SQLiteParameter("@parentRequestId", parentRequestId),
                        new SQLiteParameter("@retryAfterDtUtc", ToSQLiteDateTime(retryAfter))
                    );

                    // A result row is written only when an initial response exists, so lookups see
                    // null result columns for requests that were never answered.
                    if (responseStatus != SafResponseStatus.NoResponse)
                    {
                        mgr.ExecuteNonQuery(trans,
                            "insert into saftransresult (id, responseDataFormat, responseData, realRequestId) values (@id, @responseDataFormat, @responseData, @realRequestId)",
                            new SQLiteParameter("@id", id),
                            new SQLiteParameter("@responseDataFormat", responseDataFormat),
                            new SQLiteParameter("@responseData", responseData),
                            new SQLiteParameter("@realRequestId", realRequestId));
                    }

                    trans.Commit();
                    return SafErrorCode.NoError;
                }
            }
        }

        /// <summary>
        /// A database null becomes a null DateTime; any other value must be text in
        /// SQLiteDateTimeFormat.
        /// </summary>
        private static DateTime? ToNullableDateTime(object o, DateTimeKind kind)
        {
            return NullableConvert.IsNullValue(o)
                ? default(DateTime?)
                : ToDateTime(o, kind);
        }

        /// <summary>
        /// Parses the stored text exactly. With Utc kind the text is assumed to be UTC and the
        /// value comes back as Utc. The string cast fails on a database null, and the calls here
        /// pass only not-null columns or values ToNullableDateTime has already filtered.
        /// </summary>
        private static DateTime ToDateTime(object o, DateTimeKind kind)
        {
            var s = (string)o;
            var styles = kind == DateTimeKind.Local
                ? DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal
                : kind == DateTimeKind.Utc
                    ? DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal
                    : DateTimeStyles.None;
            return DateTime.ParseExact(s, SQLiteDateTimeFormat, DateTimeFormatInfo.InvariantInfo, styles);
        }

        /// <summary>
        /// Reads a lockStatusId column, so it accepts only rows from queries that compute it, such
        /// as GetRecordRow_Select and GetUpdatedRecords. A null row gives null. responseData and
        /// realRequestId come from the left-joined result table and may be null.
        /// </summary>
        private static SafRequestRecord RequestRecordFromDatabase(DataRow dr)
        {
            if (dr == null)
            {
                return null;
            }
            return new SafRequestRecord
            {
                id = (long)dr["id"],
                safRequestId = (string)dr["safRequestId"],
                requestTypeId = Convert.ToInt32(dr["requestTypeId"]),
                noVoidCode = (NoVoidCode)Convert.ToInt32(dr["noVoidCode"]),
                requestData = (byte[])dr["requestData"],
                completionStatus = (SafCompletionStatus)Convert.ToInt32(dr["statusId"]),
                lockStatus = (SafLockStatus)Convert.ToInt32(dr["lockStatusId"]),
                responseStatus = (SafResponseStatus)Convert.ToInt32(dr["responseStatusId"]),
                parentRequestId = NullableConvert.String(dr["parentRequestId"]),
                parentRequestIdType = (RequestIdType)Convert.ToInt32(dr["parentRequestIdTypeId"]),
                rejectCount = Convert.ToInt32(dr["rejectCount"]),
                poisonCount = (int)(long)dr["poisonCount"],
                retryAfter = ToNullableDateTime(dr["retryAfterDtUtc"], DateTimeKind.Utc),
                eventCounter = Convert.ToInt32(dr["eventCounter"]),
                ackDate = ToNullableDateTime(dr["ackDtUtc"], DateTimeKind.Utc),
                updateDate = ToDateTime(dr["updateDtUtc"], DateTimeKind.Utc),
                createDate = ToDateTime(dr["createDtUtc"], DateTimeKind.Utc),
                replayDate = ToDateTime(dr["replayDtUtc"], DateTimeKind.Utc),
                responseData = (byte[])NullableConvert.CastRef<byte[]>(dr["responseData"]),
                realRequestId = NullableConvert.String(dr["realRequestId"])
            };
        }

        /// <summary>
        /// Shared prefix ending in "where "; each caller appends its own condition. lockStatusId
        /// uses the same 15-minute expiry rule as LockRecord.
        /// </summary>
        private const string GetRecordRow_Select =
            @"select *,
    case when lockInstanceId > 0 and lockDtUtc >= datetime(current_timestamp, '-15 minutes') then 1 else 0 end as lockStatusId
from saftrans t
    left join saftransresult r on r.id = t.id
where ";

        private DataRow GetRecordRow(SQLiteTransaction trans, long id)
        {
            return mgr.ExecuteDataRow(trans, GetRecordRow_Select + "t.id = @id;",
                new SQLiteParameter("@id", id));
        }

        private DataRow GetRecordRow(SQLiteTransaction trans, int requestTypeId, string safRequestId)
        {
            return mgr.ExecuteDataRow(trans, GetRecordRow_Select + "t.safRequestId = @safRequestId and t.requestTypeId = @requestTypeId;",
                new SQLiteParameter("@safRequestId", safRequestId),
                new SQLiteParameter("@requestTypeId", requestTypeId));
        }

        private SafRequestRecord GetRecord(SQLiteTransaction trans, long id)
        {
            return RequestRecordFromDatabase(GetRecordRow(trans, id));
        }

        private SafRequestRecord GetRecordBySafRequestId(SQLiteTransaction trans, int requestTypeId, string safRequestId)
        {
            return RequestRecordFromDatabase(GetRecordRow(trans, requestTypeId, safRequestId));
        }

        /// <summary>
        /// Reads under SyncRoot without a transaction; the private overload accepts a null
        /// transaction for this.
        /// </summary>
        public SafRequestRecord GetRecord(long id)
        {
            lock (mgr.SyncRoot)
            {
                return GetRecord(null, id);
            }
        }

        public SafRequestRecord GetRecordBySafRequestId(int requestTypeId, string safRequestId)
        {
            lock (mgr.SyncRoot)
            {
                return GetRecordBySafRequestId(null, requestTypeId, safRequestId);
            }
        }

        /// <summary>
        /// Returns ids only, in replay order: records without a SAF parent first, then by
        /// replayDtUtc and id. LockRecord sets replayDtUtc to now, so a record just tried moves
        /// behind the others. Rows with a SAF parent are listed, but LockRecord refuses them until
        /// UnlockRecord repoints them. A count equal to the maximum is still included.
        /// </summary>
        public long[] GetRecordsToReplay(int maxRejectCount, int maxPoisonCount)
        {
            DataTable dt;
            lock (mgr.SyncRoot)
            {
                dt = mgr.ExecuteDataTable(null, @"select id
from saftrans
where
    statusId in (1, 5)    -- SAFCS_PENDING or SAFCS_ARCHIVE_PENDING
    and retryAfterDtUtc <= current_timestamp -- not too soon
    and rejectCount <= @maxRejectCount -- not given up
    and poisonCount <= @maxPoisonCount -- not too toxic
order by
    case when parentRequestIdTypeId = 2 then 2 else 1 end, -- be smarter
    replayDtUtc,
    id",
                    new SQLiteParameter("@maxRejectCount", maxRejectCount),
                    new SQLiteParameter("@maxPoisonCount", maxPoisonCount));
            }
            return dt.Rows.Cast<DataRow>().Select(dr => ((long)dr["id"])).ToArray();
        }

        /// <summary>
        /// Returns every record not yet acknowledged, with its result. New records and each
        /// UnlockRecord leave ackDtUtc null, so a record reappears here after each event until it
        /// is acknowledged with its current eventCounter.
        /// </summary>
        public SafRequestRecord[] GetUpdatedRecords()
        {
            DataTable dt;
            lock (mgr.SyncRoot)
            {
                dt = mgr.ExecuteDataTable(null, @"select *,
    case when lockInstanceId > 0 and lockDtUtc >= datetime(current_timestamp, '-15 minutes') then 1 else 0 end as lockStatusId
from saftrans t
    left join saftransresult r on r.id = t.id
where
    ackDtUtc is null
");
            }
            return dt.Rows.Cast<DataRow>().Select(dr => RequestRecordFromDatabase(dr)).ToArray();
        }

        public bool HasUpdatedRecords()
        {
            lock (mgr.SyncRoot)
            {
                // exists() yields the integer 0 or 1, which comes back as a 64-bit value.
                return 1 == (long)mgr.ExecuteScalar(null, "select exists(select 1 from saftrans where ackDtUtc is null)");
            }
        }

        /// <summary>
        /// Tries to lock with a single guarded update: the row must exist, hold no unexpired lock,
        /// be pending or archive-pending, and not wait on a SAF parent. On success the lock time
        /// text becomes the handle that UnlockRecord must present. replayDtUtc is also set to now,
        /// which pushes the row back in replay order.
        /// </summary>
        public SafErrorCode LockRecord(long id, out object lock_handle, out SafRequestRecord record)
        {
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    mgr.ExecuteNonQuery(trans, @"update saftrans set
    updateDtUtc = current_timestamp,
    replayDtUtc = current_timestamp,
    lockInstanceId = 1,
    lockDtUtc = current_timestamp
where
    id = @id -- the record we want to lock
    and not (lockInstanceId > 0 and lockDtUtc >= datetime(current_timestamp, '-15 minutes')) -- not currently locked
    and statusId in (1, 5) -- SAFCS_PENDING or SAFCS_ARCHIVE_PENDING
    and parentRequestIdTypeId != 2 -- not SAFRIT_SAF
;",
                        new SQLiteParameter("@id", id));
                    // Changes counts the rows touched by the last statement; because id is the
                    // primary key, only 0 or 1 is expected.
                    int changes = mgr.Connection.Changes;
                    if (changes > 1)
                    {
                        throw new Exception("Update statement somehow updated " + changes + " rows!");
                    }
                    // The row is re-read in the same transaction either way: on success it is the
                    // locked record, and on failure it explains why the lock was refused.
                    var lockRow = GetRecordRow(trans, id);
                    var result = RequestRecordFromDatabase(lockRow);
                    trans.Commit();

                    // if there is one update, we now have exclusive access to the record
                    if (changes == 1)
                    {
                        record = result;
                        lock_handle = lockRow["lockDtUtc"];
                        return SafErrorCode.NoError;
                    }

                    lock_handle = null;
                    record = null;

                    // we failed to lock the record.  Why did this happen?
                    if (result == null)
                    {
                        return SafErrorCode.RequestNotFound;
                    }
                    // Lock state is checked before completion status, so a locked pending record
                    // reports RecordLocked.
                    if (result.lockStatus == SafLockStatus.Locked)
                    {
                        return SafErrorCode.RecordLocked;
                    }
                    switch (result.completionStatus)
                    {
                        case SafCompletionStatus.Complete:
                            return SafErrorCode.RequestComplete;

                        case SafCompletionStatus.Voiding:
                            return SafErrorCode.RequestVoiding;

                        case SafCompletionStatus.Voided:
                            return SafErrorCode.RequestVoided;

                        // A pending or archive-pending record that is unlocked but was refused
                        // must have a SAF parent, and reports RequestPending; any remaining status
                        // reports UnknownError.
                        default:
                            if (result.parentRequestIdType == RequestIdType.Saf)
                            {
                                return SafErrorCode.RequestPending;
                            }
                            else
                            {
                                return SafErrorCode.UnknownError;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Runs four separate steps, each under its own lock so other callers can interleave: purge
        /// old answered records, purge records orphaned from their SAF parent, purge old cache
        /// rows, then vacuum some free pages.
        /// </summary>
        public void PerformMaintenance(SafMaintenanceConfig config)
        {
            lock (mgr.SyncRoot)
            {
                // Deletes records last updated before the sliding-expiration cutoff whose
                // responseStatusId is above 1; records at 1 or below are kept however old they
                // are. Their result rows go with them through the cascade.
                int archived = mgr.ExecuteNonQuery(null, "delete from saftrans where updateDtUtc < @cutoff and responseStatusId > 1",
                    new SQLiteParameter("@cutoff", ToSQLiteDateTime(config.SlidingExpiration)));
                Log("Old-record purge removed {0} records", archived);
            }
            // Deleting a record can orphan records that named it as their SAF parent, and those
            // can orphan their own children. The purge therefore repeats until a pass removes
            // nothing, for at most 100 passes.
            for (int i = 0; i < 100; ++i)
            {
                lock (mgr.SyncRoot)
                {
                    int unreachable = mgr.ExecuteNonQuery(null, @"delete from saftrans where saftrans.parentRequestIdTypeId = 2 and not exists(select 1 from saftrans stp where stp.requestTypeId = saftrans.requestTypeId and stp.safRequestId = saftrans.parentRequestId)");
                    Log("Unreachable-record purge removed {0} records", unreachable);
                    if (unreachable <= 0)
                    {
                        break;
                    }
                }
            }
            lock (mgr.SyncRoot)
            {
                int removed = mgr.ExecuteNonQuery(null, CleanCbr_Sql);
                Log("CBR cache purge removed {0} records", removed);
            }
            lock (mgr.SyncRoot)
            {
                // Vacuums only the free pages beyond 1/75 of the file. Example: page_count 7500
                // gives a threshold of 100, so with freelist_count 130 the delta is 30 and about
                // 30 pages are released. Integer division makes the threshold 0 for files under 75
                // pages.
                var fsize = Convert.ToInt32(mgr.GetPragma(null, "page_count"));
                var fcount = Convert.ToInt32(mgr.GetPragma(null, "freelist_count"));
                var percent = fsize / 75;
                var delta = fcount - percent;
                if (delta > 0)
                {
                    var sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    mgr.CallPragma(null, "incremental_vacuum", delta);
                    sw.Stop();
                    var fcountAfter = Convert.ToInt32(mgr.GetPragma(null, "freelist_count"));
                    Log("page_count = {0}, free_count = {1}; incremental vaccuum took {2} and now free_count = {3}",
                        fsize, fcount, sw.Elapsed, fcountAfter);
                }
            }
        }

        /// <summary>
        /// Ends one replay attempt on a record locked by LockRecord. If the lock is no longer held
        /// with the same handle, it returns LockBroken and the uncommitted transaction is
        /// discarded. Otherwise, in one transaction, it may store the result, update child records
        /// that reference this record by SAF request id, then update the record itself and release
        /// the lock.
        /// </summary>
        public SafErrorCode UnlockRecord(long id, object lock_handle, SafReplayResultData replay_result)
        {
            var responseStatus = replay_result.ResponseStatus;
            var responseDataFormat = replay_result.ResponseDataFormat;
            var responseData = replay_result.ResponseData;
            var realRequestId = replay_result.RealRequestId;
            var retryAfter = replay_result.RetryAfter;
            // MinValue means retry now. A null RetryAfter is kept and stored as null, which takes
            // the record out of GetRecordsToReplay.
            if (retryAfter == DateTime.MinValue)
            {
                retryAfter = DateTime.UtcNow;
            }
            ValidateUnlockResponseStatusAndData(responseStatus, responseData, realRequestId);
            // Archived is not stored as a response status: it is recorded as OfflineComplete, and
            // the child records are moved to archive-pending below.
            bool archived = responseStatus == SafResponseStatus.Archived;
            if (archived)
            {
                responseStatus = SafResponseStatus.OfflineComplete;
            }
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    // The lock is proven by lockInstanceId = 1 and an exact lockDtUtc match. A
                    // lock that expired and was taken again has a different time and fails here.
                    var dr = mgr.ExecuteDataRow(trans, "select responseStatusId, statusId, safRequestId, requestTypeId from saftrans where id = @id and (lockInstanceId = 1 and lockDtUtc = @lock_handle)",
                        new SQLiteParameter("@id", id),
                        new SQLiteParameter("@lock_handle", lock_handle));
                    if (dr == null)
                    {
                        return SafErrorCode.LockBroken;
                    }
                    var oldResponseStatus = (SafResponseStatus)Convert.ToInt32(dr["responseStatusId"]);
                    var oldStatus = (SafCompletionStatus)Convert.ToInt32(dr["statusId"]);
                    switch (oldStatus)
                    {
                        case SafCompletionStatus.Pending:
                        case SafCompletionStatus.Voiding:
                        case SafCompletionStatus.ArchivePending:
                            // Any stored response status other than NoResponse, OfflineIncomplete
                            // or OnlineIncomplete throws, and nothing is committed.
                            if (oldResponseStatus != SafResponseStatus.NoResponse && oldResponseStatus != SafResponseStatus.OfflineIncomplete && oldResponseStatus != SafResponseStatus.OnlineIncomplete)
                            {
                                throw new Exception(string.Format("Unexpected oldResponseStatus in UnlockRecord({0}): {1}", id, oldResponseStatus));
                            }

                            // The result row is replaced only when the new status is a real
                            // response, is not below the stored one in enum order and is not
                            // beyond OnlineComplete. For example, stored OfflineIncomplete with a
                            // new NoResponse keeps the earlier result.
                            if (responseStatus != SafResponseStatus.NoResponse && responseStatus >= oldResponseStatus && responseStatus <= SafResponseStatus.OnlineComplete)
                            {
                                mgr.ExecuteNonQuery(trans,
                                    "insert or replace into saftransresult (id, responseDataFormat, responseData, realRequestId) values (@id, @responseDataFormat, @responseData, @realRequestId)",
                                    new SQLiteParameter("@id", id),
                                    new SQLiteParameter("@responseDataFormat", responseDataFormat),
                                    new SQLiteParameter("@responseData", responseData),
                                    new SQLiteParameter("@realRequestId", realRequestId));
                            }

                            if (archived)
                            {
                                // Children waiting on this record's SAF id become archive-pending
                                // (status 5) with parent type 3. coalesce keeps their old
                                // parentRequestId when no archive id was supplied.
                                mgr.ExecuteNonQuery(trans, @"update saftrans set
    updateDtUtc = current_timestamp,
    parentRequestIdTypeId = 3, -- SAFRIT_ARCHIVE
    parentRequestId = coalesce(@archiveRequestId, parentRequestId),
    statusId = 5 -- SAFCS_ARCHIVE_PENDING
where
    requestTypeId = @requestTypeId -- same request type
    and parentRequestIdTypeId = 2 -- SAFRIT_SAF
    and parentRequestId = @safRequestId
    and statusId = 1 -- pending
    and retryAfterDtUtc is not null -- and it's actually enabled for replay
;
",
                                    new SQLiteParameter("@requestTypeId", dr["requestTypeId"]),
                                    new SQLiteParameter("@archiveRequestId", realRequestId),
                                    new SQLiteParameter("@safRequestId", dr["safRequestId"]));
                            }
                            else if (responseStatus == SafResponseStatus.OnlineComplete)
                            {
                                // After an online completion, children waiting on this record's
                                // SAF id are repointed to its real id (type 1), which lets
                                // LockRecord take them.
                                mgr.ExecuteNonQuery(trans, @"update saftrans set
    updateDtUtc = current_timestamp,
    parentRequestIdTypeId = 1, -- real
    parentRequestId = @realRequestId
where
    requestTypeId = @requestTypeId -- same request type
    and parentRequestIdTypeId = 2 -- SAFRIT_SAF
    and parentRequestId = @safRequestId
    and statusId = 1 -- pending
    and retryAfterDtUtc is not null -- and it's actually enabled for replay
;
",
                                    new SQLiteParameter("@requestTypeId", dr["requestTypeId"]),
                                    new SQLiteParameter("@realRequestId", realRequestId),
                                    new SQLiteParameter("@safRequestId", dr["safRequestId"]));
                            }
                            else if (oldStatus == SafCompletionStatus.Voiding)
                            {
                                // This record was Voiding and did not complete online, so pending
                                // children waiting on its SAF id are closed. They get status 2 and
                                // response status 5, and a null retry time so they are never
                                // replayed. Their eventCounter bump and cleared ackDtUtc make them
                                // show up in GetUpdatedRecords.
                                mgr.ExecuteNonQuery(trans, @"update saftrans set
    updateDtUtc = current_timestamp,
    statusId = 2,   -- SAFCS_COMPLETE
    responseStatusId = 5, -- SAFRS_OFFLINE_COMPLETE
    eventCounter = eventCounter + 1,
    ackDtUtc = null,
    retryAfterDtUtc = null
where
    requestTypeId = @requestTypeId
    and parentRequestIdTypeId = 2 -- SAFRIT_SAF
    and parentRequestId = @safRequestId
    and statusId = 1 -- sanity check
;",
                                    new SQLiteParameter("@requestTypeId", dr["requestTypeId"]),
                                    new SQLiteParameter("@safRequestId", dr["safRequestId"]));
                            }

                            // Final update on the record itself. Status 1 with response 4 becomes
                            // 2; status 3 with a response below 4 becomes 4; any response 5
                            // becomes 6. responseStatusId never decreases here. Response 3 adds a
                            // reject and resets the poison count, and response 2 adds a poison
                            // count. eventCounter and the cleared ackDtUtc publish the change, and
                            // lockInstanceId 0 releases the lock.
                            mgr.ExecuteNonQuery(trans, @"update saftrans set
    updateDtUtc = current_timestamp,
    statusId = case when statusId = 1 and @responseStatusId = 4 then 2
                    when statusId = 3 and @responseStatusId < 4 then 4
                    when @responseStatusId = 5 then 6   -- SAFCS_ARCHIVED
               else statusId end,
    responseStatusId = case when @responseStatusId > responseStatusId then @responseStatusId else responseStatusId end,
    rejectCount = case @responseStatusId when 3 then rejectCount + 1 else rejectCount end,
    poisonCount = case @responseStatusId when 3 then 0 when 2 then poisonCount + 1 else poisonCount end,
    eventCounter = eventCounter + 1,
    ackDtUtc = null,
    retryAfterDtUtc = @retryAfterDtUtc,
    lockInstanceId = 0 -- don't forget to actually release the lock!
where
    id = @id
;",
                                new SQLiteParameter("@id", id),
                                new SQLiteParameter("@responseStatusId", (int)responseStatus),
                                new SQLiteParameter("@retryAfterDtUtc", retryAfter.HasValue? ToSQLiteDateTime(retryAfter.Value) : (object)null));

                            trans.Commit();
                            return SafErrorCode.NoError;
                    }
                    // Any other stored status throws without committing.
                    throw new Exception(string.Format("Unexpected oldStatus in UnlockRecord({0}): {1}", id, oldStatus));
                }
            }
        }

        /// <summary>
        /// Simulates elapsed time by moving every stored timestamp back by the given number of
        /// seconds, so expiry and retry checks against current_timestamp behave as if that time had
        /// passed. Cache rows also get their timeBlock recomputed from the shifted insertTime,
        /// floored to a 15*60-second boundary. Outstanding lock handles are shifted the same way
        /// and returned through lockMap, so they still match lockDtUtc.
        /// </summary>
        [ExcludeFromCodeCoverage]
        protected override void UnitTest_FastForwardTime(long seconds, IEnumerable<object> locks, Dictionary<object, object> lockMap)
        {
            // For example, 900 seconds builds "-900 seconds", a SQLite datetime modifier applied
            // to each column.
            var adjust = "-" + seconds.ToString("D", CultureInfo.InvariantCulture) + " seconds";
            using (var trans = mgr.BeginTransaction())
            {
                mgr.ExecuteNonQuery(trans, @"
update saftrans set
    lockDtUtc = datetime(lockDtUtc, @adjust),
    createDtUtc = datetime(createDtUtc, @adjust),
    updateDtUtc = datetime(updateDtUtc, @adjust),
    replayDtUtc = datetime(replayDtUtc, @adjust),
    ackDtUtc = datetime(ackDtUtc, @adjust),
    retryAfterDtUtc = datetime(retryAfterDtUtc, @adjust);

update lastonline set
    lastOnlineTrans = datetime(lastOnlineTrans, @adjust);

-- yeesh
update cbrcache set
    insertTime = datetime(insertTime, @adjust),
    timeBlock = datetime(
                        strftime('%s', datetime(insertTime, @adjust)) - strftime('%s', datetime(insertTime, @adjust)) % (15*60),
                        'unixepoch');
", new SQLiteParameter("@adjust", adjust));
                trans.Commit();
            }

            foreach (var lock_handle in locks)
            {
                var new_lock_handle = mgr.ExecuteScalar(null, "select datetime(@lockTime, @adjust)",
                    new SQLiteParameter("@lockTime", lock_handle),
                    new SQLiteParameter("adjust", adjust));
                lockMap[lock_handle] = new_lock_handle;
            }
        }

        #endregion

        #region Other
        /// <summary>
        /// The cutoff is formatted as given, without the UTC conversion ToSQLiteDateTime applies,
        /// and compared as text with the stored value. Any non-null scalar is taken as a recorded
        /// success at or after the cutoff.
        /// </summary>
        protected override bool CheckOnlineSinceAgainstDb(DateTime cutoff)
        {
            var cutoffStr = cutoff.ToString(SQLiteDateTimeFormat, CultureInfo.InvariantCulture);
            lock (mgr.SyncRoot)
            {
                return mgr.ExecuteScalar(null, CheckOnlineSinceSql, new SQLiteParameter("@cutoff", cutoffStr)) != null;
            }
        }

        /// <summary>
        /// Get the time of the last successful online transaction, that being any transaction other type than SAFRS_OFFLINE_INCOMPLETE
        /// </summary>
        public DateTime GetLastOnlineSuccess()
        {
            object o;
            lock (mgr.SyncRoot)
            {
                o = mgr.ExecuteScalar(null, GetLastOnlineSuccessSql);
            }
            // A null scalar yields DateTime.MinValue; otherwise the stored text is read as UTC and
            // returned with Utc kind.
            return o == null ? DateTime.MinValue : DateTime.ParseExact((string)o, SQLiteDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        protected override void WriteOnlineSuccessToDb()
        {
            lock (mgr.SyncRoot)
            {
                mgr.ExecuteNonQuery(null, RecordOnlineSuccessSql);
            }
        }

        /// <summary>
        /// Registers a hash for the current time block. Any entry for the same hash in the current
        /// or previous block is removed first, then a new in-progress row is inserted with the
        /// placeholder request id. The returned rowid is the handle later passed to
        /// FinalizeRequestForCbr.
        /// </summary>
        protected override object PrepareRequestForCbr(byte[] match_hash, string placeholderRequestId, TimeBlockPair tbpair)
        {
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    mgr.ExecuteNonQuery(trans, PrepareRequestForCbr_Delete_Sql,
                        new SQLiteParameter("@searchHash", match_hash),
                        new SQLiteParameter("@timeBlock", ToSQLiteDateTime(tbpair.CurrentTimeBlock)),
                        new SQLiteParameter("@prevTimeBlock", ToSQLiteDateTime(tbpair.PreviousTimeBlock)));
                    var rowid = mgr.ExecuteScalar(trans, PrepareRequestForCbr_Insert_Sql,
                        new SQLiteParameter("@searchHash", match_hash),
                        new SQLiteParameter("@timeBlock", ToSQLiteDateTime(tbpair.CurrentTimeBlock)),
                        new SQLiteParameter("@requestId", placeholderRequestId));
                    trans.Commit();
                    return rowid;
                }
            }
        }

        /// <summary>
        /// On success the row moves from in progress to completed with the new request id. The
        /// result is false when the row is no longer in progress, for example because
        /// PrepareCbrReversal already confirmed a reversal or the row was removed. On failure the
        /// row is deleted and true is returned whether or not it existed.
        /// </summary>
        protected override bool FinalizeRequestForCbr(object rowid, string newRequestId, bool success)
        {
            if (success && newRequestId == null)
                throw new ArgumentException("newRequestId must be non-null if success is true");
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    bool rv;
                    if (success)
                    {
                        rv = mgr.ExecuteNonQuery(trans, FinalizeRequestForCbr_Success_Sql,
                            new SQLiteParameter("@rowid", rowid),
                            new SQLiteParameter("@requestId", newRequestId)) > 0;
                    }
                    else
                    {
                        mgr.ExecuteNonQuery(trans, FinalizeRequestForCbr_Failed_Sql,
                            new SQLiteParameter("@rowid", rowid));
                        rv = true;
                    }
                    trans.Commit();
                    return rv;
                }
            }
        }

        /// <summary>
        /// Looks for an entry for the hash and advances it. An in-progress entry becomes reversal
        /// confirmed at once and returns a null handle. A completed entry becomes reversal
        /// requested and returns its rowid for FinalizeCbrReversal. An entry already marked
        /// reversal requested returns its rowid again. requestId carries the stored id, or null
        /// when nothing matches.
        /// </summary>
        protected override object PrepareCbrReversal(byte[] match_hash, TimeBlockPair tbpair, out string requestId)
        {
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    object rowid;
                    var dr = mgr.ExecuteDataRow(trans, PrepareCbrReversal_Search_Sql,
                        new SQLiteParameter("@timeBlock", ToSQLiteDateTime(tbpair.CurrentTimeBlock)),
                        new SQLiteParameter("@prevTimeBlock", ToSQLiteDateTime(tbpair.PreviousTimeBlock)),
                        new SQLiteParameter("@searchHash", match_hash));
                    if (dr != null)
                    {
                        rowid = dr["rowid"];
                        var status = (int)(long)dr["status"];
                        requestId = (string)dr["requestId"];
                        switch (status)
                        {
                            case CbrCache_Status_InProgress:
                                // Setting status 3 here also makes a later successful
                                // FinalizeRequestForCbr update match no row, so that call returns
                                // false.
                                mgr.ExecuteNonQuery(trans, PrepareCbrReversal_ReversalComplete_Sql, new SQLiteParameter("@rowid", rowid));
                                rowid = null;
                                break;

                            case CbrCache_Status_Completed:
                                mgr.ExecuteNonQuery(trans, PrepareCbrReversal_ReversalPending_Sql, new SQLiteParameter("@rowid", rowid));
                                break;

                            case CbrCache_Status_ReversalRequested:
                                break;

                            default:
                                // The search excludes status 3, so any other value throws and the
                                // transaction is not committed.
                                throw new Exception("Internal database error: row " + rowid + " has unexpected status " + status);
                        }
                    }
                    else
                    {
                        requestId = null;
                        rowid = null;
                    }
                    trans.Commit();
                    return rowid;
                }
            }
        }

        /// <summary>
        /// Marks the reversal confirmed (status 3); after that, PrepareCbrReversal's search no
        /// longer returns the row.
        /// </summary>
        protected override void FinalizeCbrReversal(object rowid)
        {
            lock (mgr.SyncRoot)
            {
                using (var trans = mgr.BeginTransaction())
                {
                    mgr.ExecuteNonQuery(trans, PrepareCbrReversal_ReversalComplete_Sql, new SQLiteParameter("@rowid", rowid));
                    trans.Commit();
                }
            }
        }
        #endregion
    }
}
