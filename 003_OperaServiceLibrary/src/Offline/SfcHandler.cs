using System;
using System.Text;
using Atlas.Utilities;
using PellaRen.StoreAndForwardComponent;
using Enums = PellaRen.StoreAndForwardComponent.Enums;
using Hermes;
using Newtonsoft.Json;
using static OperaServiceLibrary.Data.Database;
using WelsaLor;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Offline
{
    /// <summary>
    /// Responsible for integration with the SFC
    /// </summary>
    internal class SfcHandler : ISfcHandler<OfflineData, OfflineData>
    {
        /// <summary>
        /// Guards the handler's own lock handle; a null handle means replay has not been granted
        /// permission to run.
        /// </summary>
        private readonly ServiceStopLock _serviceStopLock;
        private readonly Logger _logger;
        private static ISfcHandler<OfflineData, OfflineData> _instance;

        /// <summary>
        /// The lock handle
        /// </summary>
        private ServiceStopLock.LockHandle? _handle;

        /// <summary>
        /// Initializes the SfcHandler instance
        /// </summary>
        /// <param name="serviceStopLock">Service stop lock</param>
        /// <param name="logger">Logger</param>
        public static void Initialize(ServiceStopLock serviceStopLock, Logger logger)
        {
            // Replaces any earlier instance, so Instance returns null until this has been called
            // once.
            _instance = new SfcHandler(serviceStopLock, logger);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Offline.SfcHandler"/> class.
        /// </summary>
        private SfcHandler(ServiceStopLock serviceStopLock, Logger logger)
        {
            _serviceStopLock = serviceStopLock;
            _logger = logger;
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>The instance.</value>
        public static ISfcHandler<OfflineData, OfflineData> Instance => _instance;

        /// <summary>
        /// Decode the request payload
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public override OfflineData DecodeRequest(byte[] request)
        {
            var data = new OfflineData();
            // Fills a fresh OfflineData from UTF-8 JSON, so properties absent from the payload
            // keep their default values.
            JsonConvert.PopulateObject(Encoding.UTF8.GetString(request), data);
            return data;
        }

        /// <summary>
        /// Encodes the data into a request payload
        /// </summary>
        /// <param name="request">The data.</param>
        /// <returns></returns>
        public override byte[] EncodeRequest(OfflineData request)
        {
            // A null request yields a null string, which Encoding.GetBytes rejects with an
            // exception instead of producing an empty payload.
            var json = request != null ? JsonConvert.SerializeObject(request) : null;
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Decodes the payload into a response
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns></returns>
        public override OfflineData DecodeResponse(byte[] response)
        {
            // Requests and responses share the same JSON format, so decoding is delegated.
            return DecodeRequest(response);
        }

        /// <summary>
        /// Encodes the response payload
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override byte[] EncodeResponse(OfflineData response)
        {
            return EncodeRequest(response);
        }

        /// <summary>
        /// Gets the approved amount of the payload
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public override decimal GetApprovedAmount(OfflineData data)
        {
            // A missing payload counts as nothing approved rather than failing the caller.
            if (data == null) return 0.0m;
            return data.ApprovedAmount;
        }

        /// <summary>
        /// Determines whether this instance is shutting down.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance is shutting down; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsShuttingDown()
        {
            // With no lock held, replay is told to stop, so Lock must succeed before any
            // transaction runs.
            if (_handle == null) return true;
            return (bool)_handle?.IsShutdown;
        }

        /// <summary>
        /// Locks this instance.
        /// </summary>
        /// <returns></returns>
        public override bool Lock()
        {
            // Only one lock is held at a time; a second call reports failure and leaves the
            // existing handle untouched.
            if (_handle != null) return false;

            _handle = _serviceStopLock.Lock();
            return true;
        }

        /// <summary>
        /// Runs a transaction request
        /// </summary>
        /// <param name="safRequest">The SAF request.</param>
        /// <param name="offlineData">The offline data.</param>
        /// <param name="forceToKeyed">if set to <c>true</c> force to use keyed data.</param>
        /// <param name="archive">if set to <c>true</c> archive the request.</param>
        /// <returns>Returns the result of the transaction</returns>
        public override ReplayResult<OfflineData> RunTransaction(SafRequestRecord safRequest, OfflineData offlineData, bool forceToKeyed, bool archive)
        {
            // The log entry is created before the try so the finally block can always close it,
            // even when setup throws.
            RequestStateInfo requestStateInfo = new RequestStateInfo()
            {
                entry = new LogEntry("OfflineReplay", "LogEntry")
            };

            try
            {
                string safCredentialsKeyToUse = null;
                // Archived replays dispatch under a separate SAF credential key; otherwise the
                // dispatcher's default credentials are used.
                if (archive)
                {
                    safCredentialsKeyToUse = "freewaySAFRQService";
                }

                FigaroFreewayDispatcher dispatcher = new FigaroFreewayDispatcher(new ConfigHelper(new BasicConfigProvider()), null, _logger, requestStateInfo.entry, safCredentialsKeyToUse);
                requestStateInfo.treq = Serialize.Deserialize<TransactionRequest>(offlineData.SerializedTransactionRequest, false);
                requestStateInfo.cardData = offlineData.CardData;

                //Set forceoffline to false because it's in an offline situation for Fsaf to retry it online
                requestStateInfo.treq.ForceOffline = false;

                //Set chip data - Merchant is given a choice(via.config setting "saf.sendGen2chipdata") to send regenerated chipdata (gen2) or original data that came from device (gen1)
                AppSettingsConfigProvider configProvider = new AppSettingsConfigProvider();
                ConfigHelper configHelper = new ConfigHelper(configProvider);
                bool sendGen2data = configHelper.GetBoolSetting("saf.sendGen2chipdata", false);
                // If the configured chip data source is null, the chip data already in the stored
                // request is kept.
                requestStateInfo.treq.ChipData = (sendGen2data ? offlineData.ChipData : offlineData.OriginalChipData) ?? requestStateInfo.treq.ChipData;

                //Set signature data
                if (offlineData.SignatureData != null)
                {
                    requestStateInfo.treq.SigData = offlineData.SignatureData;
                }

                // Follow-ups and reauthorizations must point at the parent request id, not the id
                // stored with the original request.
                if (safRequest.parentRequestIdType != RequestIdType.None)
                {
                    requestStateInfo.treq.RequestId = safRequest.parentRequestId;
                }

                requestStateInfo.treq.SafRequestId = safRequest.safRequestId;
                requestStateInfo.rw = new POSRequestWrapper((POSRequestType)offlineData.PosRequestType);
                requestStateInfo.treq.Offline = true;
                // The count is one above the stored event counter, so the first replay sends 1.
                requestStateInfo.treq.DeclineReplayCount = safRequest.eventCounter + 1;

                if (requestStateInfo.rw.IsFreewayFollowupRequest)
                {
                    requestStateInfo.trsp = dispatcher.PerformFollowupRequest(requestStateInfo.treq, true);
                }
                else
                {
                    requestStateInfo.treq.ForcedKeyed = forceToKeyed;
                    requestStateInfo.trsp = RequestProcessor.AuthorizeFreewayRequest(requestStateInfo,
                        dispatcher, "Transaction", requestStateInfo.treq, true);
                    // For an auth with auto-void chaining, every previous request id in the chain
                    // is authorized in turn until the response carries none.
                    if (requestStateInfo.treq.TransactionType == TransactionType.Purchase &&
                        !string.IsNullOrEmpty(requestStateInfo.trsp.PrevRequestId) &&
                        requestStateInfo.treq.AutoVoidChain)
                    {
                        while (!string.IsNullOrEmpty(requestStateInfo.trsp.PrevRequestId))
                        {
                            requestStateInfo.treq.RequestId = requestStateInfo.trsp.PrevRequestId;
                            requestStateInfo.trsp = RequestProcessor.AuthorizeFreewayRequest(requestStateInfo,
                                dispatcher, "Transaction", requestStateInfo.treq, true);
                        }
                    }
                }
                // Post-processing runs only once the processor has actually answered; an offline
                // response skips reauth handling.
                if (!Error.IsOfflineResponse(requestStateInfo.trsp, true))
                {
                    requestStateInfo.isReAuth = (requestStateInfo.rw.IsAuthRequest && !string.IsNullOrEmpty(requestStateInfo.treq.RequestId));
                    requestStateInfo.preq.StoreId = requestStateInfo.treq.StoreId;
                    requestStateInfo.preq.TerminalId = requestStateInfo.treq.TerminalId;
                    bool adjustment = string.Compare(dispatcher.GetAuthMode(requestStateInfo.treq) ?? string.Empty,
            "adjustment", true) == 0;

                    // In adjustment auth mode the earlier authorization is adjusted in place, so
                    // it is not voided.
                    if (!adjustment)
                    {
                        RequestProcessor.VoidReAuth(requestStateInfo, dispatcher, requestStateInfo.treq.RequestId);
                    }
                }

                // Still offline: nothing is recorded, and the record stays queued for a later
                // attempt.
                if (Error.IsOfflineResponse(requestStateInfo.trsp, false))
                {
                    return ReplayResult<OfflineData>.NoResponse();
                }

                RequestProcessor.MakeResponse(requestStateInfo, requestStateInfo.entry, false);

                // Only the first character of the decision is significant.
                var decision = GetSafResult(requestStateInfo.trsp.Decision, archive);

                // Must follow MakeResponse, since the stored POS response is serialized from prsp,
                // which that call fills.
                UpdateOfflineDataAfterReplay(offlineData, safRequest, requestStateInfo);

                return ReplayResult<OfflineData>.Response(decision, requestStateInfo.trsp.RequestId, offlineData);
            }
            catch (Exception)
            {
                // Any failure, including deserialization or database errors, is reported as an
                // Error result with no request id or data.
                return ReplayResult<OfflineData>.Response(Enums.OnlineResult.Error, null, null);
            }
            finally
            {
                _logger.EndMessage(requestStateInfo.entry);
            }
        }

        /// <summary>
        /// Maps A, R and F to approved, declined and failed; an approval becomes Archived when
        /// archiving. Anything else, including empty, is Error.
        /// </summary>
        private Enums.OnlineResult GetSafResult(string decision, bool archive)
        {

            if (string.IsNullOrEmpty(decision))
            {
                return Enums.OnlineResult.Error;
            }

            switch (decision[0])
            {
                case 'A': //Approve
                    return archive ? Enums.OnlineResult.Archived : Enums.OnlineResult.Approved;
                case 'R': // Declined
                    return Enums.OnlineResult.Declined;
                case 'F': // Failed Edit
                    return Enums.OnlineResult.Failed;
                case 'E': // Error
                default:
                    return Enums.OnlineResult.Error;
            }
        }

        /// <summary>
        /// Updates data after replay
        /// </summary>
        /// <param name="offlineData">The offline data.</param>
        /// <param name="safRequest">The SAF request</param>
        /// <param name="requestStateInfo">The request state info</param>
        private void UpdateOfflineDataAfterReplay(OfflineData offlineData, SafRequestRecord safRequest,
            RequestStateInfo requestStateInfo)
        {
            // Updated approved amount
            offlineData.ApprovedAmount = requestStateInfo.trsp.ApprovedAmount;
            offlineData.ApprovalCode = requestStateInfo.trsp.ApprovalCode;
            // Convert.ToInt32 turns a null error code into 0 but throws on non-numeric text, which
            // then surfaces as an Error result.
            offlineData.ErrorCode = Convert.ToInt32(requestStateInfo.trsp.ErrorCode);
            offlineData.SerializedPosResponse = Serialize.SerializeForTransportOrStorage(requestStateInfo.prsp);

            FccDatabase.UpdateRequestInfoAfterReplay(Convert.ToInt64(safRequest.safRequestId),
                requestStateInfo.trsp.RequestId, offlineData);
        }

        /// <summary>
        /// Unlocks this instance.
        /// </summary>
        /// <returns></returns>
        public override bool Unlock()
        {
            // Disposing the handle releases the service stop lock; calling Unlock without a lock
            // does nothing and still returns true.
            _handle?.Dispose();
            _handle = null;
            return true;
        }
    }
}
