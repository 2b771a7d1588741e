/*
 * Wraps a Hermes store-and-forward database for one request type T and response type R. It chooses
 * Sqlite or SQL Server from configuration, and it uses the ISfcHandler to turn typed requests into
 * the bytes Hermes stores and back again. Adding a record raises both the handler's RecordAdded
 * event and an internal event, which StoreAndForwardController uses to update the offline amount
 * and the offline event counter. Most other methods pass straight through to the Hermes database.
 * The total approved amount is computed by decoding every replayable record. SfcDaemon reaches the
 * same Hermes instance through HermesDatabase.
 */
using System;
using System.Security.AccessControl;
using PellaRen.StoreAndForwardComponent.Configuration;
using Hermes;

namespace PellaRen.StoreAndForwardComponent
{
    public class SafDatabase<T, R> : ISafComponentDatabase, IDisposable
    {
        /// <summary>
        /// Format string with one placeholder, filled with the rejected negative delay when
        /// AddRecord logs its warning.
        /// </summary>
        internal const string NegativeRetryAfterWarningMessage = "Cannot accept negative TimeSpan '{0}' for retry delay. Will use current time as retry-after setting.";
        private readonly ISfcHandler<T, R> _safHandler;

        private readonly ISfcConfiguration _config;

        /// <summary>
        /// The daemon is built on this same instance, so records written here are the ones it
        /// replays.
        /// </summary>
        internal ISafDatabase HermesDatabase { get; }
        private readonly PellaRen.Components.OfflineTracker.ISfcLogger _logger;
        /// <summary>
        /// Clock used to stamp new records; the public constructor sets it to DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> _currentTimeCallback;

        public SafDatabase(ISfcConfiguration config, ISfcHandler<T, R> sfcHandler, PellaRen.Components.OfflineTracker.ISfcLogger logger)
        {
            // The Hermes database is opened and initialized before any field is assigned, so an
            // unsupported DatabaseType throws here and no instance is created.
            HermesDatabase = CreateOfflineDatabase(config, logger.AsHermesLogger());
            HermesDatabase.InitializeDatabase();
            _safHandler = sfcHandler;
            _config = config;
            _logger = logger;
            _currentTimeCallback = () => DateTime.UtcNow;
        }

        internal SafDatabase(ISfcConfiguration config, ISfcHandler<T, R> sfcHandler, PellaRen.Components.OfflineTracker.ISfcLogger logger, Func<DateTime> currentTimeCallback)
            : this(config, sfcHandler, logger)
        {
            if (_currentTimeCallback == null)
            {
                throw new ArgumentNullException(nameof(_currentTimeCallback));
            }

            // Replaces the default UtcNow clock with the caller's callback, so record times can
            // come from a supplied clock.
            _currentTimeCallback = currentTimeCallback;
        }

        /// <summary>
        /// Raised only after a record is stored with SafErrorCode.Ok; StoreAndForwardController
        /// increments its consecutive offline counter on it.
        /// </summary>
        internal event EventHandler RecordAdded;

        private static ISafDatabase CreateOfflineDatabase(ISfcConfiguration config, ILogger logger)
        {
            switch (config.DatabaseType)
            {
                case Enums.DatabaseType.Sqlite:
                    return SafDatabaseFactory.OpenSqliteDatabase(logger, config.ConnectionString);
                case Enums.DatabaseType.SqlServer:
                    return SafDatabaseFactory.OpenTsqlDatabase(logger, config.ConnectionString);
                default:
                    // Any DatabaseType other than Sqlite or SqlServer fails construction with
                    // NotSupportedException.
                    throw new NotSupportedException($"OfflineDatabase type {config.DatabaseType} is not supported");
            }
        }

        /// <summary>
        /// Picks the truncate implementation that matches the database type and passes it the
        /// connection string and PurgeTimeout.
        /// </summary>
        private static TruncateHandler.ITruncate CreateTruncateDatabaseHandler(ISfcConfiguration config)
        {
            switch (config.DatabaseType)
            {
                case Enums.DatabaseType.Sqlite:
                    return new TruncateHandler.SqliteTruncate(config.ConnectionString, config.PurgeTimeout);
                case Enums.DatabaseType.SqlServer:
                    return new TruncateHandler.SqlServerTruncate(config.ConnectionString, config.PurgeTimeout);
            }
            return null;
        }

