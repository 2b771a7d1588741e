/*
 * Holds logic shared by the SAF database providers: response-status validation, CBR setup, and
 * throttled online-success tracking. The public CBR methods hash the match data with SHA-256 and
 * pair it with the current and previous 15-minute UTC blocks. They pass both to abstract provider
 * hooks, which return a row handle. CbrTracker carries that handle and later calls back through a
 * private shim into the provider's protected finalize methods. SafEngineHelper holds per-instance
 * throttle state, so an online success is written at most once an hour and recent successes answer
 * CheckOnlineSince without a query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Hermes.Tests;

namespace Hermes {
    // functionality common to all provider implementations

    // structure used internally to pass time blocks
    struct TimeBlockPair {
        /// <summary>
        /// Fifteen minutes in ticks: 10,000 ticks per millisecond × 1000 × 60 × 15 = 9,000,000,000.
        /// </summary>
        private const long TimeBlockInterval = TimeSpan.TicksPerMillisecond * 1000 * 60 * 15;

        public DateTime CurrentTimeBlock;
        public DateTime PreviousTimeBlock;

        /// <summary>
        /// Rounds UtcNow down to a multiple of the interval. Because 15 minutes divides a day
        /// evenly, blocks start on quarter hours; for example, 10:37:12 UTC yields 10:30:00.
        /// </summary>
        private static long GetCurrentTimeBlockTicks() {
            long tick = DateTime.UtcNow.Ticks;
            // we always work 15 minute blocks
            tick -= tick % TimeBlockInterval;
            return tick;
        }
        /// <summary>
        /// Pairs that block start with the one before it, for example 10:30 and 10:15, both marked
        /// as UTC.
        /// </summary>
        public static TimeBlockPair GetCurrent() {
            long currentBlock = GetCurrentTimeBlockTicks();
            long previousBlock = currentBlock - TimeBlockInterval;
            var cb = new DateTime(currentBlock, DateTimeKind.Utc);
            var pb = new DateTime(previousBlock, DateTimeKind.Utc);
            return new TimeBlockPair {
                CurrentTimeBlock = cb,
                PreviousTimeBlock = pb,
            };
        }
    }

    /// <summary>
    /// Handle returned for both the request and reversal flows. It stores only the provider's
    /// opaque row id and forwards completion to the owner callbacks. RequestId is null when the
    /// two-argument constructor built it.
    /// </summary>
    internal class CbrTracker : ISafCbrTracker, ISafCbrReversalTracker {
        private readonly ISafCbrTrackerCallbacks _owner;
        private readonly object _rowid;
        private readonly string _requestId;

        public CbrTracker(
            ISafCbrTrackerCallbacks owner,
            object rowid)
            : this(owner, rowid, null) {
        }

        public CbrTracker(
            ISafCbrTrackerCallbacks owner,
            object rowid,
            string requestId) {
            _owner = owner;
            _rowid = rowid;
            _requestId = requestId;
        }

        public string RequestId {
            get { return _requestId; }
        }

        public bool OnRequestComplete(string newRequestId, bool success) {
            return _owner.FinalizeRequestForCbr(_rowid, newRequestId, success);
        }

        public void OnReversalComplete() {
            _owner.FinalizeCbrReversal(_rowid);
        }
    }

    internal abstract class SafDatabaseCommon : IDisposable, ISafDatabaseNoodlyAppendage {

        private readonly ILogger _logger;
        private readonly ISafCbrTrackerCallbacks _trackerCallbacks;

        protected ILogger Logger {
            get { return _logger; }
        }

        protected SafDatabaseCommon(ILogger logger) {
            _logger = logger;
            // The shim exposes the protected abstract finalize methods through
            // ISafCbrTrackerCallbacks, so CbrTracker can call them without those methods being
            // public.
            _trackerCallbacks = new CbrTrackerCallbackShim(this);
        }

        protected virtual void Dispose(bool disposing) {
        }

        protected abstract bool CheckOnlineSinceAgainstDb(DateTime cutoff);
        /// <summary>
        /// Throttle state is held per database object and is not shared between instances.
        /// </summary>
        private readonly SafEngineHelper _helper = new SafEngineHelper();
        protected abstract void WriteOnlineSuccessToDb();

        protected abstract object PrepareRequestForCbr(
            byte[] match_hash,
            string placeholderRequestId,
            TimeBlockPair tbpair);

        protected abstract object PrepareCbrReversal(
            byte[] match_hash,
            TimeBlockPair tbpair,
            out string requestId);

        protected abstract void FinalizeCbrReversal(object rowid);

        protected abstract bool FinalizeRequestForCbr(
            object rowid,
            string newRequestId,
            bool success);

        [ExcludeFromCodeCoverage]
        protected abstract void UnitTest_FastForwardTime(
            long seconds,
            IEnumerable<object> locks,
            Dictionary<object, object> lockMap);

        protected void Log(string message) {
            _logger.Log(message);
        }

        protected void Log(string format, params object[] args) {
            _logger.Log(format, args);
        }

        /// <summary>
        /// NoResponse must carry neither response data nor a real request id, and every other
        /// status must carry both. For example, Decline with null data throws.
        /// </summary>
        private void ValidateResponseStatusAndData(
            SafResponseStatus rspstatus,
            byte[] rspdata,
            string realRequestId) {
            if (rspstatus == SafResponseStatus.NoResponse) {
                if (rspdata != null || realRequestId != null) {
                    throw new ArgumentException("response status NoResponse should not have response data or a real request ID");
                }
            } else {
                if (rspdata == null || realRequestId == null) {
                    throw new ArgumentException("response status " + rspstatus.ToString() + " requires response data and a real request ID");
                }
            }
        }

        protected void ValidateCreateResponseStatusAndData(
            SafResponseStatus rspstatus,
            byte[] rspdata,
            string realRequestId) {
            ValidateResponseStatusAndData(rspstatus, rspdata, realRequestId);
            // Relies on enum order: only statuses numerically at or below Decline may be used at
            // creation, and later ones are rejected even after the shared checks pass.
            if (rspstatus > SafResponseStatus.Decline) {
                throw new ArgumentException(
                    "Cannot create SAF record for response status " + rspstatus.ToString(),
                    "rspstatus");
            }
        }

        /// <summary>
        /// Archived skips every check, so it is accepted with or without data; all other statuses
        /// go through the shared rules.
        /// </summary>
        protected void ValidateUnlockResponseStatusAndData(
            SafResponseStatus rspstatus,
            byte[] rspdata,
            string realRequestId) {
            // archiving is handled separately
            if (rspstatus == SafResponseStatus.Archived) return;
            ValidateResponseStatusAndData(rspstatus, rspdata, realRequestId);
        }

        public void Dispose() {
            Dispose(true);
        }

        [ExcludeFromCodeCoverage]
        IDictionary<object, object> ISafDatabaseNoodlyAppendage.FastForwardTime(
            long seconds,
            IEnumerable<object> locks) {
            // A zero or negative shift changes nothing and returns an empty map. Otherwise the
            // helper's throttle moves back first, then the provider shifts its own state and may
            // record entries in lockMap.
            var lockMap = new Dictionary<object, object>();
            if (seconds <= 0) return lockMap;
            _helper.TestHook_FastForwardTime(seconds);
            UnitTest_FastForwardTime(seconds, locks, lockMap);
            return lockMap;
        }

        // ISafCbrTracker-returning methods

        public ISafCbrTracker PrepareRequestForCbr(byte[] match_data, string placeholderRequestId) {
            // Only the SHA-256 hash of the match data reaches the provider; a null match_data
            // makes ComputeHash throw.
            byte[] match_hash = _helper.ComputeCbrHash(match_data);
            TimeBlockPair tbpair = TimeBlockPair.GetCurrent();
            object rowid = PrepareRequestForCbr(
                match_hash,
                placeholderRequestId,
                tbpair);
            return new CbrTracker(_trackerCallbacks, rowid);
        }

        public ISafCbrReversalTracker PrepareCbrReversal(byte[] match_data) {
            byte[] match_hash = _helper.ComputeCbrHash(match_data);
            TimeBlockPair tbpair = TimeBlockPair.GetCurrent();
            string requestId;
            object rowid = PrepareCbrReversal(match_hash, tbpair, out requestId);
            // A null rowid means the provider found nothing to reverse, so the caller gets null
            // instead of a tracker.
            if (rowid == null) return null;
            return new CbrTracker(_trackerCallbacks, rowid, requestId);
        }

        private class CbrTrackerCallbackShim : ISafCbrTrackerCallbacks {
            private readonly SafDatabaseCommon _owner;

            public CbrTrackerCallbackShim(SafDatabaseCommon owner) {
                _owner = owner;
            }

            public void FinalizeCbrReversal(object rowid) {
                _owner.FinalizeCbrReversal(rowid);
            }

            public bool FinalizeRequestForCbr(object rowid, string newRequestId, bool success) {
                return _owner.FinalizeRequestForCbr(rowid, newRequestId, success);
            }
        }

        public bool CheckOnlineSince(DateTime cutoff) {
            // The helper may answer from its in-memory throttle and calls
            // CheckOnlineSinceAgainstDb only when that is not enough.
            return _helper.CheckOnlineSince(cutoff, CheckOnlineSinceAgainstDb);
        }

        public void RecordOnlineSuccess() {
            _helper.UpdateOnlineSuccess(WriteOnlineSuccessToDb);
        }
    }

    internal sealed class SafEngineHelper {
        /// <summary>
        /// Lower bound for cutoffs, 719162 days after DateTime.MinValue; clamping to it keeps the
        /// later AddDays(-1) inside the DateTime range.
        /// </summary>
        static readonly DateTime minCutoff = new DateTime(TimeSpan.TicksPerDay * 719162, DateTimeKind.Utc);
        const long epoch_ticks = TimeSpan.TicksPerDay * 719162;
        /// <summary>
        /// Set to one hour after the last successful write; the default MinValue means nothing has
        /// been written yet.
        /// </summary>
        private DateTime _onlineSuccessThrottle;

        internal void TestHook_FastForwardTime(long seconds) {
            // Only a throttle that has been set is moved, so an unset MinValue is never pushed out
            // of range by AddSeconds.
            if (_onlineSuccessThrottle > minCutoff) {
                _onlineSuccessThrottle = _onlineSuccessThrottle.AddSeconds(-seconds);
            }
        }

        /// <summary>
        /// Converts the cutoff to UTC, clamps it and widens it by one day, then returns true
        /// without a query when it falls before the throttle. Example: a write at 12:00 sets the
        /// throttle to 13:00. A cutoff of 13:30 that day becomes 13:30 the day before, which is
        /// earlier, so the answer is true. Otherwise check_in_db receives the adjusted cutoff.
        /// </summary>
        public bool CheckOnlineSince(DateTime cutoff, Func<DateTime, bool> check_in_db) {
            cutoff = cutoff.ToUniversalTime();
            if (cutoff < minCutoff) cutoff = minCutoff;
            cutoff = cutoff.AddDays(-1);
            if (cutoff < _onlineSuccessThrottle) { return true; }
            return check_in_db(cutoff);
        }

        /// <summary>
        /// Writes at most once per hour, and calls before the throttle time return without saving.
        /// The throttle advances only after save_to_db returns, so a save that throws leaves it
        /// unchanged and the next call tries again.
        /// </summary>
        public void UpdateOnlineSuccess(Action save_to_db) {
            DateTime now = DateTime.UtcNow;
            if (_onlineSuccessThrottle > now) { return; }
            save_to_db();
            _onlineSuccessThrottle = now.AddHours(1);
        }

        public HashAlgorithm CreateCbrHashAlgorithm() {
            return new SHA256Managed();
        }

        public byte[] ComputeCbrHash(byte[] match_data) {
            // A fresh hash object is created and disposed per call, so no hasher state carries
            // over between calls.
            using (HashAlgorithm ha = CreateCbrHashAlgorithm()) {
                return ha.ComputeHash(match_data);
            }
        }
    }
}
