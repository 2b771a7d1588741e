using System;
using System.Data;
using System.Xml.Serialization;
using System.Globalization;
using System.Net.Sockets;


using WelsaLor;
using WelsaLor.Meta;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// Handles one PosiTouch request: it looks up the stored FCC request id for follow-ups, runs
    /// the request, then records the resulting id so later messages can find it.
    /// </summary>
    class PosiTouchFCCMessage
    {
        private InputBase _ib = null;
        private const string PosiTouchColumnRequestId = "requestId";
        private const string PosiTouchColumnIsDebit = "isDebit";

        public PosiTouchFCCMessage(HttpRequestContext context)
    	{
            _ib = new InputBase(context);
        }

        public Object DoIt(Object m)
        {
            POSResponse POSResponse;
            PosiTouchPOSRequest PosiTouchPOSRequest = (PosiTouchPOSRequest)m;

            // Find correct FCC RequestID
            try
            {
                // Any failure here, including a database error wrapped by GetPosiTouchInformation,
                // is answered as a rejection with ApprovedAmount 0 rather than thrown to the
                // caller.
                GetPosiTouchInformation(PosiTouchPOSRequest);                
            }
            catch (Exception ex)
            {
                return new POSResponse
                {
                    ApprovedAmount = 0.00m,
                    Decision = "R",
                    ErrorCode = ErrorCode.POSiTouchIDNotFound.ToString(),
                    Message = ResourceStrings.Cannot_Find_Positouch_Id
                };
            }

            // This runs after the lookup, so a follow-up type (gratuity, void, void credit, tip
            // adjust, post auth) whose stored id was not found is rejected here instead of being
            // sent on without one.
            if (Utilities.DoesPosiTouchMessageNeedRequestID(PosiTouchPOSRequest))
            {
                // Somehow we did not end up with a request ID.  This is bad.  Its impossible to charge the customer
                // without a request ID.  Thus we are reject this transaction, and force the user to do it over.
                return new POSResponse
                {
                    ApprovedAmount = 0.00m,
                    Decision = "R",
                    ErrorCode = ErrorCode.POSiTouchIDNotFound.ToString(),
                    Message = ResourceStrings.Cannot_Find_Positouch_Id
                };
            }

            OperaServiceLibrary.Utilities.LogRequest(_ib.context.entry, PosiTouchPOSRequest.request);
            POSResponse = _ib.RunRequest(PosiTouchPOSRequest.request);
            OperaServiceLibrary.Utilities.LogResponse(_ib.context.entry, POSResponse);

            // Save PosiTouch Information
            SavePosiTouchInformation(PosiTouchPOSRequest, POSResponse, _ib.context.entry);
            return POSResponse;
        }

        /// <summary>
        /// Tries each stored type from GetFollowupRequestTypes in order, and the first non-empty
        /// request id wins. The request is changed in place, so the return value is only a
        /// convenience.
        /// </summary>
        private PosiTouchPOSRequest GetPosiTouchInformation(PosiTouchPOSRequest request)
        {           
            try
            {
                PosiTouchPOSRequest ptRequest = request;
                if (ptRequest == null) return request;

                // The order of this array decides priority. For a Void the debit row is checked
                // before gratuity, then authorize, then credit.
                PositouchTransType[] transTypes = Utilities.GetFollowupRequestTypes(ptRequest.PosiTouchRequestType);

                string FCCRequestId = null;
                foreach (PositouchTransType type in transTypes)
                {
                    FCCRequestId = ZENLEVIO.DorneMex.Common.NullableConvert.String(Data.Database.PosiTouchDatabase.GetRequest(ptRequest.PosiTouchOriginalRequestID, (int)type)?[PosiTouchColumnRequestId]);

                    if (!string.IsNullOrEmpty(FCCRequestId))
                    {
                        break;
                    }
                }
                
                // Use preexisting RequestID if we found one
                if (!string.IsNullOrEmpty(FCCRequestId))
                {
                    request.request.RequestId = FCCRequestId;
                }
            }
            catch (Exception ex)
            {
                throw new FigaroException(ErrorCode.DatabaseAccessFailure, ex.ToString());
            }
            return request;
        }

        /// <summary>
        /// Saves only approved responses. A PosiTouch id and type pair gets inserted once and is
        /// updated after that, so a retry replaces the stored request id instead of adding a second
        /// row.
        /// </summary>
        private void SavePosiTouchInformation(PosiTouchPOSRequest request, POSResponse response, LogEntry entry)
        {
            try 
            {
                 PosiTouchPOSRequest ptRequest = request;
	             if (response.Decision == "A")
                 {
                     if (Data.Database.PosiTouchDatabase.GetRequest(ptRequest.PosiTouchRequestID, (int)ptRequest.PosiTouchRequestType) == null)
                     {
                         // Need to store the RequestID and associated PositouchID for later calls.  This ensures that we can always look up the
                         // RequestID for a given Positouch Post ID.  If the Positouch ID is lost, recovery is impossible 
                         // because absolutely no information about the request actually exists in the FCC.
                         Data.Database.PosiTouchDatabase.AddRequest(response.RequestId, ptRequest.PosiTouchRequestID, (int)ptRequest.PosiTouchRequestType, response.CardType == "debit");
                         entry.LogMessage("PosiTouchRequest", "Added new posiotouch transaction with", false, true);
                     }
                     else
                     {
                         Data.Database.PosiTouchDatabase.UpdateRequest(response.RequestId, ptRequest.PosiTouchRequestID, (int)ptRequest.PosiTouchRequestType);
                         entry.LogMessage("PosiTouchRequest", "Updated existing positouch transaction: reqeustID=" + ptRequest.request.RequestId + ". posiTouchId=" + ptRequest.PosiTouchOriginalRequestID, false, true);
                     }

                     // The previous request id is stored under the token with the Void type, so a
                     // later lookup by token finds it as a void.
                     if (response.PrevRequestId != null)
                     {
                         //update the old auth to void, if put online for whatever reason, no token at the time we can not update it to void.
                         Data.Database.PosiTouchDatabase.UpdateRequest(response.PrevRequestId, ptRequest.PosiTouchToken, (int)PositouchTransType.Void);
                     }

                     // For voids the card type on the response is forced to debit when the
                     // original was stored as debit. This changes what the caller sends back to
                     // the POS.
                     if (ptRequest.PosiTouchRequestType == PositouchTransType.Void ||
                         ptRequest.PosiTouchRequestType == PositouchTransType.VoidCredit)
                     {
                          // The old Positouch system went to great lengths to ignore whether we needed to void debit.  Through a series of 
                          // of prayers, they managed to get some debit voids working, although some problems with authorization vs purchase persisted.
                          // The existance of those issues is the reason we can no longer determine from the information we receive whether
                          // or not we need to void debit.  In this project, the responsibility has been moved back to fig to submit the proper
                          // voids.  There is at least one side effect from this.  A credit transaction performed in connection with an FCC manual
                          // address verification will be incorrectly addressed as debit.  Going forward we will attempt to change POS to correctly
                          // submit the full capture flag for credit cards if we actually did perform an address verification.

                         if (CheckIfOriginalTransactionIsDebit(ptRequest))
                         {
                             response.CardType = "debit";
                         }
                     }
                 }
            }
            catch (Exception ex)
            {
                entry.LogMessage(ex);
            }
        }

        /// <summary>
        /// Looks up the original under the fixed request type 94. isDebit defaults to false when
        /// there is no row or the value is null.
        /// </summary>
        private bool CheckIfOriginalTransactionIsDebit(PosiTouchPOSRequest request)
        {
            return ZENLEVIO.DorneMex.Common.NullableConvert.ToBoolean(Data.Database.PosiTouchDatabase.GetRequest(request.PosiTouchOriginalRequestID, 94)?[PosiTouchColumnIsDebit], false);
        }
    }

    #region PosiTouch Message Objects
    [Serializable]
    [MessageStructure("POS_REQ")]
    public class PosiTouchPOSRequest
    {
        public string PosiTouchRequestID { get; set; }
        public string PosiTouchOriginalRequestID { get; set; }
        public PositouchTransType PosiTouchRequestType { get; set; }
        public POSRequest request { get; set; }
        public string PosiTouchToken { get; set; }
    }
    #endregion
    /// <summary>
    /// A SQLite store for the mapping between PosiTouch ids and request ids. Every call locks the
    /// manager's SyncRoot, so the pooled threads that handle messages never use the connection at
    /// the same time.
    /// </summary>
    internal class PosiTouchSqlite : IPosiTouchDatabase
    {
        #region Fields
        private readonly ZENLEVIO.DorneMex.Common.Sqlite.SQLiteDatabaseManager _posiTouchSqliteDatabaseManager;

        #endregion
        public void Dispose()
        {
            _posiTouchSqliteDatabaseManager.Dispose();
        }
        public PosiTouchSqlite(ZENLEVIO.DorneMex.Common.Sqlite.SQLiteDatabaseManager posiTouchSqliteDatabaseManager)
        {
            _posiTouchSqliteDatabaseManager = posiTouchSqliteDatabaseManager ?? throw new ArgumentNullException(nameof(posiTouchSqliteDatabaseManager));
        }
        public DataRow GetRequest(string posiTouchId, int requestType)
        {
            lock (_posiTouchSqliteDatabaseManager.SyncRoot)
            {
                return _posiTouchSqliteDatabaseManager.ExecuteDataRow(null,
                  @"select * from PosiTouchRequest where posiTouchId = @posiTouchId and requestType = @requestType;",
                  new System.Data.SQLite.SQLiteParameter("@posiTouchId", posiTouchId),
                  new System.Data.SQLite.SQLiteParameter("@requestType", requestType));
            }
        }
        public void AddRequest(string requestId, string posiTouchId, int requestType, bool isDebit)
        {
            lock (_posiTouchSqliteDatabaseManager.SyncRoot)
            {
                using (var tran = _posiTouchSqliteDatabaseManager.BeginTransaction())
                {
                    _posiTouchSqliteDatabaseManager.ExecuteNonQuery(
                        tran,
                        @"insert into PosiTouchRequest(requestId, requestDate, posiTouchId, requestType, isDebit)
                        values(@requestId, strftime('%Y-%m-%d %H:%M:%f', 'now'), @posiTouchId, @requestType, @isDebit);",
                        new System.Data.SQLite.SQLiteParameter("@requestId", requestId),
                        new System.Data.SQLite.SQLiteParameter("@posiTouchId", posiTouchId),
                        new System.Data.SQLite.SQLiteParameter("@requestType", requestType),
                        new System.Data.SQLite.SQLiteParameter("@isDebit", isDebit ? 1 : 0)
                        );
                    tran.Commit();
                }
            }
        }
        public void UpdateRequest(string requestId, string posiTouchId, int requestType)
        {
            lock (_posiTouchSqliteDatabaseManager.SyncRoot)
            {
                using (var tran = _posiTouchSqliteDatabaseManager.BeginTransaction())
                {
                    _posiTouchSqliteDatabaseManager.ExecuteNonQuery(
                        tran,
                        @"update PosiTouchRequest set requestId = @requestId where posiTouchId = @posiTouchId and requestType = @requestType;",
                        new System.Data.SQLite.SQLiteParameter("@requestId", requestId),
                        new System.Data.SQLite.SQLiteParameter("@posiTouchId", posiTouchId),
                        new System.Data.SQLite.SQLiteParameter("@requestType", requestType)
                        );
                    tran.Commit();
                }
            }
        }
        /// <summary>
        /// The cutoff is a date-only string, for example '2024-03-05', which compares below every
        /// stored time on that day. So rows from the cutoff day itself are kept.
        /// </summary>
        public void DeleteBeforeDate(DateTime deleteDate)
        {
            lock (_posiTouchSqliteDatabaseManager.SyncRoot)
            {
                using (var tran = _posiTouchSqliteDatabaseManager.BeginTransaction())
                {
                    _posiTouchSqliteDatabaseManager.ExecuteNonQuery(
                        tran,
                        @"delete from PosiTouchRequest where requestDate < @pruneDate;",
                        new System.Data.SQLite.SQLiteParameter("@pruneDate", deleteDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        );
                    tran.Commit();
                }
            }
        }

        public void Truncate()
        {
            lock (_posiTouchSqliteDatabaseManager.SyncRoot)
            {
                using (var tran = _posiTouchSqliteDatabaseManager.BeginTransaction())
                {
                    _posiTouchSqliteDatabaseManager.ExecuteNonQuery(
                        tran,
                        @"delete from PosiTouchRequest;");
                    tran.Commit();
                }
            }
        }
    }
}