        /// <summary>
        /// This routine should simply pass the parameters along to the method with the same name
        /// in OfflineDatabase and return the value it returns
        /// </summary>
        /// <param name="offlineData"></param>
        /// <param name="offlineRequestTypeId"></param>
        /// <param name="safRequestId"></param>
        /// <param name="noVoidCode"></param>
        /// <param name="parentRequestIdType"></param>
        /// <param name="parentRequestId"></param>
        /// <param name="safRecordId"></param>
        /// <returns></returns>
        public SafErrorCode AddRecord(T offlineData, int offlineRequestTypeId, string safRequestId,
            NoVoidCode noVoidCode, RequestIdType parentRequestIdType, string parentRequestId,
            out long safRecordId, TimeSpan? retryDelay = null)
        {
            // The typed request is encoded with the handler first, because Hermes stores only the
            // byte form.
            var data = _safHandler.EncodeRequest(offlineData);
            var returnValue = AddRecord(data, offlineRequestTypeId, safRequestId, noVoidCode, parentRequestIdType, parentRequestId, out safRecordId, retryDelay);
            // The events fire only on Ok; any other error code is returned to the caller and no
            // one is notified.
            if (returnValue == SafErrorCode.Ok) // if added
            {
                _safHandler.RecordAdded(offlineData);
                RecordAdded?.Invoke(this, EventArgs.Empty); //internal
            }
            return returnValue;
        }

        private SafErrorCode AddRecord(byte[] offlineData, int offlineRequestTypeId, string safRequestId,
            NoVoidCode noVoidCode, RequestIdType parentRequestIdType, string parentRequestId,
            out long safRecordId, TimeSpan? retryDelay = null)
        {
            // The record time starts at the injected clock and is moved forward by a non-negative
            // retryDelay; for example, 12:00 with a 5-minute delay gives 12:05. A negative delay
            // is logged with a warning and ignored, so the time stays at the current time, and the
            // result goes into SafReplayResultData.NoResponse.
            DateTime createDate = _currentTimeCallback();
            if (retryDelay != null)
            {
                if (retryDelay >= TimeSpan.Zero)
                {
                    createDate += retryDelay.Value;
                }
                else
                {
                    _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Warning, string.Format(NegativeRetryAfterWarningMessage, retryDelay));
                }
            }
            // New records are created with the literal 1 in that argument position and a
            // NoResponse replay state.
            return HermesDatabase.CreateRecord(offlineRequestTypeId, safRequestId, noVoidCode, 1, offlineData,
                                               parentRequestIdType, parentRequestId, SafReplayResultData.NoResponse(createDate), out safRecordId);
        }

        public SafErrorCode BeginFollowOnWithSafRequestId(int requestTypeId, string requestId, out string realRequestId)
        {
            return HermesDatabase.BeginFollowOnWithSafRequestId(requestTypeId, requestId, out realRequestId);
        }

        public SafErrorCode BeginVoidWithSafRequestId(int requestTypeId, string requestId, out string realRequestId,
                                      out RequestIdType prevRequestType, out string prevRequestId)
        {
            return HermesDatabase.BeginVoidWithSafRequestId(requestTypeId, requestId, out realRequestId,
                                                     out prevRequestType, out prevRequestId);
        }

        public SafRequestRecord GetDataBySafRequestId(int offlineRequestType, string safRequestId)
        {
            return HermesDatabase.GetRecordBySafRequestId(offlineRequestType, safRequestId);
        }

        public DateTime? GetLastNonOfflineDate()
        {
            return HermesDatabase.GetLastOnlineSuccess();
        }

        public void SetLastNonOfflineDate()
        {
            HermesDatabase.RecordOnlineSuccess();
        }

        /// <summary>
        /// Sums GetApprovedAmount over every record that GetRecordsToReplay returns when called
        /// with 0 and int.MaxValue. Each record is fetched and decoded one at a time, and ids for
        /// which GetRecord returns null are skipped. OfflineLimitTracker uses this total as its
        /// starting offline amount.
        /// </summary>
        public decimal GetTotalApprovedAmount()
        {
            decimal sum = 0.0M;

            var ids = HermesDatabase.GetRecordsToReplay(0, int.MaxValue);
            foreach (var id in ids)
            {
                var item = HermesDatabase.GetRecord(id);
                if (item != null)
                {
                    var data = _safHandler.DecodeRequest(item.requestData);
                    sum += _safHandler.GetApprovedAmount(data);
                }
            }

            return sum;
        }

        public void PerformMaintenance()
        {
            // Records are purged by age: with OfflineFailurePurgeAge set to 30, the sliding
            // expiration is the current UTC time minus 30 days. This method reads DateTime.UtcNow
            // directly, not the injected clock.
            DateTime createDate = DateTime.UtcNow - new TimeSpan(_config.OfflineFailurePurgeAge, 0, 0, 0);
            HermesDatabase.PerformMaintenance(new SafMaintenanceConfig() { SlidingExpiration = createDate });
        }

        public void Truncate()
        {
            // A new truncate handler is built from configuration on every call.
            CreateTruncateDatabaseHandler(_config).TruncateDatabase();
        }

        public ISafCbrTracker PrepareRequestForCbr(byte[] match_data, string placeholderRequestId)
        {
            return HermesDatabase.PrepareRequestForCbr(match_data, placeholderRequestId);
        }

        public ISafCbrReversalTracker PrepareCbrReversal(byte[] match_data)
        {
            return HermesDatabase.PrepareCbrReversal(match_data);
        }

        public void Dispose()
        {
            // The null-conditional call lets Dispose run even if HermesDatabase was never set.
            HermesDatabase?.Dispose();
        }
    }
}
