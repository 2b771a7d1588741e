/*
 * Persists request records, their lock handles, the last successful online time and a Cbr cache
 * searched by hash and time block, all through stored procedures. Every call opens a fresh
 * data-access object, and nothing is held between calls. Each method builds typed SqlParameters,
 * runs one procedure, then reads output parameters, usually casting the integer @result to
 * SafErrorCode. A record is created, then locked to obtain a datetime handle, then unlocked with
 * that same handle and the replay outcome; LockRecord re-reads the row by id after locking.
 * Outgoing datetimes are clamped and nulls sent as DBNull, and datetimes read back are labelled
 * UTC.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using ZENLEVIO.DorneMex.Common;
using ZENLEVIO.DorneMex.Common.SqlServer;

namespace Hermes.MSSql
{
    class TSqlSafDatabase : SafDatabaseCommon, ISafDatabase, Hermes.Tests.ISafDatabaseNoodlyAppendage
    {
        /// <summary>
        /// This is the only state kept between calls: each operation builds a new DataAccessBase
        /// from this string, so no connection or transaction outlives a single method call.
        /// </summary>
        string _connectionString;

        public TSqlSafDatabase(ILogger logger, string connectionString)
            : base(logger)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Creates a fresh data-access object per call; callers wrap it in using so it is disposed
        /// as soon as their procedure call finishes.
        /// </summary>
        DataAccessBase OpenDb()
        {
            return new DataAccessBase(_connectionString, false);
        }

        /// <summary>
        /// Runs one stored procedure without a transaction; output parameters passed in args are
        /// read by the caller from its own SqlParameter objects after this returns.
        /// </summary>
        void ExecuteVoid(string procName, params SqlParameter[] args)
        {
            using (var con = OpenDb())
                con.ExecuteNonQuery(CommandType.StoredProcedure, procName, args);
        }

        /// <summary>
        /// Runs one stored procedure inside a read-committed transaction; Commit is reached only
        /// when the call returns without throwing, so a failing procedure leaves the transaction
        /// uncommitted when both usings dispose.
        /// </summary>
        void ExecuteVoidInTransaction(string procName, params SqlParameter[] args)
        {
            using (var con = OpenDb())
            using (var trans = con.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                con.ExecuteNonQuery(CommandType.StoredProcedure, procName, args);
                trans.Commit();
            }
        }

        public void AcknowledgeRecord(long id, int eventCounter)
        {
            ExecuteVoid("hermes.SafTrans_AcknowledgeEvent",
                new SqlParameter("@id", id),
                new SqlParameter("@eventCounter", eventCounter)
            );
        }

        private SafEngineHelper _helper = new SafEngineHelper();

        public SafErrorCode BeginFollowOnWithSafRequestId(int requestTypeId, string safRequestId, out string realRequestId)
        {
            SqlParameter reply = DataAccessBase.MakeOutputParameter("@result", SqlDbType.Int);
            SqlParameter id = DataAccessBase.MakeOutputParameter("@realRequestId", SqlDbType.VarChar);

            ExecuteVoid("hermes.SafTrans_BeginFollowOn",
                new SqlParameter("@requestTypeId", requestTypeId),
                new SqlParameter("@safRequestId", safRequestId) { SqlDbType = SqlDbType.VarChar },
                reply,
                id
            );

            int res = (int)reply.Value;
            realRequestId = NullableConvert.String(id.Value);
            return (SafErrorCode)res;
        }

        public SafErrorCode BeginVoidWithSafRequestId(int requestTypeId, string safRequestId,
                                                      out string realRequestId, out RequestIdType prevRequestIdType, out string prevRequestId)
        {
            SqlParameter reply = DataAccessBase.MakeOutputParameter("@result", SqlDbType.Int);
            SqlParameter newId = DataAccessBase.MakeOutputParameter("@realRequestId", SqlDbType.VarChar);
            SqlParameter typeId = DataAccessBase.MakeOutputParameter("@prevRequestIdTypeId", SqlDbType.Int);
            SqlParameter reqId = DataAccessBase.MakeOutputParameter("@prevRequestId", SqlDbType.VarChar);

            ExecuteVoid("hermes.SafTrans_BeginVoid",
                new SqlParameter("@requestTypeId", requestTypeId),
                new SqlParameter("@safRequestId", safRequestId) { SqlDbType = SqlDbType.VarChar },
                reply,
                newId,
                typeId,
                reqId
            );

            int res = (int)reply.Value;
            realRequestId = NullableConvert.String(newId.Value);
            prevRequestIdType = (RequestIdType)(int)typeId.Value;
            prevRequestId = NullableConvert.String(reqId.Value);
            return (SafErrorCode)res;
        }

        /// <summary>
        /// SqlClient treats a parameter whose Value is null as not supplied, so null is swapped for
        /// DBNull.Value to send a real SQL NULL; a DateTime? with no value boxes to null and takes
        /// this path.
        /// </summary>
        static object ExplicitNull(object o)
        {
            return o != null ? o : DBNull.Value;
        }

        /// <summary>
        /// Setting SqlDbType overrides the NVarChar type that SqlClient would infer from a string
        /// value.
        /// </summary>
        static SqlParameter VarCharParameter(string name, string value)
        {
            return new SqlParameter(name, value) { SqlDbType = SqlDbType.VarChar };
        }

        static SqlParameter IntParameter(string name, int value)
        {
            return new SqlParameter(name, value);
        }

        static SqlParameter BigIntParameter(string name, long value)
        {
            return new SqlParameter(name, value);
        }

        static SqlParameter VarBinaryParameter(string name, byte[] value)
        {
            return new SqlParameter(name, value) { SqlDbType = SqlDbType.VarBinary };
        }

        static SqlParameter DateTimeParameter(string name, DateTime value)
        {
            return new SqlParameter(name, value) { SqlDbType = SqlDbType.DateTime };
        }

        /// <summary>
        /// Unlike the _ExplicitNull variant, a null value here boxes to null and is therefore sent
        /// as an unsupplied parameter rather than as SQL NULL.
        /// </summary>
        static SqlParameter DateTimeParameter(string name, DateTime? value)
        {
            return new SqlParameter(name, value) { SqlDbType = SqlDbType.DateTime };
        }

        static SqlParameter DateTimeParameter_ExplicitNull(string name, DateTime? value)
        {
            return new SqlParameter(name, ExplicitNull(value)) { SqlDbType = SqlDbType.DateTime };
        }

        // Lower bound for datetimes sent to SQL Server. It stays well inside the range the datetime type
        // accepts, so edge cases near the type's limits are never reached.
        static readonly DateTime MinSqlDateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Raises any earlier value to MinSqlDateTime and returns later values unchanged, keeping
        /// their Kind. DateTime comparison uses ticks only and ignores Kind, so DateTime.MinValue
        /// of any Kind comes back as MinSqlDateTime.
        /// </summary>
        static DateTime ClampToSqlDatetimeRange(DateTime dt)
        {
            if (dt < MinSqlDateTime)
                return MinSqlDateTime;
            else
                return dt;
        }

        /// <summary>
        /// Null passes through unchanged so the caller can still send SQL NULL; a present value is
        /// clamped by the overload above.
        /// </summary>
        static DateTime? ClampToSqlDatetimeRange(DateTime? dt)
        {
            if (dt == null)
                return dt;
            else
                return ClampToSqlDatetimeRange(dt.Value);
        }

        /// <summary>
        /// Runs the base-class check on the initial result first, so a rejected combination stops
        /// before any database call. The request and its initial outcome then go to the procedure
        /// in a single call, with retryAfter clamped and sent as SQL NULL when absent.
        /// </summary>
        public SafErrorCode CreateRecord(int requestTypeId, string safRequestId,
            NoVoidCode noVoidCode, int requestDataFormat, byte[] requestData,
            RequestIdType parentRequestIdType, string parentRequestId,
            SafReplayResultData initial_result, out long id)
        {
            ValidateCreateResponseStatusAndData(initial_result.ResponseStatus, initial_result.ResponseData,
                                                  initial_result.RealRequestId);

            SqlParameter reply = DataAccessBase.MakeOutputParameter("@result", SqlDbType.Int);
            SqlParameter out_id = DataAccessBase.MakeOutputParameter("@id", SqlDbType.BigInt);

            ExecuteVoid("hermes.SafTrans_CreateRecord",
                IntParameter("@requestTypeId", requestTypeId),
                VarCharParameter("@safRequestId", safRequestId),
                IntParameter("@noVoidCode", (int)noVoidCode),
                IntParameter("@requestDataFormat", requestDataFormat),
                VarBinaryParameter("@requestData", requestData),
                IntParameter("@parentRequestIdType", (int)parentRequestIdType),
                VarCharParameter("@parentRequestId", parentRequestId),
                DateTimeParameter_ExplicitNull("@retryAfter", ClampToSqlDatetimeRange(initial_result.RetryAfter)),
                IntParameter("@responseStatusId", (int)initial_result.ResponseStatus),
                VarCharParameter("@realRequestId", initial_result.RealRequestId),
                IntParameter("@responseDataFormat", initial_result.ResponseDataFormat),
                VarBinaryParameter("@responseData", initial_result.ResponseData),
                reply,
                out_id
            );

            int res = (int)reply.Value;
            // When the procedure returns no id (DBNull), id is set to 0 but the result code is
            // still returned, so callers must judge success by the code and not by id.
            if (out_id.Value != DBNull.Value)
            {
                id = (long)out_id.Value;
                return (SafErrorCode)res;
            }
            else
            {
                id = 0;
                return (SafErrorCode)res;
            }
        }

        /// <summary>
        /// Maps the reader's current row to a record. Columns read with direct casts must be
        /// non-NULL or the cast throws. parentRequestId, retryAfterDtUtc, ackDtUtc, responseData
        /// and realRequestId go through NullableConvert instead. Note that the statusId column
        /// feeds completionStatus.
        /// </summary>
        static SafRequestRecord RequestRecordFromDatabase(SqlDataReader dr)
        {
            var res = new SafRequestRecord();
            res.id = (long)dr["id"];
            res.safRequestId = (string)dr["safRequestId"];
            res.requestTypeId = (int)dr["requestTypeId"];
            res.noVoidCode = (NoVoidCode)(int)dr["noVoidCode"];
            res.requestData = (byte[])dr["requestData"];
            res.completionStatus = (SafCompletionStatus)(int)dr["statusId"];
            res.lockStatus = (SafLockStatus)(int)dr["lockStatusId"];
            res.responseStatus = (SafResponseStatus)(int)dr["responseStatusId"];
            res.parentRequestId = NullableConvert.String(dr["parentRequestId"]);
            res.parentRequestIdType = (RequestIdType)(int)dr["parentRequestIdTypeId"];
            res.rejectCount = (int)dr["rejectCount"];
            res.poisonCount = (int)dr["poisonCount"];
            res.retryAfter = NullableConvert.DateTime(dr["retryAfterDtUtc"], DateTimeKind.Utc);
            res.eventCounter = (int)dr["eventCounter"];
            res.ackDate = NullableConvert.DateTime(dr["ackDtUtc"], DateTimeKind.Utc);
            // SpecifyKind only relabels the value as UTC without shifting its clock time, so the
            // stored value is taken as already being UTC.
            res.updateDate = DateTime.SpecifyKind((DateTime)dr["updateDtUtc"], DateTimeKind.Utc);
            res.createDate = DateTime.SpecifyKind((DateTime)dr["createDtUtc"], DateTimeKind.Utc);
            res.replayDate = DateTime.SpecifyKind((DateTime)dr["replayDtUtc"], DateTimeKind.Utc);
            res.responseData = NullableConvert.CastRef<byte[]>(dr["responseData"]);
            res.realRequestId = NullableConvert.String(dr["realRequestId"]);
            return res;
        }

        /// <summary>
        /// Reads only the first row returned; an empty result yields null.
        /// </summary>
        public SafRequestRecord GetRecord(long id)
        {
            using (var con = OpenDb())
            using (var dr = con.ExecuteDataReader(CommandType.StoredProcedure, "hermes.SafTrans_GetById",
                                            BigIntParameter("@id", id)))
            {
                if (!dr.Read())
                    return null;
                else
                    return RequestRecordFromDatabase(dr);
            }
        }

        /// <summary>
        /// Looks the record up by the pair of request type and caller-supplied id, with the same
        /// first-row-or-null rule as GetRecord.
        /// </summary>
        public SafRequestRecord GetRecordBySafRequestId(int requestTypeId, string safRequestId)
        {
            using (var con = OpenDb())
            using (var dr = con.ExecuteDataReader(CommandType.StoredProcedure,
                                                       "hermes.SafTrans_FindBySafRequestId",
                                                       IntParameter("@requestTypeId", requestTypeId),
                                                       VarCharParameter("@safRequestId", safRequestId)))
            {
                if (!dr.Read())
                    return null;
                else
                    return RequestRecordFromDatabase(dr);
            }
        }

        /// <summary>
        /// Returns only ids, not full records, in the order the procedure yields them; with the
        /// defaults both limits are passed as int.MaxValue.
        /// </summary>
        public long[] GetRecordsToReplay(int maxRejectCount = int.MaxValue, int maxPoisonCount = int.MaxValue)
        {
            var res = new List<long>();
            using (var con = OpenDb())
            using (var dr = con.ExecuteDataReader(CommandType.StoredProcedure, "hermes.SafTrans_GetRecordsToReplay",
                                                                               IntParameter("@maxRejectCount", maxRejectCount),
                                                                               IntParameter("@maxPoisonCount", maxPoisonCount)))
            {
                while (dr.Read())
                    res.Add((long)dr["id"]);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Materializes every returned row into a full record before the reader is disposed.
        /// </summary>
        public SafRequestRecord[] GetUpdatedRecords()
        {
            var res = new List<SafRequestRecord>();
            using (var con = OpenDb())
            using (var dr = con.ExecuteDataReader(CommandType.StoredProcedure, "hermes.SafTrans_GetUpdatedRecords"))
            {
                while (dr.Read())
                    res.Add(RequestRecordFromDatabase(dr));
            }
            return res.ToArray();
        }

        public bool HasUpdatedRecords()
        {
            using (var con = OpenDb())
            {
                SqlParameter reply = DataAccessBase.MakeOutputParameter("@found", SqlDbType.Bit);

                con.ExecuteNonQuery(CommandType.StoredProcedure, "hermes.SafTrans_HasUpdatedRecords", reply);

                return (bool)reply.Value;
            }
        }

        /// <summary>
        /// Runs a trivial query over a fresh connection, so connection problems surface here as
        /// exceptions rather than on the first real operation.
        /// </summary>
        public void InitializeDatabase()
        {
            using (var con = OpenDb())
                con.ExecuteNonQuery(CommandType.Text, "select 1");
        }

        /// <summary>
        /// The lock handle is the datetime the procedure returns, handed out as object, and
        /// UnlockRecord expects it back unchanged. When the handle is non-NULL, the record is
        /// re-read by id through a separate GetRecord call, so it reflects the row after the lock
        /// procedure ran. When the handle is NULL, both outputs are null while the result code is
        /// still returned.
        /// </summary>
        public SafErrorCode LockRecord(long id, out object lock_handle, out SafRequestRecord record)
        {
            var out_handle = DataAccessBase.MakeOutputParameter("@lock_handle", SqlDbType.DateTime);
            var reply = DataAccessBase.MakeOutputParameter("@result", SqlDbType.Int);

            ExecuteVoid("hermes.SafTrans_LockRecord",
                BigIntParameter("@id", id),
                out_handle,
                reply
            );

            int res = (int)reply.Value;
            if (out_handle.Value != DBNull.Value)
            {
                lock_handle = out_handle.Value;
                record = GetRecord(id);
                return (SafErrorCode)res;
            }
            else
            {
                lock_handle = null;
                record = null;
                return (SafErrorCode)res;
            }
        }

        public SafErrorCode UnlockRecord(long id, object lock_handle, SafReplayResultData replay_result)
        {
            ValidateUnlockResponseStatusAndData(replay_result.ResponseStatus, replay_result.ResponseData,
                                                replay_result.RealRequestId);

            SqlParameter reply = DataAccessBase.MakeOutputParameter("@result", SqlDbType.Int);

            ExecuteVoid("hermes.SafTrans_UnlockRecord",
                BigIntParameter("@id", id),
                new SqlParameter("@lock_handle", lock_handle) { SqlDbType = SqlDbType.DateTime },
                IntParameter("@responseStatusId", (int)replay_result.ResponseStatus),
                IntParameter("@responseDataFormat", replay_result.ResponseDataFormat),
                VarBinaryParameter("@responseData", replay_result.ResponseData),
                VarCharParameter("@realRequestId", replay_result.RealRequestId),
                DateTimeParameter_ExplicitNull("@retryAfter", ClampToSqlDatetimeRange(replay_result.RetryAfter)),
                reply
            );

            return (SafErrorCode)(int)reply.Value;
        }

        /// <summary>
        /// For unit tests.
        ///
        /// Supplies a fake value for GETUTCDATE() by doctoring(!) the datetime values themselves(!). Circumnavigates
        /// "WAITFOR DELAY" restrictions.
        /// </summary>
        /// <param name="seconds">How many seconds to fast forward time</param>
        /// <param name="locks">Lock handles of currently locked rows, shifted by the same amount</param>
        /// <param name="lockMap">Receives the shifted lock handle for each old one</param>
        protected override void UnitTest_FastForwardTime(long seconds, IEnumerable<object> locks, Dictionary<object, object> lockMap)
        {
            // Time moves forward by shifting stored datetimes back: with seconds = 60, -60 is
            // passed, so a handle of 12:00:00 maps to 11:59:00 and every stored time looks one
            // minute older.
            seconds = -seconds;

            using (var con = OpenDb())
            {
                con.ExecuteNonQuery(CommandType.StoredProcedure, "dbo.FastForwardTime",
                    new SqlParameter("@seconds", seconds)
                );

                // Each handle is shifted on the server with the same dateadd arithmetic so it
                // keeps matching its shifted row; a repeated handle simply overwrites its map
                // entry.
                foreach (var oldLock in locks)
                {
                    object newLock = con.ExecuteScalar(CommandType.Text, "select dateadd(ss, @seconds, @time)",
                        new SqlParameter("@seconds", seconds),
                        new SqlParameter("@time", oldLock)
                    );

                    lockMap[oldLock] = newLock;
                }
            }
        }

        /// <summary>
        /// Only SlidingExpiration from the config is passed to the maintenance procedure.
        /// </summary>
        public void PerformMaintenance(SafMaintenanceConfig config)
        {
            ExecuteVoid("hermes.DailyMaintenance",
                new SqlParameter("@slidingExpiration", config.SlidingExpiration)
            );
        }

        /// <summary>
        /// The comparison is strictly later than cutoff; when GetLastOnlineSuccess falls back to
        /// DateTime.MinValue, the check is false for every cutoff.
        /// </summary>
        protected override bool CheckOnlineSinceAgainstDb(DateTime cutoff)
        {
            return (GetLastOnlineSuccess() > cutoff);
        }

        /// <summary>
        /// When the conversion yields null, the result falls back to DateTime.MinValue; any value
        /// actually read is labelled UTC.
        /// </summary>
        public DateTime GetLastOnlineSuccess()
        {
            SqlParameter reply = DataAccessBase.MakeOutputParameter("@lastOnline", SqlDbType.DateTime);

            ExecuteVoid("hermes.LastOnline_Get", reply);

            return NullableConvert.DateTime(reply.Value, DateTimeKind.Utc) ?? DateTime.MinValue;
        }

        protected override void WriteOnlineSuccessToDb()
        {
            ExecuteVoid("hermes.LastOnline_Update");
        }

        protected override object PrepareRequestForCbr(byte[] match_hash, string placeholderRequestId, TimeBlockPair tbpair)
        {
            SqlParameter safRowId = DataAccessBase.MakeOutputParameter("@rowid", SqlDbType.BigInt);

            ExecuteVoid("hermes.CbrCache_PrepareForCbr",
                new SqlParameter("@searchHash", match_hash),
                new SqlParameter("@timeBlock", tbpair.CurrentTimeBlock),
                new SqlParameter("@prevTimeBlock", tbpair.PreviousTimeBlock),
                new SqlParameter("@placeholderRequestId", placeholderRequestId),
                safRowId
            );

            return safRowId.Value;
        }

        const int CbrCache_Status_InProgress = 0;
        const int CbrCache_Status_Completed = 1;
        const int CbrCache_Status_ReversalRequested = 2;
        const int CbrCache_Status_ReversalConfirmed = 3;

        /// <summary>
        /// The begin step runs in a read-committed transaction. Status 0 returns null with a null
        /// request id. Status 2 returns the row id and the stored request id. Any other value,
        /// including 1 and 3, throws an exception naming the row and the status.
        /// </summary>
        protected override object PrepareCbrReversal(byte[] match_hash, TimeBlockPair tbpair, out string requestId)
        {
            SqlParameter safRowId = DataAccessBase.MakeOutputParameter("@rowid", SqlDbType.BigInt);
            SqlParameter status = DataAccessBase.MakeOutputParameter("@statusId", SqlDbType.Int);
            SqlParameter safRequestId = DataAccessBase.MakeOutputParameter("@requestId", SqlDbType.VarChar);

            ExecuteVoidInTransaction("hermes.CbrCache_BeginReversal",
                new SqlParameter("@searchHash", match_hash),
                new SqlParameter("@timeBlock", tbpair.CurrentTimeBlock),
                new SqlParameter("@prevTimeBlock", tbpair.PreviousTimeBlock),
                safRowId,
                status,
                safRequestId
            );

            int statusVal = (int)status.Value;

            switch (statusVal)
            {
                case CbrCache_Status_InProgress:
                    {
                        requestId = null;
                        return null;
                    }
                case CbrCache_Status_ReversalRequested:
                    {
                        // The string cast needs a non-NULL @requestId on this path.
                        requestId = (string)safRequestId.Value;
                        return safRowId.Value;
                    }
                default:
                    throw new Exception("Internal database error: row " + safRowId.Value
                        + " has unexpected status " + statusVal);
            }
        }

        protected override void FinalizeCbrReversal(object rowid)
        {
            ExecuteVoid("hermes.CbrCache_ReversalComplete",
                new SqlParameter("@rowid", rowid)
            );
        }

        protected override bool FinalizeRequestForCbr(object rowid, string newRequestId, bool success)
        {
            SqlParameter reversed = DataAccessBase.MakeOutputParameter("@reversed", SqlDbType.Bit);

            ExecuteVoid("hermes.CbrCache_FinalizeForCbr",
                new SqlParameter("@rowid", rowid),
                new SqlParameter("@requestId", newRequestId),
                new SqlParameter("@success", success),
                reversed
            );

            return !((bool)reversed.Value);
        }
    }
}
