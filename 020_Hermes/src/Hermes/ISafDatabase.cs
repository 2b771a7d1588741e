using System;


namespace Hermes
{
    /// <summary>
    /// Which kind of request id a record holds; Archive is kept apart only for partitioning.
    /// </summary>
    public enum RequestIdType
    {
        /// <summary>
        /// No request type
        /// </summary>
        None,

        ///<summary>Real host requestid</summary>
        Real,

        /// <summary>
        /// SAF host requestid
        /// </summary>
        Saf,

        /// <summary>
        /// Archived requestid.  Technically a 'real' request id, but
        /// we're different here for the sake of partioning records.
        /// </summary>
        Archive,

        none = None,
    }

    public enum NoVoidCode
    {
        VoidPermitted,
        VoidRequest,

        None = VoidPermitted,
    }

    // code here is saf_request_status
    public enum SafCompletionStatus
    {
        Pending = 1,
        Complete = 2,
        Voiding = 3,
        Voided = 4,

        ArchivePending = 5,
        Archived = 6,            

        /// <summary>
        /// Confirmed through a core match; neither provider writes it.
        /// </summary>
        ConfirmedByCoreMatch = 7,
    }

    // code here is saf_lock_status
    public enum SafLockStatus
    {
        NotLocked = 0,
        Locked = 1,
    }

    // code here is saf_response_status
    public enum SafResponseStatus
    {
        /// <summary>
        /// No response required
        /// </summary>
        NoResponse = 1,

        OfflineIncomplete  = 2,
        OnlineIncomplete   = 3,
        OnlineComplete     = 4,
        OfflineComplete    = 5,

        Archived  = 6,

        // Replay outcomes under the names the SAF controller uses: a failure bumps poisonCount,
        // a decline/reject bumps rejectCount, success completes the record.
        Failed    = OfflineIncomplete,
        Rejected  = OnlineIncomplete,
        Decline   = OnlineIncomplete,
        Succeeded = OnlineComplete,
        Archive   = Archived,
    }

    /// <summary>
    /// Error codes returned by API functions that use a SAF request id
    /// </summary>
    public enum SafErrorCode
    {
        /// <summary>
        /// The values are returned to callers, so they must not be renumbered; 8 is not assigned.
        /// </summary>
        NoError = 0,
        Ok = NoError,
        UnknownError = 1,

        /// <summary>
        /// No record found that matches the request
        /// </summary>
        RequestNotFound = 2,

        /// <summary>
        /// Request exists, but void request failed because the original
        /// never completed.
        /// </summary>
        RequestPending = 3,

        /// <summary>
        /// Can't void because it was already completely voided or
        /// a void request has been declined by the host
        /// </summary>
        RequestVoided = 4,

        /// <summary>
        /// Can't void or complete because a void is in progress
        /// </summary>
        RequestVoiding = 5,

        /// <summary>
        /// Host declined a void request
        /// </summary>
        RequestDeclined = 6,

        RequestNotVoidable = 7,

        RecordLocked = 9,
        RecordAlreadyLocked = RecordLocked,
        RequestComplete = 10,
        LockBroken = 11,
        ReplayFailed = 12,
    }

    /// <summary>
    /// Store-and-forward persistence: mainline calls create and void records, the monitor replays
    /// them, and acknowledgement clears update events.
    /// </summary>
    public interface ISafDatabase : IDisposable
    {
        #region Management Functions

        /// <summary>
        /// Creates the database schema if it's missing, or updates it if
        /// it needs to be updated.
        /// </summary>
        void InitializeDatabase();

        /// <summary>
        /// Gets rid of any stale locks and locks any lockable requests that
        /// are non-responsive and have been initiated longer than the required delay.
        /// </summary>
        void PerformMaintenance(SafMaintenanceConfig config);


        #endregion Management Functions

        #region Mainline Offline Functions

        /// <summary>
        /// Begin, or retry, a follow-on void.  
        /// </summary>
        /// <remarks>
        /// <p>
        /// If the request id is already known to be a follow-on void, returns that request id.  Otherwise,
        /// if this is a retry, finds the original.  Otherwise, generates a new one.
        /// </p>
        /// <p>
        /// If realRequestId is null, that means we atempted to void, but the record could not be voided
        /// because the original request was never completed.  Completion can happen on an offline request,
        /// so the returned error code can be temporary.
        /// </p>
        /// </remarks>
        /// <param name="requestTypeId">Database type id of the request</param>
        /// <param name="requestId">Original request id</param>
        /// <param name="realRequestId">SAF request id for follow-on void.</param>
        /// <returns></returns>
        SafErrorCode BeginFollowOnWithSafRequestId(
            int requestTypeId,
            string requestId, 
            out string realRequestId);


