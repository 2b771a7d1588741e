/*
 * Implements IFccDatabase on SQL Server stored procedures reached through the "FCC" connection
 * name. Each method opens its own DataAccessBase, runs one procedure and disposes it, so no
 * connection or other state is shared between calls. AddTransaction creates a transaction and
 * returns its id together with a request id. The AddRequestAndGet methods add a request row and
 * return the stored info. UpdateRequestInfoAndGetTor writes the response data back and returns the
 * tor flag, and UpdateRequestInfoAfterReplay records the result of a replayed offline request. The
 * remaining methods look up, prune or empty the stored data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using ZENLEVIO.DorneMex.Common;
using ZENLEVIO.DorneMex.Common.SqlServer;
using WelsaLor;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    class FccSqlServer : IFccDatabase
    {
        #region public methods

        /// <summary>
        /// Nothing to release here, because every method creates and disposes its own
        /// DataAccessBase inside a using block.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Creates a transaction from the POS request. The two ids are handed back through the
        /// output parameters once the procedure has run.
        /// </summary>
        public void AddTransaction(RequestStateInfo requestStateInfo, out long transactionId, out long wppRequestId)
        {
            // Output parameters are created before the call so that their Value can still be read
            // after the using block has disposed the data access object.
            SqlParameter transactionIdOut = DataAccessBase.MakeOutputParameter("@transactionId", SqlDbType.BigInt);
            SqlParameter request = DataAccessBase.MakeOutputParameter("@requestId", SqlDbType.BigInt);

            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                // @useDcc is true only when the cardholder's DCC choice is Accepted.
                // @isInitialRequest is sent as 1 or 0 rather than as a bool.
                data.ExecuteNonQuery(CommandType.StoredProcedure, "Transaction_Add", new SqlParameter[]
                {
                    new SqlParameter("@folioNumber", requestStateInfo.preq.Hotel_FolioNumber),
                    new SqlParameter("@merchantReferenceCode", requestStateInfo.preq.MerchantReferenceCode),
                    new SqlParameter("@storeId", requestStateInfo.preq.StoreId),
                    new SqlParameter("@terminalId", requestStateInfo.preq.TerminalId),
                    new SqlParameter("@clientEnvironment", requestStateInfo.preq.ClientEnvironment),
                    new SqlParameter("@useDcc", requestStateInfo.dccElected == DCCState.Accepted),
                    new SqlParameter("@approvalCode", requestStateInfo.preq.VerbalAuthCode),
                    new SqlParameter("@userData", requestStateInfo.preq.UserData),
                    new SqlParameter("@originalChipData", requestStateInfo.preq.Pos_originalChipData),
                    new SqlParameter("@isInitialRequest", requestStateInfo.isInitialRequest ? 1 : 0),
                    transactionIdOut,
                    request
                });
            }
            if (transactionIdOut == null || request == null)
            {
                throw new FigaroException(ErrorCode.DatabaseAccessFailure, ResourceStrings.Failed_To_Create_Entry_In_Database);
            }
            // The casts to long require the procedure to have set both output values.
            transactionId = (long)transactionIdOut.Value;
            wppRequestId = (long)request.Value;
        }

        /// <summary>
        /// Stores the outcome of a replayed offline request (transaction id, error code, approval,
        /// approved amount, serialized POS response) against the wpp request id and the request id
        /// returned by the replay.
        /// </summary>
        public void UpdateRequestInfoAfterReplay(long wppRequestId, string requestId, Offline.OfflineData offlineData)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                data.ExecuteNonQuery(CommandType.StoredProcedure, "Offline_Complete", new SqlParameter[]
                {
                    new SqlParameter("@wppRequestId", wppRequestId),
                    new SqlParameter("@freewayRequestId", requestId),
                    new SqlParameter("@transactionId", offlineData.TransactionId),
                    new SqlParameter("@errorCode", offlineData.ErrorCode),
                    new SqlParameter("@approvalCode", offlineData.ApprovalCode),
                    new SqlParameter("@approvedAmount", offlineData.ApprovedAmount),
                    new SqlParameter("@posResponse", offlineData.SerializedPosResponse)
                });
            }
        }

        /// <summary>
        /// Writes the response of a request back to the database and returns the tor bit that the
        /// Update procedure reports. When updateDatabaseInfo is false, every card, chip, token and
        /// signature parameter is sent as null, so only the identifiers, amounts, error code and
        /// offline flag are passed.
        /// </summary>
        public bool UpdateRequestInfoAndGetTor(RequestStateInfo requestStateInfo, bool updateDatabaseInfo)
        {
            bool tor;
            // The offline flag decides two things: whether @offlineTrans is 1, and whether the
            // serialized transaction request is stored so it can be replayed later.
            bool offlineTrans = Error.IsOfflineResponse(requestStateInfo.trsp.Decision, requestStateInfo.trsp.ErrorCode, false);

            // A transaction can be approved in several requests. (AUTH followed by AUTHMORE). POS will send the first RequestId with the AUTHMORE
            // Use that id to update the database. The response may contain a different requestId. i.e empty requestId for Force capture.
            string requestId = (!string.IsNullOrEmpty(requestStateInfo.preq.RequestId) && (requestStateInfo.preq.RequestType == POSRequestType.Tender)) ? requestStateInfo.preq.RequestId : requestStateInfo.prsp.RequestId;

            // Primary transaction RequestId is used with AUTHMORE transactions.
            // This is equal to the requestId if it is a non AUTHMORE transaction
            string primaryTransactionRequestId = requestStateInfo.prsp?.PrevRequestId ?? requestId;
            // @id is the response's TransactionId converted to a 64-bit number.
            List<SqlParameter> info = new List<SqlParameter>()
            {
                new SqlParameter("@id", Convert.ToInt64(requestStateInfo.prsp.TransactionId))
            };
            info.Add(new SqlParameter("@initialUpdate", requestStateInfo.isInitialRequest ? 1 : 0));
            info.Add(new SqlParameter("@merchantReferenceCode", requestStateInfo.prsp.MerchantReferenceCode));
            info.Add(new SqlParameter("@approvalCode", requestStateInfo.prsp.ApprovalCode));
            info.Add(new SqlParameter("@approvedAmount", requestStateInfo.prsp.ApprovedAmount));
            info.Add(new SqlParameter("@errorCode", Convert.ToInt32(requestStateInfo.prsp.ErrorCode)));
            info.Add(new SqlParameter("@tipAmount", requestStateInfo.preq.TipAmount));
            info.Add(new SqlParameter("@requestId", requestId));
            info.Add(new SqlParameter("@primaryTxnRequestId", primaryTransactionRequestId));
            info.Add(new SqlParameter("@offlineTrans", offlineTrans ? 1 : 0));
            // The transaction request is serialized only when both updateDatabaseInfo and
            // offlineTrans are true; otherwise null is sent.
            info.Add(new SqlParameter("@transRequest", updateDatabaseInfo && offlineTrans ? Serialize.SerializeForTransportOrStorage(requestStateInfo.treq) : null));
            // Chip data from the transaction response takes precedence; the POS request's
            // Pos_chipData is used only when the response has none.
            info.Add(new SqlParameter("@chipData", updateDatabaseInfo ? requestStateInfo.trsp.ChipData ?? requestStateInfo.preq.Pos_chipData : null));
            info.Add(new SqlParameter("@originalChipData", updateDatabaseInfo ? requestStateInfo.trsp.OriginalChipData : null));
            info.Add(new SqlParameter("@sigData", updateDatabaseInfo ? requestStateInfo.trsp.Signature : null));
            info.Add(new SqlParameter("@useDcc", updateDatabaseInfo && requestStateInfo.trsp.DccElected ? 1 : 0));
            info.Add(new SqlParameter("@emvTagData", null));
            info.Add(new SqlParameter("@token", updateDatabaseInfo ? requestStateInfo.prsp.Token : null));
            info.Add(new SqlParameter("@expiryDate", updateDatabaseInfo ? requestStateInfo.prsp.ExpiryDate : null));
            info.Add(new SqlParameter("@maskedCardNumber", updateDatabaseInfo ? requestStateInfo.prsp.MaskedCardNumber : null));
            info.Add(new SqlParameter("@cardType", updateDatabaseInfo ? requestStateInfo.prsp.CardType : null));
            // For a capture request the card data is sent as null, which keeps the card data
            // stored by the earlier authorization.
            info.Add(new SqlParameter("@cardData", updateDatabaseInfo && !requestStateInfo.rw.IsCaptureRequest ? requestStateInfo.trsp.CardData : null));      // Dont overwrite auth data w/ capture
            info.Add(DataAccessBase.MakeOutputParameter("@tor", SqlDbType.Bit));
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                // The result is read from the returned row's "tor" column. If there is no row, or
                // the value is null, the result defaults to false.
                tor = NullableConvert.ToBoolean(data.ExecuteDataRow(CommandType.StoredProcedure, "Update", info.ToArray())?["tor"], false);
            }
            return tor;
        }

        /// <summary>
        /// Adds a request row under an existing request id and merchant reference code. It returns
        /// the stored request info row and passes the new wpp request id back through the output
        /// parameter.
        /// </summary>
        public DataRow AddRequestAndGetByRequestId(string requestId, string merchantReferenceCode, out long wppRequestId)
        {
            DataRow requestInfoDataRow;
            SqlParameter newRequestId = DataAccessBase.MakeOutputParameter("@newRequestId", SqlDbType.BigInt);

            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                requestInfoDataRow = data.ExecuteDataRow(CommandType.StoredProcedure, "AddRequestAndGetByRequestId", new SqlParameter[]
                {
                    new SqlParameter("@requestId", requestId),
                    new SqlParameter("@merchantReferenceCode", merchantReferenceCode),
                    newRequestId
                });
            }
            wppRequestId = (long)newRequestId.Value;
            return requestInfoDataRow;
        }

        public DataRow AddRequestAndGetByTransactionId(long transactionId, string merchantReferenceCode, out long wppRequestId)
        {
            DataRow requestInfoDataRow;
            SqlParameter requestId = DataAccessBase.MakeOutputParameter("@requestId", SqlDbType.BigInt);

            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                requestInfoDataRow = data.ExecuteDataRow(CommandType.StoredProcedure, "AddRequestAndGetByTransactionId", new SqlParameter[]
                {
                    new SqlParameter("@transactionId", transactionId),
                    new SqlParameter("@merchantReferenceCode", merchantReferenceCode),
                    requestId
                });
            }
            wppRequestId = (long)requestId.Value;
            return requestInfoDataRow;
        }

        public DataRow GetTransaction(long id)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataRow(CommandType.StoredProcedure, "Transaction_GetById", new SqlParameter[]
                {
                    new SqlParameter("@id", id)
                });
            }
        }

        public DataRow GetRequestInfoByWppRequestId(long id)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByWppRequestId", new SqlParameter[]
                {
                    new SqlParameter("@id", id)
                });
            }
        }

        public DataRow GetRequestInfoByRequestId(string requestId)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByRequestId", new SqlParameter[]
                {
                    new SqlParameter("@requestId", requestId)
                });
            }
        }

        public DataRow GetRequestInfoByTransactionId(long transactionId)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByTransactionId", new SqlParameter[]
                {
                    new SqlParameter("@transactionId", transactionId)
                });
            }
        }

        public DataRow GetRequestInfoByMerchantReferenceCode(string merchantReferenceCode)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataRow(CommandType.StoredProcedure, "GetRequestInfoByMerchantReferenceCode", new SqlParameter[]
                {
                    new SqlParameter("@merchantReferenceCode", merchantReferenceCode)
                });
            }
        }
        public DataRow GetRequestInfoByMerchantReferenceCodeAndSetTor(string merchantReferenceCode)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataRow(CommandType.StoredProcedure, "GetByMerchantReferenceCodeAndSetTorBit", new SqlParameter[]
                {
                    new SqlParameter("@merchantReferenceCode", merchantReferenceCode)
                });
            }
        }

        public DataRow GetTransactionInfoByRequestId(string requestId)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataRow(CommandType.StoredProcedure, "GetTransactionInfoByRequestId", new SqlParameter[]
                {
                    new SqlParameter("@requestId", requestId)
                });
            }
        }

        public DataTable GetMatchingUserData(string userData)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataTable(CommandType.StoredProcedure, "GetMatchingUserData", new SqlParameter[]
                {
                    new SqlParameter("@userData", userData)
                });
            }
        }

        /// <summary>
        /// Calls the same procedure as GetRequestInfoByTransactionId, but returns every row as a
        /// DataTable instead of a single DataRow.
        /// </summary>
        public DataTable GetMatchingRequestInfoByTransactionId(long transactionId)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return data.ExecuteDataTable(CommandType.StoredProcedure, "GetRequestInfoByTransactionId", new SqlParameter[]
                {
                    new SqlParameter("@transactionId", transactionId)
                });
            }
        }

        /// <summary>
        /// Returns false when the procedure gives back no row or a null "tor" value. As in
        /// UpdateRequestInfoAndGetTor, the value comes from the row column and not from the output
        /// parameter.
        /// </summary>
        public bool GetTorByTransactionIdAndMerchantReferenceCode(long transactionId, string merchantReferenceCode)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return NullableConvert.ToBoolean(
                    data.ExecuteDataRow(CommandType.StoredProcedure, "GetTorByTransactionIdAndMerchantReferenceCode", new SqlParameter[]
                    {
                        new SqlParameter("@transactionId", transactionId),
                        new SqlParameter("@merchantReferenceCode", merchantReferenceCode),
                        DataAccessBase.MakeOutputParameter("@tor", SqlDbType.Bit)})?["tor"],
                    false);
            }
        }

        /// <summary>
        /// Reads "dateUTC" from the single returned row and converts it to a nullable DateTime of
        /// kind Utc.
        /// </summary>
        public DateTime? GetLastNonOfflineDate()
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                return NullableConvert.ToDateTime(data.ExecuteDataRow(CommandType.StoredProcedure, "GetLastNonOfflineDateUTC")["dateUTC"], DateTimeKind.Utc);
            }
        }

        public void DeleteBeforeDate(DateTime deleteDate)
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                data.ExecuteNonQuery(CommandType.StoredProcedure, "PruneOldEntries", new SqlParameter[] { new SqlParameter("@pruneDate", deleteDate) });
            }
        }

        public void Truncate()
        {
            using (DataAccessBase data = new DataAccessBase("FCC"))
            {
                data.ExecuteNonQuery(CommandType.StoredProcedure, "TruncateDatabase");
            }
        }
        #endregion
    }
}
