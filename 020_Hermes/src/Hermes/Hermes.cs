/*
 * Defines the data shapes for SAF requests and maintenance settings, and SafReplayResultData, the
 * response bundle that create and unlock calls take. CompatExtensions keeps older flat-argument
 * call forms working. Its CreateRecord and UnlockRecord pack their loose arguments into a
 * SafReplayResultData and forward to the ISafDatabase overloads. Its BeginVoidWithSafRequestId
 * calls the overload that also returns parent ids and drops those extra outputs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Hermes.Tests;

namespace Hermes {
    /// <summary>
    /// Public-field holder for a request's payload together with its completion, lock and response
    /// state, counters and timestamps; it carries no logic of its own.
    /// </summary>
    public class SafRequestRecord {
        public long id;
        public string safRequestId;
        public int requestTypeId;
        public NoVoidCode noVoidCode;
        public int requestDataFormat;
        public byte[] requestData;
        public SafCompletionStatus completionStatus;
        public SafLockStatus lockStatus;
        public SafResponseStatus responseStatus;
        public RequestIdType parentRequestIdType;
        public string parentRequestId;
        public int rejectCount;
        public int poisonCount;
        public DateTime? retryAfter;
        public int eventCounter;
        public DateTime? ackDate;
        public DateTime createDate;
        public DateTime updateDate;
        public DateTime replayDate;
        public int responseDataFormat;
        public byte[] responseData;
        public string realRequestId;
    }
    public class SafMaintenanceConfig
    {
        /// <summary>
        /// HardExpiration is marked obsolete and hidden from editor completion; SlidingExpiration
        /// is the only unmarked setting.
        /// </summary>
        [Obsolete("No longer used"), EditorBrowsable(EditorBrowsableState.Never)]
        public DateTime HardExpiration;
        public DateTime SlidingExpiration;
    }

    public static class CompatExtensions {
        [Obsolete]
        public static SafErrorCode CreateRecord(
            this ISafDatabase db,
            int requestTypeId,
            string safRequestId,
            NoVoidCode noVoidCode,
            int requestDataFormat,
            byte[] requestData,
            RequestIdType parentRequestIdType,
            string parentRequestId,
            DateTime retryAfter,
            SafResponseStatus responseStatus,
            byte[] responseData,
            string realRequestId,
            out long id) {
            // ResponseDataFormat is fixed at 0 because this form takes no format argument, and the
            // non-nullable retryAfter always ends up as a set RetryAfter.
            return db.CreateRecord(
                requestTypeId,
                safRequestId,
                noVoidCode,
                requestDataFormat,
                requestData,
                parentRequestIdType,
                parentRequestId,
                new SafReplayResultData {
                    RetryAfter = retryAfter,
                    ResponseDataFormat = 0,
                    ResponseStatus = responseStatus,
                    ResponseData = responseData,
                    RealRequestId = realRequestId,
                },
                out id);
        }

        [Obsolete]
        public static SafErrorCode UnlockRecord(
            this ISafDatabase db,
            long id,
            object lock_handle,
            SafResponseStatus responseStatus,
            int responseDataFormat,
            byte[] responseData,
            string realRequestId,
            DateTime? retryAfter) {
            // Same packing as CreateRecord, but here the caller's responseDataFormat and nullable
            // retryAfter pass through unchanged.
            return db.UnlockRecord(
                id,
                lock_handle,
                new SafReplayResultData {
                    RetryAfter = retryAfter,
                    ResponseStatus = responseStatus,
                    ResponseDataFormat = responseDataFormat,
                    ResponseData = responseData,
                    RealRequestId = realRequestId,
                });
        }

        [Obsolete]
        public static SafErrorCode BeginVoidWithSafRequestId(
            this ISafDatabase db,
            int requestTypeId,
            string requestId,
            out string realRequestId) {
            // Receives the parent id outputs of the newer overload only to discard them, so
            // callers of this form get realRequestId alone.
            RequestIdType parentRequestIdType;
            string parentRequestId;
            return db.BeginVoidWithSafRequestId(requestTypeId, requestId, out realRequestId,
                out parentRequestIdType, out parentRequestId);
        }
    }

    // Hermes client API

    public struct SafReplayResultData {
        /// <summary>
        /// Equal to default(DateTime), which is DateTime.MinValue, so as a retry time it is already
        /// in the past.
        /// </summary>
        public static readonly DateTime RetryImmediately = default(DateTime);
        /// <summary>
        /// Leaves ResponseData and RealRequestId null, which is exactly what the shared response
        /// validation requires for NoResponse.
        /// </summary>
        public static SafReplayResultData NoResponse(DateTime retryAfter) {
            return new SafReplayResultData {
                ResponseStatus = SafResponseStatus.NoResponse,
                RetryAfter = retryAfter,
            };
        }
        public SafResponseStatus ResponseStatus { get; set; }
        public int ResponseDataFormat { get; set; }
        public byte[] ResponseData { get; set; }
        public string RealRequestId { get; set; }
        /// <summary>
        /// Nullable, so an unset value is distinct from RetryImmediately; a default-constructed
        /// struct leaves it null.
        /// </summary>
        public DateTime? RetryAfter { get; set; }
    }
}