        /// <summary>
        /// Begin a void.  Updates the record in the database to be a void request.
        /// </summary>
        SafErrorCode BeginVoidWithSafRequestId(
            int requestTypeId,
            string requestId,
            out string realRequestId, 
            out RequestIdType prevRequestIdType,
            out string prevRequestId);

        /// <summary>
        /// Set up the record to SAF a new message.  The initial result
        /// will be set in the record, and if further messages don't
        /// need to be sent, the record will be locked meaning it'll be
        /// skipped if a monitor tries to replay it.
        /// </summary>
        /// <param name="safRequestId"></param>
        /// <param name="requestData"></param>
        /// <param name="initialResult"></param>
        /// <param name="id"></param>
        /// <param name="parentRequestId"></param>
        /// <returns></returns>
        SafErrorCode CreateRecord(
            int requestTypeId,
            string safRequestId,
            NoVoidCode noVoidCode,
            int requestDataFormat,
            byte[] requestData,

            RequestIdType parentRequestIdType,
            string parentRequestId, 
            
            SafReplayResultData initialResult,
            out long id);




        #endregion Mainline functions

        
        #region Monitor functions

        /// <summary>
        /// Gets the set of records that should be replayed (don't call LockRecord on them with the id)
        /// </summary>
        /// <param name="maxRejectCount">Max responses to be used for checking</param>
        /// <param name="maxPoisonCount">Max times to lock record to replay</param>
        /// <returns></returns>
        Int64[] GetRecordsToReplay(
            Int32 maxRejectCount = Int32.MaxValue, 
            Int32 maxPoisonCount = Int32.MaxValue);

        /// <summary>
        /// Lock and load.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lock_handle">A serialized, base64 string containing the handle</param>
        /// <param name="record"></param>
        /// <returns></returns>
        SafErrorCode LockRecord(
            long id,
            out object lock_handle,
            out SafRequestRecord record);

        /// <summary>
        /// Unlock and store
        /// </summary>
        /// <param name="id"></param>
        /// <param name="result"></param>
        SafErrorCode UnlockRecord(
            Int64 id,
            object lock_handle,
            SafReplayResultData result);
        
        /// <summary>
        /// (Non-transactional!!!) snapshot of a single record's status, for debugging purposes
        /// </summary>
        SafRequestRecord GetRecord(Int64 id);

        /// <summary>
        /// Gets a record using a known (unlocked) request id
        /// </summary>
        SafRequestRecord GetRecordBySafRequestId(int requestTypeId, string requestId);


        /// <summary>
        /// Returns records with updates waiting to be acknowledged through AcknowledgeRecord.
        /// </summary>
        SafRequestRecord[] GetUpdatedRecords();
        
        bool HasUpdatedRecords();

        #endregion Monitor functions

        #region Acknowledgement functions

        /// <summary>
        /// eventCounter identifies which update is being acknowledged for the record.
        /// </summary>
        void AcknowledgeRecord(long id, int eventCounter);

        #endregion Acknowledgement functions

        /// <summary>
        /// Returns true if the last online success is more recent than the cutoff date/time
        /// </summary>
        bool CheckOnlineSince(DateTime cutoff);

        /// <summary>
        /// Returns the time of the latest success saved by RecordOnlineSuccess.
        /// </summary>
        DateTime GetLastOnlineSuccess();

        void RecordOnlineSuccess();

        /// <summary>
        /// Prepares the given request id to receive a CBR response.  The request
        /// last known status gets saved away, so that any cbr transaction can use
        /// the tracker to update the right record.  The woudl-be cbr record gets
        /// set to complete, since it would be complete if the host had responded
        /// originally.
        /// </summary>
        ISafCbrTracker PrepareRequestForCbr(
            byte[] match_data, 
            string placeholderRequestId);

        ISafCbrReversalTracker PrepareCbrReversal(
            byte[] match_data);

    }

}
