/*
 * Stores and updates payment transaction records in two SQLite tables: WppTransaction has one row
 * per transaction, and WppRequest has request rows that point back to their transaction through
 * transactionId. Every method takes the lock on the manager's SyncRoot, so calls from different
 * threads run one at a time against the same manager. Methods that write open a database
 * transaction, run their statements and commit only after the last one returns, while plain reads
 * pass a null transaction. The tor flag links the flows:
 * GetRequestInfoByMerchantReferenceCodeAndSetTor sets it, and UpdateRequestInfoAndGetTor and
 * GetTorByTransactionIdAndMerchantReferenceCode read it back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using ZENLEVIO.DorneMex.Common;
using ZENLEVIO.DorneMex.Common.Sqlite;
using OperaServiceLibrary;
using WelsaLor;

namespace OperaServiceLibrary
{
    internal class FccSqlite : IFccDatabase, IDisposable
    {
        /// <summary>
        /// Shared by every method; its SyncRoot is the lock that keeps all database access through
        /// this class one call at a time.
        /// </summary>
        private readonly SQLiteDatabaseManager _fccSqliteDatabaseManager;

        /// <summary>
        /// Disposes the manager passed to the constructor, so this object owns it and the manager
        /// must not be used after Dispose.
        /// </summary>
        public void Dispose()
        {
            _fccSqliteDatabaseManager.Dispose();
        }

        public FccSqlite(SQLiteDatabaseManager fccSqliteDatabaseManager)
        {
            // A null manager is rejected here, so no later call can fail on a missing manager.
            _fccSqliteDatabaseManager = fccSqliteDatabaseManager ?? throw new ArgumentNullException(nameof(fccSqliteDatabaseManager));
        }

        /// <summary>
        /// Creates a transaction row and its first request row in one database transaction and
        /// returns both new row ids through the out parameters. folioDate is always written as null
        /// and allowIncrAuth always as 1. useDcc is 1 only when dccElected is Accepted, and
        /// isInitialRequest is stored as 1 or 0.
        /// </summary>
        public void AddTransaction(RequestStateInfo requestStateInfo, out long transactionId, out long wppRequestId)
        {
            var parameters = new List<SQLiteParameter>
            {
                new SQLiteParameter("@folioDate", null),
                new SQLiteParameter("@folioNumber", requestStateInfo.preq.Hotel_FolioNumber),
                new SQLiteParameter("@allowIncrAuth", 1),
                new SQLiteParameter("@merchantReferenceCode", requestStateInfo.preq.MerchantReferenceCode),
                new SQLiteParameter("@storeId", requestStateInfo.preq.StoreId),
                new SQLiteParameter("@terminalId", requestStateInfo.preq.TerminalId),
                new SQLiteParameter("@clientEnvironment", requestStateInfo.preq.ClientEnvironment),
                new SQLiteParameter("@useDcc", requestStateInfo.dccElected == DCCState.Accepted ? 1 : 0),
                new SQLiteParameter("@approvalCode", requestStateInfo.preq.VerbalAuthCode),
                new SQLiteParameter("@userData", requestStateInfo.preq.UserData),
                new SQLiteParameter("@originalChipData", requestStateInfo.preq.Pos_originalChipData),
                new SQLiteParameter("@isInitialRequest", requestStateInfo.isInitialRequest ? 1 : 0)
            };

            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                // If either insert throws, control leaves the using block before Commit is
                // reached.
                using (var dbTransaction = _fccSqliteDatabaseManager.BeginTransaction())
                {
                    // The trailing select last_insert_rowid() makes ExecuteScalar return the new
                    // row's id as a 64-bit integer, which is what the cast to long expects.
                    transactionId = (long) _fccSqliteDatabaseManager.ExecuteScalar(dbTransaction, @"insert into WppTransaction(folioDate, folioNumber, useDcc, allowIncrAuth, storeId, terminalId, clientEnvironment, originalChipData)
                        values(@folioDate, @folioNumber, @useDcc, @allowIncrAuth, @storeId, @terminalId, @clientEnvironment, @originalChipData);
		                select last_insert_rowid();", parameters.ToArray());

                    // insert into WppRequest
                    parameters.Add(new SQLiteParameter("@transactionId", transactionId));

                    // The same parameter list is reused with @transactionId appended, so the
                    // request row is linked to the transaction row just created. The request-only
                    // values, such as approvalCode and userData, were already in the list.
                    wppRequestId = (long) _fccSqliteDatabaseManager.ExecuteScalar(dbTransaction, @"insert into WppRequest(transactionId, merchantReferenceCode, approvalCode, userData, isInitialRequest) 
                        values(@transactionId, @merchantReferenceCode, @approvalCode, @userData, @isInitialRequest);
		                select last_insert_rowid();", parameters.ToArray());

                    dbTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Records the result of an offline request once it has been replayed. The request row gets
        /// the new request id and the result fields. The transaction row named by
        /// offlineData.TransactionId gets the same request id and is marked offlineTrans = 1. Both
        /// rows have cardData set to null, and both updates commit together.
        /// </summary>
        public void UpdateRequestInfoAfterReplay(long wppRequestId, string requestId, Offline.OfflineData offlineData)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                using (var dbTransaction = _fccSqliteDatabaseManager.BeginTransaction())
                {
                    // approvedAmount is stored as text with two decimals in invariant culture, so
                    // 12.5 becomes "12.50" whatever the machine's locale.
                    _fccSqliteDatabaseManager.ExecuteNonQuery(dbTransaction, @"update WppRequest 
	                    set cardData = null, 
                            requestId = @freewayRequestId, 
                            approvalCode = @approvalCode, 
                            approvedAmount = @approvedAmount, 
                            errorCode = @errorCode, 
                            posResponse = @posResponse
	                    where Id = @wppRequestId;", new SQLiteParameter("@wppRequestId", wppRequestId), new SQLiteParameter("@freewayRequestId", requestId), new SQLiteParameter("@transactionId", offlineData.TransactionId), new SQLiteParameter("@errorCode", offlineData.ErrorCode), new SQLiteParameter("@approvalCode", offlineData.ApprovalCode), new SQLiteParameter("@approvedAmount", offlineData.ApprovedAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)), new SQLiteParameter("@posResponse", offlineData.SerializedPosResponse));
                    _fccSqliteDatabaseManager.ExecuteNonQuery(dbTransaction, @"update WppTransaction set cardData = null, requestId = @freewayRequestId, offlineTrans = 1 where Id = @transactionId;", new SQLiteParameter("@freewayRequestId", requestId), new SQLiteParameter("@transactionId", offlineData.TransactionId));
                    
                    dbTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Writes a processed request's response to its WppRequest row and its WppTransaction row,
        /// then returns that request's tor flag, read inside the same database transaction. When
        /// updateDatabaseInfo is false, the card, chip, signature and token parameters are null,
        /// and the statements write those nulls. The exceptions are expiryDate, maskedCardNumber
        /// and cardType, which keep their stored values through ifnull.
        /// </summary>
        public bool UpdateRequestInfoAndGetTor(RequestStateInfo requestStateInfo, bool updateDatabaseInfo)
        {
            // The offline verdict comes from the transport response's decision and error code. It
            // sets offlineTrans and decides whether the transport request is serialized for
            // storage.
            var isOfflineTransaction = Error.IsOfflineResponse(requestStateInfo.trsp.Decision, requestStateInfo.trsp.ErrorCode, false);
            // A ReVerify request that already carries a request id keeps that id. Every other
            // request, including a ReVerify without an id, uses the id from the POS response.
            var requestId = !string.IsNullOrEmpty(requestStateInfo.preq.RequestId) && requestStateInfo.preq.RequestType == POSRequestType.ReVerify ? requestStateInfo.preq.RequestId : requestStateInfo.prsp.RequestId;

            // @id is the transaction row id converted from the POS response, and together with
            // merchantReferenceCode it picks the WppRequest row. chipData falls back to the POS
            // request's chip data when the transport response has none. cardData is written only
            // for non-capture requests, and transRequest only for offline results with
            // updateDatabaseInfo set.
            var parameters = new List<SQLiteParameter>
            {
                new SQLiteParameter("@id", Convert.ToInt64(requestStateInfo.prsp.TransactionId)),
                new SQLiteParameter("@initialUpdate", requestStateInfo.isInitialRequest ? 1 : 0),
                new SQLiteParameter("@merchantReferenceCode", requestStateInfo.prsp.MerchantReferenceCode),
                new SQLiteParameter("@approvalCode", requestStateInfo.prsp.ApprovalCode),
                new SQLiteParameter("@approvedAmount", requestStateInfo.prsp.ApprovedAmount),
                new SQLiteParameter("@errorCode",Convert.ToInt32(requestStateInfo.prsp.ErrorCode)),
                new SQLiteParameter("@tipAmount",requestStateInfo.preq.TipAmount),
                new SQLiteParameter("@requestId", requestId),
                new SQLiteParameter("@offlineTrans", isOfflineTransaction ? 1 : 0),
                new SQLiteParameter("@transRequest", updateDatabaseInfo & isOfflineTransaction ? WelsaLor.Utilities.Serialize.SerializeForTransportOrStorage(requestStateInfo.treq) : null),
                new SQLiteParameter("@chipData", updateDatabaseInfo ? requestStateInfo.trsp.ChipData ?? requestStateInfo.preq.Pos_chipData : null),
                new SQLiteParameter("@originalChipData", updateDatabaseInfo ? requestStateInfo.trsp.OriginalChipData : null),
                new SQLiteParameter("@sigData", updateDatabaseInfo ? requestStateInfo.trsp.Signature : null),
                new SQLiteParameter("@useDcc", updateDatabaseInfo && requestStateInfo.trsp.DccElected ? 1 : 0),
                new SQLiteParameter("@emvTagData", null),
                new SQLiteParameter("@token", updateDatabaseInfo ? requestStateInfo.prsp.Token : null),
                new SQLiteParameter("@expiryDate", updateDatabaseInfo ? requestStateInfo.prsp.ExpiryDate : null),
                new SQLiteParameter("@maskedCardNumber", updateDatabaseInfo ? requestStateInfo.prsp.MaskedCardNumber : null),
                new SQLiteParameter("@cardType", updateDatabaseInfo ? requestStateInfo.prsp.CardType : null),
                new SQLiteParameter("@cardData", updateDatabaseInfo && !requestStateInfo.rw.IsCaptureRequest ? requestStateInfo.trsp.CardData : null)
            };


            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                using (var dbTransaction = _fccSqliteDatabaseManager.BeginTransaction())
                {
                    // update WppRequest
                    _fccSqliteDatabaseManager.ExecuteNonQuery(dbTransaction,
                        @"update WppRequest
                        set requestId = @requestId, 
		                    approvalCode = @approvalCode, 
                            approvedAmount = @approvedAmount, 
		                    errorCode = @errorCode, 
                            transRequest = @transRequest,
		                    cardData = @cardData,
		                    tipAmount = @tipAmount
	                    where transactionId = @id and merchantReferenceCode= @merchantReferenceCode;",
                        parameters.ToArray());

                    // Only the initial request writes the full card, chip, signature and DCC state
                    // to the transaction row. Follow-up requests update just the request id,
                    // token, card summary fields and offlineTrans.
                    if (requestStateInfo.isInitialRequest)
                    {
                        // update WppTransaction
                        _fccSqliteDatabaseManager.ExecuteNonQuery(dbTransaction, @"update WppTransaction
		                    set requestId = @requestId,
			                    token = @token,
                                expiryDate = ifnull(@expiryDate, expiryDate),
			                    maskedCardNumber = ifnull(@maskedCardNumber, maskedCardNumber),
			                    cardType = ifnull(@cardType, cardType),
			                    chipData = @chipData,
			                    originalChipData = @originalChipData,
			                    sigData = @sigData,
			                    useDcc = @useDcc,
			                    emvTagData = @emvTagData,
			                    offlineTrans = @offlineTrans,
			                    cardData = @cardData
		                    where id = @id;", parameters.ToArray());
                    }
                    else
                    {
                        // The transaction row keeps the id of the primary request. The POS
                        // response's previous request id is used when present; otherwise this
                        // request's own id is used.
                        string primaryTxnRequestId = requestStateInfo.prsp?.PrevRequestId ?? requestId;
                        parameters.Add(new SQLiteParameter("@primaryTxnRequestId", primaryTxnRequestId));
                        _fccSqliteDatabaseManager.ExecuteNonQuery(dbTransaction, @"update WppTransaction
                            set requestId = @primaryTxnRequestId,
			                    token = @token,
			                    expiryDate = ifnull(@expiryDate, expiryDate),
			                    maskedCardNumber = ifnull(@maskedCardNumber, maskedCardNumber),
			                    cardType = ifnull(@cardType, cardType),
			                    offlineTrans = @offlineTrans
		                    where Id = @id;", parameters.ToArray());
                    }

                    // tor is read after the updates but before Commit, still inside the lock. A
                    // concurrent GetRequestInfoByMerchantReferenceCodeAndSetTor therefore cannot
                    // change it between the write and the read.
                    var dr = _fccSqliteDatabaseManager.ExecuteDataRow(dbTransaction, @"select tor from WppRequest where transactionId = @id and merchantReferenceCode = @merchantReferenceCode;", parameters.ToArray());

                    dbTransaction.Commit();

                    return NullableConvert.ToBoolean(dr?["tor"], false);
                }
            }
        }

        /// <summary>
        /// Adds a request row under the transaction whose requestId matches and returns that
        /// transaction's row. When no transaction matches, the lookup yields 0. The request row is
        /// then inserted with a null transactionId, and the final select looks for Id 0.
        /// </summary>
        public DataRow AddRequestAndGetByRequestId(string requestId, string merchantReferenceCode, out long wppRequestId)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                using (var dbTransaction = _fccSqliteDatabaseManager.BeginTransaction())
                {
                    var transactionId =
                        NullableConvert.ToInt64(_fccSqliteDatabaseManager.ExecuteScalar(dbTransaction,
                            "select Id from WppTransaction where requestId = @requestId;",
                            new SQLiteParameter("@requestId", requestId)), 0L);

                    // insert into WppRequest
                    wppRequestId = (long) _fccSqliteDatabaseManager.ExecuteScalar(dbTransaction, @"insert into WppRequest(transactionId, merchantReferenceCode) 
                        values(@transactionId, @merchantReferenceCode);
                        select last_insert_rowid();", new SQLiteParameter("@transactionId", transactionId == 0 ? (long?) null : transactionId), new SQLiteParameter("@merchantReferenceCode", merchantReferenceCode));

                    // select from WppTransaction
                    var dr = _fccSqliteDatabaseManager.ExecuteDataRow(dbTransaction, "select * from WppTransaction where Id = @id", new SQLiteParameter("@id", transactionId));

                    dbTransaction.Commit();

                    return dr;
                }
            }
        }

        /// <summary>
        /// Adds a request row under a given transaction id and returns the transaction row, all in
        /// one database transaction. The id is not checked first, so the request row is inserted
        /// even when the select that follows finds no transaction.
        /// </summary>
        public DataRow AddRequestAndGetByTransactionId(long transactionId, string merchantReferenceCode, out long wppRequestId)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                using (var dbTransaction = _fccSqliteDatabaseManager.BeginTransaction())
                {
                    // insert into WppRequest
                    wppRequestId = (long) _fccSqliteDatabaseManager.ExecuteScalar(dbTransaction,
                        @"insert into WppRequest(transactionId, merchantReferenceCode)
                        values(@transactionId, @merchantReferenceCode);
                        select last_insert_rowid();",
                        new SQLiteParameter("@transactionId", transactionId), new SQLiteParameter("@merchantReferenceCode", merchantReferenceCode));

                    // select from WppTransaction
                    var dr = _fccSqliteDatabaseManager.ExecuteDataRow(dbTransaction, "select * from WppTransaction where Id = @id;", new SQLiteParameter("@id", transactionId));

                    dbTransaction.Commit();

                    return dr;
                }
            }
        }

        /// <summary>
        /// Reads hold the same lock as writes but run without a database transaction, passing null.
        /// </summary>
        public DataRow GetTransaction(long id)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                // select from WppTransaction
                return _fccSqliteDatabaseManager.ExecuteDataRow(null, "select * from WppTransaction where Id = @id;", new SQLiteParameter("@id", id));
            }
        }

        public DataRow GetRequestInfoByWppRequestId(long id)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                return _fccSqliteDatabaseManager.ExecuteDataRow(null, "select * from WppRequest where Id = @id;", new SQLiteParameter("@id", id));
            }
        }

        public DataRow GetRequestInfoByRequestId(string requestId)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                return _fccSqliteDatabaseManager.ExecuteDataRow(null, "select * from WppRequest where requestId = @requestId;", new SQLiteParameter("@requestId", requestId));
            }
        }

        /// <summary>
        /// A transaction can own several WppRequest rows, since AddTransaction and both AddRequest
        /// methods each insert one, yet this returns a single DataRow.
        /// GetMatchingRequestInfoByTransactionId returns all of them as a table.
        /// </summary>
        public DataRow GetRequestInfoByTransactionId(long transactionId)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                return _fccSqliteDatabaseManager.ExecuteDataRow(null, "select * from WppRequest where transactionId = @transactionId;", new SQLiteParameter("@transactionId", transactionId));
            }
        }

        /// <summary>
        /// The inner join on requestId finds a request only when the request and its transaction
        /// carry the same requestId, so rows whose requestId is still null never match. The
        /// argument goes to LIKE, so % and _ in it act as wildcards.
        /// </summary>
        public DataRow GetRequestInfoByMerchantReferenceCode(string merchantReferenceCode)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                return _fccSqliteDatabaseManager.ExecuteDataRow(null, "select * from WppRequest inner join WppTransaction on WppTransaction.requestId = WppRequest.requestId where WppRequest.merchantReferenceCode like @merchantReferenceCode;", new SQLiteParameter("@merchantReferenceCode", merchantReferenceCode));
            }
        }

        /// <summary>
        /// Reads the joined request and transaction row, then sets tor = 1, in one database
        /// transaction. Afterwards, UpdateRequestInfoAndGetTor or
        /// GetTorByTransactionIdAndMerchantReferenceCode for a matching request returns true. The
        /// update does not use the join, so it flags every WppRequest row whose
        /// merchantReferenceCode matches the pattern, even a row with no matching transaction.
        /// </summary>
        public DataRow GetRequestInfoByMerchantReferenceCodeAndSetTor(string merchantReferenceCode)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                using (var dbTransaction = _fccSqliteDatabaseManager.BeginTransaction())
                {
                    var dataRow = _fccSqliteDatabaseManager.ExecuteDataRow(dbTransaction, "select * from WppRequest inner join WppTransaction on WppTransaction.requestId = WppRequest.requestId where WppRequest.merchantReferenceCode like @merchantReferenceCode;", new SQLiteParameter("@merchantReferenceCode", merchantReferenceCode));

                    _fccSqliteDatabaseManager.ExecuteNonQuery(dbTransaction, "update WppRequest set tor = 1 where WppRequest.merchantReferenceCode like @merchantReferenceCode;", new SQLiteParameter("@merchantReferenceCode", merchantReferenceCode));

                    dbTransaction.Commit();

                    return dataRow;
                }
            }
        }

        /// <summary>
        /// Selects the transaction that owns the request with this requestId, returning the columns
        /// of both tables in one row.
        /// </summary>
        public DataRow GetTransactionInfoByRequestId(string requestId)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                // select from WppTransaction
                return _fccSqliteDatabaseManager.ExecuteDataRow(null,
                    "select * from WppTransaction, WppRequest where WppRequest.requestId = @requestId and WppTransaction.Id = WppRequest.transactionId;",
                    new SQLiteParameter("@requestId", requestId));
            }
        }

        /// <summary>
        /// userData is matched with LIKE, and only rows whose errorCode is '100' or '3021' are
        /// returned.
        /// </summary>
        public DataTable GetMatchingUserData(string userData)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                return _fccSqliteDatabaseManager.ExecuteDataTable(null, "select * from WppRequest where userData like @userData and (errorCode = '100' or errorCode = '3021');", new SQLiteParameter("@userData", userData));
            }
        }

        public DataTable GetMatchingRequestInfoByTransactionId(long transactionId)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                return _fccSqliteDatabaseManager.ExecuteDataTable(null, "select * from WppRequest where transactionId = @transactionId;",
                    new SQLiteParameter("@transactionId", transactionId));
            }
        }

        /// <summary>
        /// Runs the same tor lookup that ends UpdateRequestInfoAndGetTor, without writing anything.
        /// </summary>
        public bool GetTorByTransactionIdAndMerchantReferenceCode(long transactionId, string merchantReferenceCode)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                return NullableConvert.ToBoolean(_fccSqliteDatabaseManager.ExecuteDataRow(null,
                        "select tor from WppRequest where transactionId = @transactionId and merchantReferenceCode = @merchantReferenceCode;",
                        new SQLiteParameter("@transactionId", transactionId),
                        new SQLiteParameter("@merchantReferenceCode", merchantReferenceCode))?["tor"], false);
            }
        }

        /// <summary>
        /// Returns the latest dateUTC among request rows whose error code is outside the four
        /// listed codes, marked as UTC. A max() query always yields exactly one row, so the row is
        /// indexed directly; on an empty table, or when nothing qualifies, its dateUTC is null.
        /// </summary>
        public DateTime? GetLastNonOfflineDate()
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                return NullableConvert.ToDateTime(_fccSqliteDatabaseManager.ExecuteDataRow(null,
                    "select max(dateUTC) as dateUTC from WppRequest where ErrorCode not in (3021, 3022, 3042, 3052);")[
                    "dateUTC"], DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// Prunes both tables in one database transaction, each by its own dateUtc. The cutoff is
        /// formatted as year-month-day text, so the time of day in deleteDate is dropped. A
        /// transaction row and its request rows are removed together only when all their dates fall
        /// before the cutoff.
        /// </summary>
        public void DeleteBeforeDate(DateTime deleteDate)
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                using (var dbTransaction = _fccSqliteDatabaseManager.BeginTransaction())
                {
                    _fccSqliteDatabaseManager.ExecuteNonQuery(dbTransaction, @"delete from WppTransaction where dateUtc < @pruneDate;
	                    delete from WppRequest where dateUtc < @pruneDate;", new SQLiteParameter("@pruneDate", deleteDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));

                    dbTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Empties both tables in one database transaction.
        /// </summary>
        public void Truncate()
        {
            lock (_fccSqliteDatabaseManager.SyncRoot)
            {
                using (var dbTransaction = _fccSqliteDatabaseManager.BeginTransaction())
                {
                    _fccSqliteDatabaseManager.ExecuteNonQuery(dbTransaction, @"delete from WppTransaction;
                        delete from WppRequest;");
                    dbTransaction.Commit();
                }
            }
        }
    }
}
