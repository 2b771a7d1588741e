using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Hermes;
using Xunit;

namespace Enterprise.Tests.Hermes
{
    public sealed class HermesSqliteTests : IDisposable
    {
        private const int Type = 7;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "hermes-" + Guid.NewGuid().ToString("N"));
        private readonly ISafDatabase _db;

        private sealed class NullLogger : ILogger
        {
            public void Log(string message) { }
            public void Log(string format, params object[] args) { }
        }

        public HermesSqliteTests()
        {
            Directory.CreateDirectory(_dir);
            _db = SafDatabaseFactory.OpenSqliteDatabase(new NullLogger(), "Data Source=" + Path.Combine(_dir, "saf.db"));
            _db.InitializeDatabase();
        }

        public void Dispose()
        {
            _db.Dispose();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private long Store(string safId, NoVoidCode noVoid = NoVoidCode.None, RequestIdType parentType = RequestIdType.None, string parentId = null)
        {
            Assert.Equal(SafErrorCode.Ok, _db.CreateRecord(Type, safId, noVoid, 1, Encoding.UTF8.GetBytes("req " + safId),
                parentType, parentId, SafReplayResultData.NoResponse(DateTime.UtcNow.AddSeconds(-1)), out var id));
            return id;
        }

        private static SafReplayResultData Result(SafResponseStatus status, string realId, DateTime? retry) =>
            new SafReplayResultData { ResponseStatus = status, ResponseDataFormat = 1, ResponseData = new byte[] { 1 }, RealRequestId = realId, RetryAfter = retry };

        private void Complete(long id, string realId)
        {
            Assert.Equal(SafErrorCode.Ok, _db.LockRecord(id, out var handle, out _));
            Assert.Equal(SafErrorCode.Ok, _db.UnlockRecord(id, handle, Result(SafResponseStatus.Succeeded, realId, null)));
        }

        [Fact]
        public void StoredRequestIsLockedForReplayAndUnlockedWithItsResult()
        {
            var id = Store("A");
            Assert.Equal(new[] { id }, _db.GetRecordsToReplay());

            Assert.Equal(SafErrorCode.Ok, _db.LockRecord(id, out var handle, out var record));
            Assert.Equal("req A", Encoding.UTF8.GetString(record.requestData));
            Assert.Equal(SafErrorCode.RecordAlreadyLocked, _db.LockRecord(id, out _, out _));
            Assert.Equal(SafErrorCode.LockBroken, _db.UnlockRecord(id, "1999-01-01 00:00:00", Result(SafResponseStatus.Succeeded, "R1", null)));

            Assert.Equal(SafErrorCode.Ok, _db.UnlockRecord(id, handle, Result(SafResponseStatus.Succeeded, "R1", null)));
            var done = _db.GetRecordBySafRequestId(Type, "A");
            Assert.Equal(SafCompletionStatus.Complete, done.completionStatus);
            Assert.Equal(SafLockStatus.NotLocked, done.lockStatus);
            Assert.Equal("R1", done.realRequestId);
            Assert.Null(done.retryAfter);
            Assert.Empty(_db.GetRecordsToReplay());
            Assert.Equal(SafErrorCode.RequestComplete, _db.LockRecord(id, out _, out _));
            Assert.Equal(SafErrorCode.Ok, _db.BeginFollowOnWithSafRequestId(Type, "A", out var real));
            Assert.Equal("R1", real);
        }

        [Fact]
        public void RejectsAndFailuresAreCountedAndLimitReplay()
        {
            var id = Store("A");
            _db.LockRecord(id, out var handle, out _);
            _db.UnlockRecord(id, handle, Result(SafResponseStatus.Rejected, "R1", DateTime.UtcNow.AddSeconds(-1)));
            var rec = _db.GetRecord(id);
            Assert.Equal((1, 0, SafCompletionStatus.Pending), (rec.rejectCount, rec.poisonCount, rec.completionStatus));
            Assert.Empty(_db.GetRecordsToReplay(0));
            Assert.Equal(new[] { id }, _db.GetRecordsToReplay(1));
            Assert.Equal(SafErrorCode.RequestDeclined, _db.BeginFollowOnWithSafRequestId(Type, "A", out _));

            _db.LockRecord(id, out handle, out _);
            _db.UnlockRecord(id, handle, Result(SafResponseStatus.Failed, "R1", DateTime.UtcNow.AddMinutes(5)));
            rec = _db.GetRecord(id);
            Assert.Equal((1, 1), (rec.rejectCount, rec.poisonCount));
            Assert.Empty(_db.GetRecordsToReplay());
        }

        [Fact]
        public void VoidOfSafIdParentVoidsMarksOrReparentsTheParent()
        {
            // Unlocked pending parent: voided at once, no void record.
            Store("P1");
            Assert.Equal(SafErrorCode.RequestVoided, _db.CreateRecord(Type, "V1", NoVoidCode.VoidRequest, 1, new byte[1],
                RequestIdType.Saf, "P1", SafReplayResultData.NoResponse(DateTime.UtcNow), out var none));
            Assert.Equal(0, none);
            Assert.Equal(SafCompletionStatus.Voided, _db.GetRecordBySafRequestId(Type, "P1").completionStatus);

            // Locked parent: marked Voiding, the void waits; the parent's unlock ends both.
            var p2 = Store("P2");
            _db.LockRecord(p2, out var handle, out _);
            var v2 = Store("V2", NoVoidCode.VoidRequest, RequestIdType.Saf, "P2");
            Assert.Equal(SafCompletionStatus.Voiding, _db.GetRecord(p2).completionStatus);
            Assert.Equal(SafErrorCode.RequestVoiding, _db.BeginVoidWithSafRequestId(Type, "P2", out var voidId, out _, out _));
            Assert.Equal("V2", voidId);
            _db.UnlockRecord(p2, handle, SafReplayResultData.NoResponse(DateTime.UtcNow));
            Assert.Equal(SafCompletionStatus.Voided, _db.GetRecord(p2).completionStatus);
            Assert.Equal(SafCompletionStatus.Complete, _db.GetRecord(v2).completionStatus);

            // Completed parent: the void is re-parented to the real id.
            Complete(Store("P3"), "REAL3");
            var v3 = _db.GetRecord(Store("V3", NoVoidCode.VoidRequest, RequestIdType.Saf, "P3"));
            Assert.Equal((RequestIdType.Real, "REAL3"), (v3.parentRequestIdType, v3.parentRequestId));

            Assert.Equal(SafErrorCode.RequestNotFound, _db.CreateRecord(Type, "V4", NoVoidCode.VoidRequest, 1, new byte[1],
                RequestIdType.Saf, "missing", SafReplayResultData.NoResponse(DateTime.UtcNow), out _));
        }

        [Fact]
        public void FollowOnOfDeclinedParentWaitsAndIsRepointedWhenParentCompletes()
        {
            var parent = Store("P");
            _db.LockRecord(parent, out var handle, out _);
            _db.UnlockRecord(parent, handle, Result(SafResponseStatus.Decline, "R", DateTime.UtcNow.AddSeconds(-1)));
            var child = Store("C", parentType: RequestIdType.Saf, parentId: "P");
            Assert.Equal(new[] { parent, child }, _db.GetRecordsToReplay());
            Assert.Equal(SafErrorCode.RequestPending, _db.LockRecord(child, out _, out _));

            Complete(parent, "REALP");
            var rec = _db.GetRecord(child);
            Assert.Equal((RequestIdType.Real, "REALP"), (rec.parentRequestIdType, rec.parentRequestId));
            Assert.Equal(SafErrorCode.Ok, _db.LockRecord(child, out _, out _));
        }

        [Fact]
        public void UpgradeFromVersion1KeepsTheStoredResponses()
        {
            var path = Path.Combine(_dir, "v1.db");
            using (var conn = new SQLiteConnection("Data Source=" + path))
            using (var cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = @"
create table saftrans (id integer primary key not null, safRequestId text not null, requestTypeId integer not null,
    noVoidCode integer not null, k integer not null default(0), requestData blob not null, statusId integer not null,
    lockInstanceId integer not null default(0), lockDtUtc text not null default('1970-01-01 00:00:00'),
    responseStatusId integer not null, parentRequestIdTypeId integer not null, parentRequestId text,
    rejectCount integer not null default(0), retryAfterDtUtc text, eventCounter integer not null default(0), ackDtUtc text,
    createDtUtc text not null default(current_timestamp), updateDtUtc text not null default(current_timestamp));
create index saftrans_parent_IX on saftrans (parentRequestId);
create index saftrans_ackDtUtc_IX on saftrans (ackDtUtc);
create index saftrans_createDtUtc_IX on saftrans (createDtUtc);
create index saftrans_updateDtUtc_IX on saftrans (updateDtUtc);
create table saftransresult (id integer primary key not null, responseData blob not null, realRequestId text not null,
    constraint fk_saftransresult_saftrans foreign key (id) references saftrans (id) on delete cascade);
insert into saftrans (id, safRequestId, requestTypeId, noVoidCode, requestData, statusId, responseStatusId, parentRequestIdTypeId)
    values (1, 'A', 7, 0, x'01', 2, 4, 0);
insert into saftransresult (id, responseData, realRequestId) values (1, x'02', 'R1');
pragma user_version = 1;";
                cmd.ExecuteNonQuery();
            }

            using (var db = SafDatabaseFactory.OpenSqliteDatabase(new NullLogger(), "Data Source=" + path))
            {
                db.InitializeDatabase();
                var record = db.GetRecordBySafRequestId(Type, "A");
                Assert.Equal((SafCompletionStatus.Complete, "R1"), (record.completionStatus, record.realRequestId));
            }
        }

        [Fact]
        public void UpdateFeedListsChangedRecordsUntilAcknowledged()
        {
            var id = Store("A");
            Assert.True(_db.HasUpdatedRecords());
            var updated = _db.GetUpdatedRecords().Single();
            _db.AcknowledgeRecord(id, updated.eventCounter + 1);
            Assert.True(_db.HasUpdatedRecords());
            _db.AcknowledgeRecord(id, updated.eventCounter);
            Assert.False(_db.HasUpdatedRecords());

            Complete(id, "R1");
            var again = _db.GetUpdatedRecords().Single();
            Assert.Equal(updated.eventCounter + 1, again.eventCounter);
        }

        [Fact]
        public void CbrMatchesDuplicateRequestsForReversal()
        {
            var data = Encoding.UTF8.GetBytes("card 4111 amount 10.00");

            // A completed request can be reversed once.
            Assert.True(_db.PrepareRequestForCbr(data, "placeholder").OnRequestComplete("REAL1", true));
            Assert.Null(_db.PrepareCbrReversal(Encoding.UTF8.GetBytes("other")));
            var reversal = _db.PrepareCbrReversal(data);
            Assert.Equal("REAL1", reversal.RequestId);
            Assert.Equal("REAL1", _db.PrepareCbrReversal(data).RequestId);
            reversal.OnReversalComplete();
            Assert.Null(_db.PrepareCbrReversal(data));

            // A reversal that arrives while the request is in flight claims it.
            var tracker = _db.PrepareRequestForCbr(data, "placeholder2");
            Assert.Null(_db.PrepareCbrReversal(data));
            Assert.False(tracker.OnRequestComplete("REAL2", true));
        }

        [Fact]
        public void MaintenancePurgesAnsweredRecordsAndTheirOrphansButKeepsUnanswered()
        {
            var parent = Store("P");
            _db.LockRecord(parent, out var handle, out _);
            _db.UnlockRecord(parent, handle, Result(SafResponseStatus.Rejected, "R", DateTime.UtcNow.AddHours(1)));
            var orphan = Store("C", parentType: RequestIdType.Saf, parentId: "P");
            var kept = Store("K");

            _db.PerformMaintenance(new SafMaintenanceConfig { SlidingExpiration = DateTime.UtcNow.AddMinutes(1) });

            Assert.Null(_db.GetRecord(parent));
            Assert.Null(_db.GetRecord(orphan));
            Assert.NotNull(_db.GetRecord(kept));
        }

        [Fact]
        public void OnlineSuccessIsRemembered()
        {
            Assert.Equal(DateTime.MinValue, _db.GetLastOnlineSuccess());
            _db.RecordOnlineSuccess();
            Assert.InRange(_db.GetLastOnlineSuccess(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }
    }
}
