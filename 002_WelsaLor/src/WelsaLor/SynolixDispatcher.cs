/*
 * Routes each request by its RequestType to one of three paths: payment transactions, commands
 * sent straight to the lane's device driver, and transaction-flow steps handed to the lane's flow
 * manager. Every path first finds the lane by LaneId. A missing lane, a busy device and, on the
 * driver and flow paths, unexpected exceptions come back as error responses made of a decision
 * letter, an error code and an optional message. Payment transactions get configuration overrides
 * applied, then run under the lane lock through TransactionDispatcher. V1 and
 * TransactionRequestOperaFigaro requests are turned into a plain TransactionRequest first, and the
 * result is turned back, with EMV receipt fields joined into one pipe-separated string.
 */
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Compatibility;
using WelsaLor.PoiDrivers;
using WelsaLor.ResourceStrings;
using WelsaLor.Transactions;
using WelsaLor.TransFlow;
using WelsaLor.Util;
using WelsaLor.Utilities;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// The only field is the configuration passed to the constructor. Lanes, drivers and flow
    /// managers are looked up again for each request, so one instance can serve requests for any
    /// lane.
    /// </summary>
    internal class SynolixDispatcher : IRequestDispatcher
    {
        /// <summary>
        /// Settings source read by DoTransaction (DCC prompt override and the token-request
        /// switch), by the certificate fetch (one URL per certificate source) and by the
        /// CompatFigaro request conversion (DCC and token type).
        /// </summary>
        private ConfigHelper _syscfg;
        /// <summary>
        /// Finds the lane, then the driver for its current device, and answers E/3120 with the
        /// no-device text when either is missing. The logger starts as the kernel logger and
        /// switches to the lane's logger once the lane is found, so only failures after the lookup
        /// go to the lane log. Any exception becomes F/3136 with no message.
        /// </summary>
        private ResponseBase DoDevInfo(DevInfoRequest req)
        {
            IMsrLogger logger = MsrLibKernel.Logger;
            try
            {
                SynolixLane lane = SynolixLane.GetLane(req.LaneId);
                if (lane == null)
                {
                    return req.CreateErrorResponse<DevInfoResponse>("E", "3120", WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached);
                }
                logger = lane.GetLogger();
                PoiDriver poiDriver = GetPoiDriver(lane);
                if (poiDriver == null)
                {
                    return req.CreateErrorResponse<DevInfoResponse>("E", "3120", WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached);
                }
                return RunDevInfoRequest(poiDriver, req);
            }
            catch (Exception ex)
            {
                logger.LogMessage(MsrLogLevel.Error, "Exception while processing form entry request: {0}", ex);
                return req.CreateErrorResponse<DevInfoResponse>("F", "3136", null);
            }
        }
        /// <summary>
        /// Passed by Dispatch as the runner for RunDirectPoiCommand; the driver builds the whole
        /// response, and this method adds nothing to it.
        /// </summary>
        private ResponseBase RunDevInfoRequest(PoiDriver poi, DevInfoRequest req)
        {
            return poi.DevInfo(req);
        }
        /// <summary>
        /// Same lane-then-driver sequence as DoDevInfo, but the log line names the request type. It
        /// has one catch-all, so an FccException or a busy device also ends as F/3136 here, unlike
        /// in RunDirectPoiCommand.
        /// </summary>
        private ResponseBase DoLineDisplay(LineDisplayRequest req)
        {
            IMsrLogger logger = MsrLibKernel.Logger;
            try
            {
                SynolixLane lane = SynolixLane.GetLane(req.LaneId);
                if (lane == null)
                {
                    return req.CreateErrorResponse<LineDisplayResponse>("E", "3120", WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached);
                }
                logger = lane.GetLogger();
                PoiDriver poiDriver = GetPoiDriver(lane);
                if (poiDriver == null)
                {
                    return req.CreateErrorResponse<LineDisplayResponse>("E", "3120", WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached);
                }
                return RunLineDisplayRequest(poiDriver, req);
            }
            catch (Exception ex)
            {
                logger.LogMessage(MsrLogLevel.Error, "Exception while processing {0} request: {1}", req.RequestType.ToString(), ex);
                return req.CreateErrorResponse<LineDisplayResponse>("F", "3136", null);
            }
        }
        private ResponseBase RunLineDisplayRequest(PoiDriver poi, LineDisplayRequest req)
        {
            return poi.LineDisplay(req);
        }
        /// <summary>
        /// Converts the V1 request and runs it through the same DoTransaction path as current
        /// requests, so the configuration overrides, the lane lock and the reversal step all apply,
        /// then maps the result back. Exceptions from DoTransaction are not caught here and reach
        /// the caller of Dispatch.
        /// </summary>
        private TransactionResponseV1 DoV1Transaction(TransactionRequestV1 v1req)
        {
            TransactionRequest transactionRequest = CompatV1.ConvertV1Request(v1req);
            TransactionResponse transactionResponse = DoTransaction(transactionRequest);
            if (transactionResponse == null)
            {
                return null;
            }
            return CompatV1.ConvertToV1Response(transactionResponse);
        }
        /// <summary>
        /// The configuration is stored as given. A null here fails only later, when a transaction,
        /// a certificate fetch or the CompatFigaro conversion reads a setting from it.
        /// </summary>
        public SynolixDispatcher(ConfigHelper syscfg)
        {
            this._syscfg = syscfg;
        }
        /// <summary>
        /// Picks the path from RequestType and then casts to the class that type is expected to
        /// carry. A request whose class does not match its RequestType throws InvalidCastException
        /// at the cast, and an unlisted RequestType throws a plain Exception. Neither is caught in
        /// this method.
        /// </summary>
        public MessageBase Dispatch(RequestBase request)
        {
            switch (request.RequestType)
            {
                // Transport requests already hold their reply, so no lane, driver or lock is
                // touched.
                case RequestType.Transport: return ((ITransportRequest)request).GetResponseMessage();
                case RequestType.Transaction:
                    // The two subtype checks come before the plain cast. This way V1 and
                    // TransactionRequestOperaFigaro requests are converted, and their responses
                    // come back in their own format rather than as a plain TransactionResponse.
                    if (request is TransactionRequestV1) return DoV1Transaction((TransactionRequestV1)request);
                    if (request is TransactionRequestOperaFigaro) return DoOperaFigaroTransaction((TransactionRequestOperaFigaro)request);
                    return DoTransaction((TransactionRequest)request);
                // FormEntry, SigCap and TermsAndConditions go through RunInteractiveCommand, which
                // wraps the driver call in the flow manager's sync operation. DevInfo, LineDisplay
                // and ResetDevice call the driver with no such step.
                case RequestType.FormEntry: return RunInteractiveCommand((FormEntryRequest)request, RunFormEntryRequest);
                case RequestType.DevInfo: return RunDirectPoiCommand((DevInfoRequest)request, RunDevInfoRequest);
                case RequestType.LineDisplay: return RunDirectPoiCommand((LineDisplayRequest)request, RunLineDisplayRequest);
                case RequestType.SigCap: return RunInteractiveCommand((SigCapRequest)request, RunSigCapRequest);
                case RequestType.ResetDevice: return RunDirectPoiCommand((ResetDeviceRequest)request, RunResetDeviceRequest);
                case RequestType.TermsAndConditions: return RunInteractiveCommand((ShowTermsRequest)request, RunShowTermsRequest);

                // Each flow step casts to its TransFlow request class and passes a lambda that
                // forwards to the matching Dispatch method on the flow manager.
                // RunTransactionFlowCommand supplies the lane lookup, the missing-manager check
                // and the error mapping.
                case RequestType.SignOn: return RunTransactionFlowCommand((TransFlow.SignOnRequest)request, (TransactionFlowManager mgr, TransFlow.SignOnRequest req) => { return mgr.DispatchSignOn(req); });
                case RequestType.SignOff: return RunTransactionFlowCommand((TransFlow.SignOffRequest)request, (TransactionFlowManager mgr, TransFlow.SignOffRequest req) => { return mgr.DispatchSignOff(req); });
                case RequestType.BeginTrans: return RunTransactionFlowCommand((TransFlow.BeginTransRequest)request, (TransactionFlowManager mgr, TransFlow.BeginTransRequest req) => { return mgr.DispatchBeginTrans(req); });
                case RequestType.BeginRead: return RunTransactionFlowCommand((TransFlow.BeginReadRequest)request, (TransactionFlowManager mgr, TransFlow.BeginReadRequest req) => { return mgr.DispatchBeginRead(req); });
                case RequestType.BeginPayment: return RunTransactionFlowCommand((TransFlow.BeginPaymentRequest)request, (TransactionFlowManager mgr, TransFlow.BeginPaymentRequest req) => { return mgr.DispatchBeginPayment(req); });
                case RequestType.UpdateDisplay: return RunTransactionFlowCommand((TransFlow.UpdateDisplayRequest)request, (TransactionFlowManager mgr, TransFlow.UpdateDisplayRequest req) => { return mgr.DispatchUpdateDisplay(req); });
                case RequestType.CompleteReferral: return RunTransactionFlowCommand((TransFlow.CompleteReferralRequest)request, (TransactionFlowManager mgr, TransFlow.CompleteReferralRequest req) => { return mgr.DispatchCompleteReferral(req); });
                case RequestType.CompleteSignature: return RunTransactionFlowCommand((TransFlow.CompleteSignatureRequest)request, (TransactionFlowManager mgr, TransFlow.CompleteSignatureRequest req) => { return mgr.DispatchCompleteSignature(req); });
                case RequestType.WaitEvent: return RunTransactionFlowCommand((TransFlow.WaitEventRequest)request, (TransactionFlowManager mgr, TransFlow.WaitEventRequest req) => { return mgr.DispatchWaitEvent(req); });
                case RequestType.AbortFlow: return RunTransactionFlowCommand((TransFlow.AbortFlowRequest)request, (TransactionFlowManager mgr, TransFlow.AbortFlowRequest req) => { return mgr.DispatchAbortFlow(req); });
                case RequestType.EndTrans: return RunTransactionFlowCommand((TransFlow.EndTransRequest)request, (TransactionFlowManager mgr, TransFlow.EndTransRequest req) => { return mgr.DispatchEndTrans(req); });
                // The EndFlow type is carried by EndPaymentRequest and handled by
                // DispatchEndPayment.
                case RequestType.EndFlow: return RunTransactionFlowCommand((TransFlow.EndPaymentRequest)request, (TransactionFlowManager mgr, TransFlow.EndPaymentRequest req) => { return mgr.DispatchEndPayment(req); });

                default: throw new Exception("Unknown RequestType: " + request.RequestType.ToString());
            }
        }
        /// <summary>
        /// Runs the handler and turns any exception into F/3136 after logging it with the request
        /// type. Unlike RunDirectPoiCommand, it does no lane or driver lookup, leaving that to the
        /// handler.
        /// </summary>
        private MessageBase DoPoiDirect<T>(T req, Func<T, MessageBase> handler) where T : IRequestBase<ResponseBase>
        {
            IMsrLogger logger = MsrLibKernel.Logger;
            try
            {
                return handler(req);
            }
            catch (Exception ex)
            {
                logger.LogMessage(MsrLogLevel.Error, "Exception while processing {1} request: {0}", ex, req.RequestType);
                return req.CreateErrorResponse<ResponseBase>("F", "3136", null);
            }
        }
        /// <summary>
        /// The order matters. Configuration overrides are written onto the request before the lane
        /// lookup, the token-only check can refuse without touching a lane, and the dispatch runs
        /// only while the lane lock is held. Exceptions from TransactionDispatcher or from the
        /// signature step are not caught here.
        /// </summary>
        private TransactionResponse DoTransaction(TransactionRequest treq)
        {
            // When the setting gives true or false, that value replaces the request's
            // PromptForDcc, whatever the caller or a converter set. A null result leaves the
            // request's own value. For example, with the setting false, a request converted with
            // PromptForDcc true runs without the DCC prompt.
            bool? promptForDccOverride = _syscfg.GetBoolSetting("dcc.PromptForDCCOverride");
            if (promptForDccOverride.HasValue)
            {
                //dcc prompt was bit set
                treq.PromptForDcc = promptForDccOverride.Value;
            }
            // The default is false, so token-only requests go through unless configuration turns
            // them off. The refusal is decision R with code 3035, and no lane or lock is involved.
            bool sysCfgCreateTokenDisable = _syscfg.GetBoolSetting("DisableCreateTokenRequests", false);
            if (treq.CreateTokenOnly && sysCfgCreateTokenDisable)
            {
                return new TransactionResponse()
                {
                    Decision = "R",
                    ErrorCode = "3035",
                    Message = WelsaLor.ResourceStrings.ResourceStrings.This_RequestType_Is_Disabled,
                };
            }
            // Dispatchable lanes are looked up first. A plain Synolix lane is used only when no
            // dispatchable lane has that id.
            IDispatchableLane lane = DispatchableLaneCollection.GetLane(treq.LaneId);

            if (lane == null)
            {
                //still could be pure-msrlib device
                lane = SynolixLane.GetLane(treq.LaneId);
            }
            // This no-device answer uses code 500, while the driver and flow paths use 3120 with
            // the same message text.
            if (lane == null)
            {
                return new TransactionResponse()
                {
                    Decision = "E",
                    Message = WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached,
                    ErrorCode = "500"
                };
            }
            IMsrLogger logger = lane.GetLogger();
            // Asks for the lane lock under the owner name DoTransaction, passing 500. The using
            // block disposes the handle on every exit, including the busy return just below. When
            // another holder has the lock, the current owner's name, or unknown, is logged at
            // debug level and the reply is E/3141 with the busy text.
            using (var lh = lane.Lock.TryLock("DoTransaction", 500))
            {
                if (!lh.IsOwner)
                {
                    logger.LogMessage(MsrLogLevel.Debug, "Could not acquire lane lock (currently owned by {0})",
                        lane.Lock.CurrentLockOwner ?? "unknown");
                    return new TransactionResponse()
                    {
                        Decision = "E",
                        Message = WelsaLor.ResourceStrings.ResourceStrings.Device_Busy,
                        ErrorCode = "3141"
                    };
                }

                // Runs the transaction while this lane's lock is held. The response object is then
                // changed in place by the signature-format step before it is returned.
                TransactionResponse trsp = TransactionDispatcher.Dispatch(treq, lane);
                ApplyCompat_LegacySigFormat(treq, trsp);
                // Any decision other than A starts a reversal, but only when the request carries a
                // FreewayReversalTracker; other tracker types are left alone. The type test is
                // false for null, so the null-conditional call always has a tracker. Exceptions
                // from Reverse are swallowed so the transaction's own response is still returned.
                if (trsp.Decision != "A" && treq.ReversalTracker is FreewayReversalTracker)
                {
                    try
                    {
                        treq.ReversalTracker?.Reverse();
                    }
                    catch
                    {
                    }
                }
                return trsp;
            }
        }
        /// <summary>
        /// Reformats the captured signature only when there is one and the request asked for Auto,
        /// so an explicit format on the request always wins over the app setting. Only the exact
        /// values points and png change anything: points selects oldpoints, png selects png, and
        /// Signature is serialized again from SigCapDataObject in that format. A missing key or any
        /// other value, such as PNG in capitals, leaves the response as TransactionDispatcher
        /// returned it.
        /// </summary>
        private void ApplyCompat_LegacySigFormat(TransactionRequest treq, TransactionResponse trsp)
        {
            if (trsp.SigCapDataObject == null)
            {
                //no signature.
                return;
            }
            if (treq.SignatureFormat != SignatureFormatType.Auto)
            {
                //sig format specified (sigfmt request field)
                return;
            }
            //Legacy - app.config only applies if signatureFormat is unspecified
            string fmt = System.Configuration.ConfigurationManager.AppSettings["signatureFormat"];
            if (fmt == null)
            {
                //do default
            }
            else if (fmt == "points")
            {
                trsp.SignatureFormat = SignatureFormatType.oldpoints;
                trsp.Signature = SignatureUtil.SerializeSignature(trsp.SigCapDataObject, trsp.SignatureFormat);
                return;
            }
            else if (fmt == "png")
            {
                trsp.SignatureFormat = SignatureFormatType.png;
                trsp.Signature = SignatureUtil.SerializeSignature(trsp.SigCapDataObject, trsp.SignatureFormat);
                return;
            }
        }

        /// <summary>
        /// Obtains a POI Hardware driver object from the given lane (using the currently selected device)
        /// 
        /// Returns null if there is no device
        /// </summary>
        /// <param name="lane"></param>
        /// <returns></returns>
        protected static PoiDriver GetPoiDriver(SynolixLane lane)
        {
            if (lane == null) return null;
            // The device the lane returns at this moment decides the driver. A null device gives a
            // null driver through the overload below, which callers report as no device attached.
            return GetPoiDriver(lane.GetCurrentDevice());
        }

        /// <summary>
        /// Obtains a POI driver from the given MSRLibDeviceInstance
        /// 
        /// Returns null if the driver is not applicable.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        [Obsolete("Use SynolixLane.CurrentPoiDevice")]
        internal static PoiDriver GetPoiDriver(IMsrDeviceInstance dev)
        {
            if (dev == null) return null;
            // Matching is on the exact, case-sensitive driver name. Any other name, a null one
            // included, falls to the default MsrLibPoiDriver, so a non-null device always yields a
            // driver. Each call wraps the device in a new driver object.
            switch (dev.Properties.Driver)
            {
                case "garlerix":
                    return new GarlerixPoiDriver(dev);
                case "rba":
                    return new RbaPoiDriver(dev);
                case "ram":
                    return new RamPoiDriver(dev);
                case "upp":
                    return new UppPoiDriver(dev);
                default:
                    return new MsrLibPoiDriver(dev);
            }
        }

        /// <summary>
        /// Obtains a POI driver from the given lane, allowing a mock device to be created in the Testing mode
        /// </summary>
        /// <param name="lane"></param>
        /// <param name="mock_ok"></param>
        /// <returns></returns>
        protected static PoiDriver GetPoiDriver(SynolixLane lane, bool mock_ok)
        {
            // In mock mode, a missing driver or the generic MsrLibPoiDriver is replaced with a
            // mock GARLERIX driver. The check compares exact types, so subclasses of MsrLibPoiDriver
            // are kept.
            PoiDriver poiDriver = GetPoiDriver(lane);
            if (mock_ok)
            {
                if (poiDriver == null || poiDriver.GetType() == typeof(MsrLibPoiDriver))
                {
                    // The mock gets the lane's logger when there is a lane, and the kernel logger
                    // otherwise.
                    var log = (lane == null) ? MsrLibKernel.Logger : lane.GetLogger();
                    poiDriver = GarlerixPoiDriver.CreateMock(log);
                }
            }
            return poiDriver;
        }
        /// <summary>
        /// Builds on RunDirectPoiCommand, so the lane and driver lookup and the exception mapping
        /// are shared, and the extra step runs inside the runner handed to it. When the lane's flow
        /// manager is an MsrLibTransactionFlowManager, the driver call must hold that manager's
        /// sync operation. If StartSyncOperation returns null, the reply is E/3141 and the driver
        /// is never called. With any other flow manager, or none, the driver runs with no sync
        /// step.
        /// </summary>
        private ResponseBase RunInteractiveCommand<T>(T request, Func<PoiDriver, T, ResponseBase> runner) where T : IFormEntryCommon<ResponseBase>
        {
            return RunDirectPoiCommand(request, (PoiDriver poi, T req) =>
            {
                {
                    // The lane is looked up again by the same id. RunDirectPoiCommand has already
                    // returned early when this id did not resolve to a lane.
                    var fm = SynolixLane.GetLane(req.LaneId).FlowManager as MsrLibTransactionFlowManager;
                    if (fm != null)
                    {
                        // request and req are the same object here, because RunDirectPoiCommand
                        // passes its argument straight to the runner. chain false passes true to
                        // StopSyncOperation, and chain true passes false.
                        bool muststop = !request.chain;
                        CancellationToken token;
                        var acquired = fm.StartSyncOperation(out token);
                        if (acquired == null)
                        {
                            // Same code as the busy-device reply in RunDirectPoiCommand, but
                            // without the busy message text.
                            return req.CreateErrorResponse<ResponseBase>("E", "3141", null);
                        }
                        // The finally releases the acquired operation even when the driver throws.
                        // The exception then reaches the handlers in RunDirectPoiCommand.
                        try
                        {
                            return runner(poi, req);
                        }
                        finally
                        {
                            fm.StopSyncOperation(acquired, muststop);
                        }
                    }
                }
                return runner(poi, req);
            });
        }
        /// <summary>
        /// Shared frame for driver commands: find the lane by id, then the driver for its current
        /// device, then run the runner. A missing lane or driver gives E/3120 with the no-device
        /// text. The order of the catch clauses decides the reply. An FccException supplies its own
        /// decision, code and message. MsrDeviceBusyException gives E/3141 with the busy text.
        /// Anything else is logged and becomes F/3136 with no message.
        /// </summary>
        private ResponseBase RunDirectPoiCommand<T>(T req, Func<PoiDriver, T, ResponseBase> runner) where T : IRequestBase<ResponseBase>
        {
            IMsrLogger logger = MsrLibKernel.Logger;
            try
            {
                SynolixLane lane = SynolixLane.GetLane(req.LaneId);
                if (lane == null)
                {
                    return req.CreateErrorResponse<ResponseBase>("E", "3120", WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached);
                }
                // From here on, errors are logged to the lane's logger instead of the kernel
                // logger.
                logger = lane.GetLogger();
                PoiDriver poiDriver = GetPoiDriver(lane);
                if (poiDriver == null)
                {
                    return req.CreateErrorResponse<ResponseBase>("E", "3120", WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached);
                }
                return runner(poiDriver, req);
            }
            catch (FccException fex)
            {
                return req.CreateErrorResponse<ResponseBase>(fex.DecisionCode, fex.ErrorCode, fex.ResponseMessage);
            }
            catch (MsrDeviceBusyException)
            {
                return req.CreateErrorResponse<ResponseBase>("E", "3141", WelsaLor.ResourceStrings.ResourceStrings.Device_Busy);
            }
            catch (Exception ex)
            {
                // The placeholders are numbered {1} then {0}, so the request type is written
                // before the exception even though the exception is passed first.
                logger.LogMessage(MsrLogLevel.Error, "Exception while processing {1} request: {0}", ex, req.RequestType);
                return req.CreateErrorResponse<ResponseBase>("F", "3136", null);
            }
        }
        private ResponseBase RunSigCapRequest(PoiDriver poi, SigCapRequest req)
        {
            return poi.SigCap(req);
        }
        private ResponseBase RunShowTermsRequest(PoiDriver poi, ShowTermsRequest req)
        {
            return poi.ShowTerms(req);
        }
        private ResponseBase RunResetDeviceRequest(PoiDriver poi, ResetDeviceRequest req)
        {
            return poi.ResetDevice(req);
        }
        /// <summary>
        /// Same lookup and error mapping for flow steps, but the runner gets the lane's flow
        /// manager instead of a driver, and no device is looked up here. A lane without a flow
        /// manager answers E/3140.
        /// </summary>
        private ResponseBase RunTransactionFlowCommand<T>(T req, Func<TransactionFlowManager, T, ResponseBase> runner) where T : IRequestBase<ResponseBase>
        {
            IMsrLogger logger = MsrLibKernel.Logger;
            try
            {
                SynolixLane lane = SynolixLane.GetLane(req.LaneId);
                if (lane == null)
                {
                    return req.CreateErrorResponse<ResponseBase>("E", "3120", WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached);
                }
                logger = lane.GetLogger();
                if (lane.FlowManager == null)
                {
                    return req.CreateErrorResponse<ResponseBase>("E", "3140", WelsaLor.ResourceStrings.ResourceStrings.Transaction_Flow_Not_Supported);
                }
                return runner(lane.FlowManager, req);
            }
            catch (FccException fex)
            {
                return req.CreateErrorResponse<ResponseBase>(fex.DecisionCode, fex.ErrorCode, fex.ResponseMessage);
            }
            catch (MsrDeviceDisconnectedException dex)
            {
                // A device that disconnects during a flow step is logged and then reported like a
                // missing device, E/3120 with the no-device text, rather than as F/3136.
                logger.LogMessage(MsrLogLevel.Error, "Device removed while processing {1} request: {0}", dex, req.RequestType);
                return req.CreateErrorResponse<ResponseBase>("E", "3120", WelsaLor.ResourceStrings.ResourceStrings.No_Device_Attached);
            }
            catch (Exception ex)
            {
                logger.LogMessage(MsrLogLevel.Error, "Exception while processing {1} request: {0}", ex, req.RequestType);
                return req.CreateErrorResponse<ResponseBase>("F", "3136", null);
            }
        }

        /// <summary>
        /// A non-empty certificateSource makes the form entry fetch a certificate first and store
        /// it on the request. A non-null result from the fetch is an error reply, and it ends the
        /// request before the device is used.
        /// </summary>
        private ResponseBase RunFormEntryRequest(PoiDriver poi, FormEntryRequest req)
        {
            string lazyCertId = null;
            ResponseBase cert_errb;
            if (!String.IsNullOrEmpty(req.certificateSource))
            {
                cert_errb = FetchCertificateForLazyIntegrators(req, out lazyCertId);
                if (cert_errb != null) return cert_errb;
            }

            ResponseBase res = poi.FormEntry(req);
            
            // The fetched certificate id is copied onto the response only when the driver returned
            // a FormEntryResponse. Other response classes pass through unchanged.
            if (lazyCertId != null && res is FormEntryResponse)
            {
                ((FormEntryResponse)res).certificateId = lazyCertId;
            }

            return res;
        }

        /// <summary>
        /// Returns null on success, with certificateId set and req.certificate filled from the XML
        /// reply; a non-null return is the error reply to send. Network, HTTP and XML errors are
        /// not caught here, so under RunDirectPoiCommand they become F/3136.
        /// </summary>
        private ResponseBase FetchCertificateForLazyIntegrators(FormEntryRequest req, out string certificateId)
        {
            // authToken must start with cst:. An optional part up to a comma is skipped, the store
            // id runs up to a plus sign, and the terminal id follows it. cst:abc,S1+T9 gives store
            // S1 and terminal T9. cst:S1 gives store S1 and an empty terminal, because an
            // unmatched group's Value is empty. A null authToken makes Regex.Match throw instead
            // of failing the match.
            Match match = Regex.Match(req.authToken, "^cst:(?:([^,]+),)?(?:([^+]+))?(?:\\+(.*))?$");
            if (!match.Success)
            {
                certificateId = null;
                // A token in any other form is refused with E/3147 before any network call. The
                // out value is set to null because every return path must assign it.
                return req.CreateErrorResponse<FormEntryResponse>("E", "3147", null);
            }
            // The key is built from the source name, so source abc reads certificate_get_url_abc.
            string certUrl = _syscfg.GetStringSetting("certificate_get_url_" + req.certificateSource);

            NameValueCollection certParams = new NameValueCollection();
            // Only the second and third groups are sent; the part before the comma plays no role
            // in the request.
            certParams["storeId"] = match.Groups[2].Value;
            certParams["terminalId"] = match.Groups[3].Value;

            WebClient client = new WebClient();
            client.Headers["Accept"] = "text/xml; charset=utf-8";
            client.Encoding = Encoding.UTF8;
            // UploadValues sends the two values form-encoded in a POST and blocks until the whole
            // reply body has been read.
            byte[] responseContent = client.UploadValues(certUrl, certParams);

            // The reply body is read as UTF-8 XML into CertificateGetResponse. A reply that does
            // not deserialize throws InvalidOperationException, which reaches the caller's
            // handlers.
            XmlSerializer xmlSer = new XmlSerializer(typeof(CertificateGetResponse));
            using (MemoryStream memStm = new MemoryStream(responseContent))
            using (StreamReader strmRdr = new StreamReader(memStm, Encoding.UTF8))
            {
                CertificateGetResponse respObj = (CertificateGetResponse)xmlSer.Deserialize(strmRdr);
                certificateId = respObj.certificateId;
                req.certificate = respObj.certificate;
            }

            return null;
        }

        /// <summary>
        /// Works like DoV1Transaction, but the conversion also reads configuration. DoTransaction
        /// can then overwrite PromptForDcc from dcc.PromptForDCCOverride, so that setting wins over
        /// dcc.UseDCCAlways when both give a value.
        /// </summary>
        private TransactionResponseOperaFigaro DoOperaFigaroTransaction(TransactionRequestOperaFigaro v1req)
        {
            TransactionRequest transactionRequest = CompatFigaro.ConvertOperaFigaroRequest(v1req, _syscfg);
            TransactionResponse transactionResponse = this.DoTransaction(transactionRequest);

            if (transactionResponse == null)
            {
                return null;
            }

            return CompatFigaro.ConvertToOperaFigaroResponse(transactionResponse);
        }

        /// <summary>
        /// Base of the two converters. It holds only the CVM decoding that both use while filling
        /// receipt fields.
        /// </summary>
        private abstract class Compat
        {
            /*decodes the cvm method from Tag9F34*/
            protected static string decodeCVM(string tag9F34)
            {
                string returnValue;
                // Callers pass 0x followed by the first two hex characters of tag 9F34, a form
                // that Convert.ToInt16 with base 16 accepts. A pair that is not hex throws
                // FormatException, which the callers' catch-all swallows.
                int cvmCode = Convert.ToInt16(tag9F34, 16);
                // Masking with 0x3F keeps the low six bits. 42 becomes 0x42 & 0x3F = 0x02, which
                // gives Verified by PIN, and 1E gives 0x1E, which gives Signature. 0x00 gives Fail
                // CVM Processing, 0x01 to 0x05 give Verified by PIN, and every other value gives
                // Signature.
                switch (cvmCode & 0x3F)
                {
                    case 0x00:
                        returnValue = "Fail CVM Processing";
                        break;
                    case 0x01:
                        returnValue = "Verified by PIN";
                        break;
                    case 0x02:
                        returnValue = "Verified by PIN";
                        break;
                    case 0x03:
                        returnValue = "Verified by PIN";
                        break;
                    case 0x04:
                        returnValue = "Verified by PIN";
                        break;
                    case 0x05:
                        returnValue = "Verified by PIN";
                        break;
                    case 0x1E:
                        returnValue = "Signature";
                        break;
                    default:
                        returnValue = "Signature";
                        break;
                }
                return returnValue;
            }
        }

        private class CompatV1 : Compat
        {
            /// <summary>
            /// Copies the V1 fields one by one onto a new TransactionRequest. UseDcc is the only
            /// field whose name changes, becoming PromptForDcc. Fields of TransactionRequest not
            /// listed keep what its constructor gives them, so a field added to either class must
            /// be added to this list by hand before it crosses over.
            /// </summary>
            public static TransactionRequest ConvertV1Request(TransactionRequestV1 v1req)
            {
                return new TransactionRequest()
                {                    
                    LaneId = v1req.LaneId,
                    StoreId = v1req.StoreId,
                    TerminalId = v1req.TerminalId,
                    CustomerId = v1req.CustomerId,
                    ClerkId = v1req.ClerkId,
                    MerchantReferenceCode = v1req.MerchantReferenceCode,
                    InvoiceNumber = v1req.InvoiceNumber,
                    TransactionAmount = v1req.TransactionAmount,
                    AllowPartial = v1req.AllowPartial,
                    TaxAmount = v1req.TaxAmount,
                    TipAmount = v1req.TipAmount,
                    RegisterNumber = v1req.RegisterNumber,
                    TransactionType = v1req.TransactionType,
                    Options = v1req.Options,
                    PaymentDataSource = v1req.PaymentDataSource,
                    CashBackAmount = v1req.CashBackAmount,
                    BinRate = v1req.BinRate,
                    PartialAmount = v1req.PartialAmount,
                    CardType = v1req.CardType,
                    RequestId = v1req.RequestId,
                    TransactionMode = v1req.TransactionMode,
                    IndustryDataType = v1req.IndustryDataType,
                    FolioNumber = v1req.FolioNumber,
                    CheckinDate = v1req.CheckinDate,
                    CheckoutDate = v1req.CheckoutDate,
                    ExpectedDuration = v1req.ExpectedDuration,
                    RoomRate = v1req.RoomRate,
                    PromptForDcc = v1req.UseDcc,
                    DCCInquiryOnly = v1req.DCCInquiryOnly,
                    FirstSixDigits = v1req.FirstSixDigits,
                    ClientApplication = v1req.ClientApplication,
                    ClientApplicationVersion = v1req.ClientApplicationVersion,
                    ClientEnvironment = v1req.ClientEnvironment,
                    CurrencyIndicator = v1req.CurrencyIndicator,
                    BinCurrencyCode = v1req.BinCurrencyCode,
                    EntryMode = v1req.EntryMode,
                    MaskedCardNumber = v1req.MaskedCardNumber,
                    NameOnCard = v1req.NameOnCard,
                    FirstName = v1req.FirstName,
                    LastName = v1req.LastName,
                    Street1 = v1req.Street1,
                    Street2 = v1req.Street2,
                    City = v1req.City,
                    State = v1req.State,
                    PostalCode = v1req.PostalCode,
                    EnableAVS = v1req.EnableAVS,
                    CreateTokenOnly = v1req.CreateTokenOnly,
                    TokenType = v1req.TokenType,
                    OriginalAmount = v1req.OriginalAmount,
                    TransactionTime = v1req.TransactionTime,
                    CardNumber = v1req.CardNumber,
                    ExpiryDate = v1req.ExpiryDate,
                    CvNumber = v1req.CvNumber,
                    ChipData = v1req.ChipData,
                    SigData = v1req.SigData,
                    IsRefund = v1req.IsRefund,
                    ForceOffline = v1req.ForceOffline,
                    UpdateToken = v1req.UpdateToken,
                    VerbalAuthCode = v1req.VerbalAuthCode,
                    FloorLimit = v1req.FloorLimit,
                    Offline = v1req.Offline,
                    GetSignature = v1req.GetSignature,
                    ForceDeviceUpdate = v1req.ForceDeviceUpdate,
                    CardRead = v1req.CardRead,
                    Abort = v1req.Abort,
                    TokenDynExp = v1req.TokenDynExp,
                    QuickServeFloorLimit = v1req.QuickServeFloorLimit,
                    SerialItems = v1req.SerialItems,
                    IsToken = v1req.IsToken
                };
            }
            /// <summary>
            /// Copies the listed response fields onto a TransactionResponseV1, then adds the
            /// receipt fields. Fields not listed, such as SigCapDataObject and the TAC strings, are
            /// not copied directly; the TAC strings reach the V1 response only through
            /// PopulateReceiptTags.
            /// </summary>
            public static TransactionResponseV1 ConvertToV1Response(TransactionResponse trsp)
            {
                TransactionResponseV1 trv1 = new TransactionResponseV1()
                {
                    RequestId = trsp.RequestId,
                    AccountBalance = trsp.AccountBalance,
                    PartialApproval = trsp.PartialApproval,
                    PartialAmount = trsp.PartialAmount,
                    ApprovedAmount = trsp.ApprovedAmount,
                    MaskedCardNumber = trsp.MaskedCardNumber,
                    ApprovalCode = trsp.ApprovalCode,
                    CardTypeCode = trsp.CardTypeCode,
                    Token = trsp.Token,
                    ExpiryDate = trsp.ExpiryDate,
                    DccElected = trsp.DccElected,
                    authAndCaptureOnly = trsp.authAndCaptureOnly,
                    ExchangeRate = trsp.ExchangeRate,
                    ForeignCurrency = trsp.ForeignCurrency,
                    ForeignCurrencyAlpha = trsp.ForeignCurrencyAlpha,
                    ForeignAmount = trsp.ForeignAmount,
                    Margin = trsp.Margin,
                    MerchantReferenceCode = trsp.MerchantReferenceCode,
                    CheckNumber = trsp.CheckNumber,
                    SigCaptured = trsp.SigCaptured,
                    EntryMode = trsp.EntryMode,
                    OriginalChipData = trsp.OriginalChipData,
                    ChipData = trsp.ChipData,
                    Signature = trsp.Signature,
                    Network = trsp.Network,
                    RequestType = trsp.RequestType,
                    BatchNumOrBusinessDate = trsp.BatchNumOrBusinessDate,
                    PrintFlag = trsp.PrintFlag,
                    PromptMessage = trsp.PromptMessage,
                    NameOnCard = trsp.NameOnCard,
                    CardIssuerName = trsp.CardIssuerName,
                    // EMVTagData
                    CardData = trsp.CardData,
                    TokenExpiration = trsp.TokenExpiration,
                    AvsCode = trsp.AvsCode,
                    AvsCodeRaw = trsp.AvsCodeRaw,
                    CvCode = trsp.CvCode,
                    CvCodeRaw = trsp.CvCodeRaw,
                    DCCDisclaimer = trsp.DCCDisclaimer,
                    EncMode = trsp.EncMode,
                    MsrType = trsp.MsrType,
                    Track1 = trsp.Track1,
                    Track1e = trsp.Track1e,
                    Track1m = trsp.Track1m,
                    Track1len = trsp.Track1len,
                    Track2 = trsp.Track2,
                    Track2e = trsp.Track2e,
                    Track2m = trsp.Track2m,
                    Track2len = trsp.Track2len,
                    Tracke = trsp.Tracke,
                    TrackKsn = trsp.TrackKsn,
                    Decision = trsp.Decision,
                    ErrorCode = trsp.ErrorCode,
                    Message = trsp.Message,
                    LaneId = trsp.LaneId,
                };

                // Runs after the copy, so the receipt fields are added on top of the copied ones.
                // When there is no receipt chip data, they are simply left unset.
                PopulateReceiptTags(trv1, trsp);

                return trv1;
            }
            /// <summary>
            /// Fills the EMV receipt fields from ReceiptChipData and then joins them into
            /// EMVTagData. Nothing is set when there is no receipt chip data. Every step sits
            /// inside one catch-all, so if a step throws, the fields set before it stay and the
            /// later ones, EMVTagData included, stay unset.
            /// </summary>
            protected static void PopulateReceiptTags(TransactionResponseV1 tr, TransactionResponse trsp)
            {
                // First populate 50s ouput fields
                if (trsp.ReceiptChipData == null)
                {
                    //no receipt data - forget about populating this data.
                    return;
                }
                try
                {
                    //convert it...
                    MsrLib.ChipData jposChipData = trsp.ReceiptChipData;
                    StringBuilder tagsData = new StringBuilder();

                    tagsData.Clear();
                    // emvTVR and Tag95 read the same tag, 0x95, and emvIAD and Tag9F10 both read
                    // 0x9F10, so each pair holds one value under two names. Tag50 keeps its
                    // original case. The others are upper-cased when present and stay null when
                    // absent, thanks to the null-conditional call.
                    tr.emvAID = jposChipData.GetPrintableValue(0x84)?.ToUpper();
                    tr.emvTVR = jposChipData.GetPrintableValue(0x95)?.ToUpper();
                    tr.emvIAD = jposChipData.GetPrintableValue(0x9F10)?.ToUpper();
                    tr.emvTSI = jposChipData.GetPrintableValue(0x9B)?.ToUpper();
                    tr.emvARC = jposChipData.GetPrintableValue(0x8A)?.ToUpper();
                    tr.Tag50 = jposChipData.GetPrintableValue(0x50);
                    tr.Tag5F2A = jposChipData.GetPrintableValue(0x5F2A)?.ToUpper();
                    tr.Tag5F34 = jposChipData.GetPrintableValue(0x5F34)?.ToUpper();
                    tr.Tag82 = jposChipData.GetPrintableValue(0x82)?.ToUpper();
                    tr.Tag95 = jposChipData.GetPrintableValue(0x95)?.ToUpper();
                    tr.Tag9A = jposChipData.GetPrintableValue(0x9A)?.ToUpper();
                    tr.Tag9C = jposChipData.GetPrintableValue(0x9C)?.ToUpper();
                    string auth_amount = jposChipData.GetPrintableValue(0x9F02)?.ToUpper();
                    decimal dAuthAmount;
                    string other_amount = jposChipData.GetPrintableValue(0x9F03)?.ToUpper();
                    decimal dOtherAmount;
                    // Both amounts are parsed with the invariant culture, divided by the
                    // CurrencySupport value for the current culture's currency decimal digits, and
                    // printed with that many decimals, so two digits give the F2 format. If that
                    // value were 100, 000000001234 would print as 12.34. A missing or unparsable
                    // value leaves the field null.
                    if (Decimal.TryParse(auth_amount, NumberStyles.Any, CultureInfo.InvariantCulture, out dAuthAmount))
                    {
                        tr.Tag9F02 =
                            (dAuthAmount / CurrencySupport.GetValue(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits)).ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
                    }
                    if (Decimal.TryParse(other_amount, NumberStyles.Any, CultureInfo.InvariantCulture, out dOtherAmount))
                    {
                        tr.Tag9F03 =
                            (dOtherAmount / CurrencySupport.GetValue(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits)).ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
                    }
                    string decodeValue = jposChipData.GetPrintableValue(0x9F07);
                    // Drops the first three characters and the last one. ABCDEFGH, eight long,
                    // becomes Substring(3, 4), which is DEFG. The length check keeps the count
                    // from going negative, and a value of exactly four characters gives an empty
                    // string.
                    if (decodeValue != null && decodeValue.Length >= 4)
                    {
                        //Remove the len tag.
                        tr.Tag9F07 = decodeValue.ToUpper().Substring(3, decodeValue.Length - 4);
                    }
                    tr.Tag9F0D = jposChipData.GetPrintableValue(0x9F0D)?.ToUpper();
                    tr.Tag9F0E = jposChipData.GetPrintableValue(0x9F0E)?.ToUpper();
                    tr.Tag9F0F = jposChipData.GetPrintableValue(0x9F0F)?.ToUpper();
                    tr.Tag9F10 = jposChipData.GetPrintableValue(0x9F10)?.ToUpper();
                    tr.Tag9F12 = jposChipData.GetPrintableValue(0x9F12)?.ToUpper();
                    tr.Tag9F1A = jposChipData.GetPrintableValue(0x9F1A)?.ToUpper();
                    tr.Tag9F26 = jposChipData.GetPrintableValue(0x9F26)?.ToUpper();
                    tr.Tag9F27 = jposChipData.GetPrintableValue(0x9F27)?.ToUpper();
                    tr.Tag9F34 = jposChipData.GetPrintableValue(0x9F34)?.ToUpper();
                    //this is the right place to decode the CVM method
                    if (tr.Tag9F34 != null && tr.Tag9F34.Length >= 2)
                    {
                        tr.CVMMethod = decodeCVM("0x" + tr.Tag9F34.Substring(0, 2));
                    }
                    tr.Tag9F36 = jposChipData.GetPrintableValue(0x9F36)?.ToUpper();
                    tr.Tag9F37 = jposChipData.GetPrintableValue(0x9F37)?.ToUpper();
                    // The TAC values come from the response, not the chip data. Each is copied
                    // upper-cased into TagDF03, TagDF04 or TagDF05 only when present.
                    string tac_d = trsp.TACDefault;
                    if (tac_d != null)
                    {
                        tr.TagDF03 = tac_d.ToUpper();
                    }

                    string tac_dc = trsp.TACDenial;
                    if (tac_dc != null)
                    {
                        tr.TagDF04 = tac_dc.ToUpper();
                    }

                    string tac_oa = trsp.TACOnline;
                    if (tac_oa != null)
                    {
                        tr.TagDF05 = tac_oa.ToUpper();
                    }
                    /* repeat for V1 compatibility */
                    tr.Tag50 = jposChipData.GetPrintableValue(0x50);
                    tr.Tag5F2A = jposChipData.GetPrintableValue(0x5F2A)?.ToUpper();
                    tr.Tag5F34 = jposChipData.GetPrintableValue(0x5F34)?.ToUpper();
                    tr.Tag82 = jposChipData.GetPrintableValue(0x82)?.ToUpper();
                    tr.Tag95 = jposChipData.GetPrintableValue(0x95)?.ToUpper();
                    tr.Tag9A = jposChipData.GetPrintableValue(0x9A)?.ToUpper();
                    tr.Tag9C = jposChipData.GetPrintableValue(0x9C)?.ToUpper();

                    //Build the EMV full tags collection
                    tagsData.Append((tr.emvAID != null) ? "emvAID: " + tr.emvAID : "");
                    // Each field takes one slot, written as its name, a colon and its value, or
                    // left empty when null, and the slots are joined by a bar. That gives 29 slots
                    // and 28 separators, so each position always names the same field. For
                    // example, with emvIAD missing, the string starts emvAID: X|emvTVR: Y||.
                    tagsData.Append("|");
                    tagsData.Append((tr.emvTVR != null) ? "emvTVR: " + tr.emvTVR : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.emvIAD != null) ? "emvIAD: " + tr.emvIAD : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.emvTSI != null) ? "emvTSI: " + tr.emvTSI : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.emvARC != null) ? "emvARC: " + tr.emvARC : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag50 != null) ? "Tag50: " + tr.Tag50 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag5F2A != null) ? "Tag5F2A: " + tr.Tag5F2A : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag5F34 != null) ? "Tag5F34: " + tr.Tag5F34 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag82 != null) ? "Tag82: " + tr.Tag82 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag95 != null) ? "Tag95: " + tr.Tag95 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9A != null) ? "Tag9A: " + tr.Tag9A : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9C != null) ? "Tag9C: " + tr.Tag9C : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F02 != null) ? "Tag9F02: " + tr.Tag9F02 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F03 != null) ? "Tag9F03: " + tr.Tag9F03 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F07 != null) ? "Tag9F07: " + tr.Tag9F07 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F0D != null) ? "Tag9F0D: " + tr.Tag9F0D : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F0E != null) ? "Tag9F0E: " + tr.Tag9F0E : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F0F != null) ? "Tag9F0F: " + tr.Tag9F0F : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F10 != null) ? "Tag9F10: " + tr.Tag9F10 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F12 != null) ? "Tag9F12: " + tr.Tag9F12 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F1A != null) ? "Tag9F1A: " + tr.Tag9F1A : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F26 != null) ? "Tag9F26: " + tr.Tag9F26 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F27 != null) ? "Tag9F27: " + tr.Tag9F27 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F34 != null) ? "Tag9F34: " + tr.Tag9F34 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F36 != null) ? "Tag9F36: " + tr.Tag9F36 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F37 != null) ? "Tag9F37: " + tr.Tag9F37 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.TagDF03 != null) ? "TagDF03: " + tr.TagDF03 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.TagDF04 != null) ? "TagDF04: " + tr.TagDF04 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.TagDF05 != null) ? "TagDF05: " + tr.TagDF05 : "");
                    // EMVTagData is assigned only here, at the very end, so it stays unset
                    // whenever any earlier step threw.
                    tr.EMVTagData = tagsData.ToString();
                }
                catch
                {
                    // don't let this error crash the whole showboat!
                }
            }
        }
        /// <summary>
        /// Makes the same pair of conversions as CompatV1 for TransactionRequestOperaFigaro. On the
        /// way in, some request values come from configuration, and on the way back a larger set of
        /// receipt fields is filled.
        /// </summary>
        private class CompatFigaro : Compat
        {
            /// <summary>
            /// Copies the request field by field, then lets configuration override DCC, token type
            /// and AVS. PromptForDcc becomes true only when dcc.UseDCCAlways reads exactly true, so
            /// True or a missing setting mean false. EnableAVS is forced to Y unless
            /// TransactionMode has the CaptureOnly flag, in which case the copied value stands.
            /// </summary>
            public static TransactionRequest ConvertOperaFigaroRequest(TransactionRequestOperaFigaro v1req, ConfigHelper _syscfg)
            {
                TransactionRequest transactionRequest = new TransactionRequest();
                transactionRequest.LaneId = v1req.LaneId;
                transactionRequest.StoreId = v1req.StoreId;
                transactionRequest.TerminalId = v1req.TerminalId;
                transactionRequest.CustomerId = v1req.CustomerId;
                transactionRequest.ClerkId = v1req.ClerkId;
                transactionRequest.MerchantReferenceCode = v1req.MerchantReferenceCode;
                transactionRequest.InvoiceNumber = v1req.InvoiceNumber;
                transactionRequest.TransactionAmount = v1req.TransactionAmount;
                transactionRequest.AllowPartial = v1req.AllowPartial;
                transactionRequest.TaxAmount = v1req.TaxAmount;
                transactionRequest.TipAmount = v1req.TipAmount;
                transactionRequest.RegisterNumber = v1req.RegisterNumber;
                transactionRequest.TransactionType = v1req.TransactionType;
                transactionRequest.Options = v1req.Options;
                transactionRequest.PaymentDataSource = v1req.PaymentDataSource;
                transactionRequest.CashBackAmount = v1req.CashBackAmount;
                transactionRequest.BinRate = v1req.BinRate;
                transactionRequest.PartialAmount = v1req.PartialAmount;
                transactionRequest.CardType = v1req.CardType;
                transactionRequest.RequestId = v1req.RequestId;
                transactionRequest.TransactionMode = v1req.TransactionMode;
                transactionRequest.IndustryDataType = v1req.IndustryDataType;
                transactionRequest.FolioNumber = v1req.FolioNumber;
                transactionRequest.CheckinDate = v1req.CheckinDate;
                transactionRequest.CheckoutDate = v1req.CheckoutDate;
                transactionRequest.ExpectedDuration = v1req.ExpectedDuration;
                transactionRequest.RoomRate = v1req.RoomRate;
                transactionRequest.PromptForDcc = v1req.UseDcc;
                transactionRequest.DCCInquiryOnly = v1req.DCCInquiryOnly;
                transactionRequest.FirstSixDigits = v1req.FirstSixDigits;
                transactionRequest.ClientApplication = v1req.ClientApplication;
                transactionRequest.ClientApplicationVersion = v1req.ClientApplicationVersion;
                transactionRequest.ClientEnvironment = v1req.ClientEnvironment;
                transactionRequest.CurrencyIndicator = v1req.CurrencyIndicator;
                transactionRequest.BinCurrencyCode = v1req.BinCurrencyCode;
                transactionRequest.EntryMode = v1req.EntryMode;
                transactionRequest.MaskedCardNumber = v1req.MaskedCardNumber;
                transactionRequest.NameOnCard = v1req.NameOnCard;
                transactionRequest.FirstName = v1req.FirstName;
                transactionRequest.LastName = v1req.LastName;
                transactionRequest.Street1 = v1req.Street1;
                transactionRequest.Street2 = v1req.Street2;
                transactionRequest.City = v1req.City;
                transactionRequest.State = v1req.State;
                transactionRequest.PostalCode = v1req.PostalCode;
                transactionRequest.EnableAVS = v1req.EnableAVS;
                transactionRequest.CreateTokenOnly = v1req.CreateTokenOnly;
                transactionRequest.TokenType = v1req.TokenType;
                transactionRequest.OriginalAmount = v1req.OriginalAmount;
                transactionRequest.TransactionTime = v1req.TransactionTime;
                transactionRequest.CardNumber = v1req.CardNumber;
                transactionRequest.ExpiryDate = v1req.ExpiryDate;
                transactionRequest.CvNumber = v1req.CvNumber;
                transactionRequest.ChipData = v1req.ChipData;
                transactionRequest.SigData = v1req.SigData;
                transactionRequest.IsRefund = v1req.IsRefund;
                transactionRequest.ForceOffline = v1req.ForceOffline;
                transactionRequest.UpdateToken = v1req.UpdateToken;
                transactionRequest.VerbalAuthCode = v1req.VerbalAuthCode;
                transactionRequest.FloorLimit = v1req.FloorLimit;
                transactionRequest.Offline = v1req.Offline;
                transactionRequest.GetSignature = v1req.GetSignature;
                transactionRequest.ForceDeviceUpdate = v1req.ForceDeviceUpdate;
                transactionRequest.CardRead = v1req.CardRead;
                transactionRequest.Abort = v1req.Abort;
                transactionRequest.TokenDynExp = v1req.TokenDynExp;
                transactionRequest.QuickServeFloorLimit = v1req.QuickServeFloorLimit;
                transactionRequest.SerialItems = v1req.SerialItems;
                transactionRequest.IsToken = v1req.IsToken;
                transactionRequest.CreateTokenOnly = v1req.CreateTokenOnly;
                // The following are set for Figaro only!
                transactionRequest.PromptForDcc = _syscfg.GetStringSetting("dcc.UseDCCAlways")=="true";
                // Replaces the caller's token type with whatever the tokenType setting returns,
                // even if that is null.
                transactionRequest.TokenType = _syscfg.GetStringSetting("tokenType");

                // FIG-3618 Interferes with Token Request
                if ((transactionRequest.TransactionMode & TransactionMode.CaptureOnly) == 0)
                    transactionRequest.EnableAVS = "Y";

                return transactionRequest;
            }
            /// <summary>
            /// Copies the same field list as the V1 conversion. Its receipt step is this class's
            /// own PopulateReceiptTags, which adds Tag8E and the MakeTags summary.
            /// </summary>
            public static TransactionResponseOperaFigaro ConvertToOperaFigaroResponse(TransactionResponse trsp)
            {
                TransactionResponseOperaFigaro trv1 = new TransactionResponseOperaFigaro()
                {
                    RequestId = trsp.RequestId,
                    AccountBalance = trsp.AccountBalance,
                    PartialApproval = trsp.PartialApproval,
                    PartialAmount = trsp.PartialAmount,
                    ApprovedAmount = trsp.ApprovedAmount,
                    MaskedCardNumber = trsp.MaskedCardNumber,
                    ApprovalCode = trsp.ApprovalCode,
                    CardTypeCode = trsp.CardTypeCode,
                    Token = trsp.Token,
                    ExpiryDate = trsp.ExpiryDate,
                    DccElected = trsp.DccElected,
                    authAndCaptureOnly = trsp.authAndCaptureOnly,
                    ExchangeRate = trsp.ExchangeRate,
                    ForeignCurrency = trsp.ForeignCurrency,
                    ForeignCurrencyAlpha = trsp.ForeignCurrencyAlpha,
                    ForeignAmount = trsp.ForeignAmount,
                    Margin = trsp.Margin,
                    MerchantReferenceCode = trsp.MerchantReferenceCode,
                    CheckNumber = trsp.CheckNumber,
                    SigCaptured = trsp.SigCaptured,
                    EntryMode = trsp.EntryMode,
                    OriginalChipData = trsp.OriginalChipData,
                    ChipData = trsp.ChipData,
                    Signature = trsp.Signature,
                    Network = trsp.Network,
                    RequestType = trsp.RequestType,
                    BatchNumOrBusinessDate = trsp.BatchNumOrBusinessDate,
                    PrintFlag = trsp.PrintFlag,
                    PromptMessage = trsp.PromptMessage,
                    NameOnCard = trsp.NameOnCard,
                    CardIssuerName = trsp.CardIssuerName,
                    // EMVTagData
                    CardData = trsp.CardData,
                    TokenExpiration = trsp.TokenExpiration,
                    AvsCode = trsp.AvsCode,
                    AvsCodeRaw = trsp.AvsCodeRaw,
                    CvCode = trsp.CvCode,
                    CvCodeRaw = trsp.CvCodeRaw,
                    DCCDisclaimer = trsp.DCCDisclaimer,
                    EncMode = trsp.EncMode,
                    MsrType = trsp.MsrType,
                    Track1 = trsp.Track1,
                    Track1e = trsp.Track1e,
                    Track1m = trsp.Track1m,
                    Track1len = trsp.Track1len,
                    Track2 = trsp.Track2,
                    Track2e = trsp.Track2e,
                    Track2m = trsp.Track2m,
                    Track2len = trsp.Track2len,
                    Tracke = trsp.Tracke,
                    TrackKsn = trsp.TrackKsn,
                    Decision = trsp.Decision,
                    ErrorCode = trsp.ErrorCode,
                    Message = trsp.Message,
                    LaneId = trsp.LaneId,
                };

                PopulateReceiptTags(trv1, trsp);

                return trv1;
            }
            /// <summary>
            /// Builds a fixed line from tags 0x84, 0x95, 0x9F10, 0x9B and 0x8A, in that order, as
            /// AID: a|TVR: b|IAD: c|TSI: d|ARC: e. The values are not upper-cased. A missing tag
            /// leaves its label with nothing after it, because concatenating null gives an empty
            /// string. Any exception gives null instead of a partial line.
            /// </summary>
            private static string MakeTags(MsrLib.ChipData e)
            {
                try
                {
                    string tag84 = e.GetPrintableValue(0x84);
                    string tag95 = e.GetPrintableValue(0x95);
                    string tag9F10 = e.GetPrintableValue(0x9F10);
                    string tag9B = e.GetPrintableValue(0x9B);
                    string tag8A = e.GetPrintableValue(0x8A);
                    string emvTags =
                        "AID: " + tag84 + "|" +
                        "TVR: " + tag95 + "|" +
                        "IAD: " + tag9F10 + "|" +
                        "TSI: " + tag9B + "|" +
                        "ARC: " + tag8A
                        ;
                    return emvTags;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            /// <summary>
            /// Takes the same steps and builds the same 29-slot EMVTagData as the V1 version, plus
            /// Tag8E and the MakeTags summary; Tag8E is filled but has no slot in EMVTagData.
            /// Because of the catch-all, a failure in decodeCVM leaves the summary, the TAC fields
            /// and EMVTagData unset, since they all come after it.
            /// </summary>
            private static void PopulateReceiptTags(TransactionResponseOperaFigaro tr, TransactionResponse trsp)
            {
                // First populate 50s ouput fields
                if (trsp.ReceiptChipData == null)
                {
                    //no receipt data - forget about populating this data.
                    return;
                }
                try
                {
                    //convert it...
                    MsrLib.ChipData jposChipData = trsp.ReceiptChipData;
                    StringBuilder tagsData = new StringBuilder();
                    //EMVTagData property
                    tagsData.Clear();
                    tr.emvAID = jposChipData.GetPrintableValue(0x84)?.ToUpper();
                    tr.emvTVR = jposChipData.GetPrintableValue(0x95)?.ToUpper();
                    tr.emvIAD = jposChipData.GetPrintableValue(0x9F10)?.ToUpper();
                    tr.emvTSI = jposChipData.GetPrintableValue(0x9B)?.ToUpper();
                    tr.emvARC = jposChipData.GetPrintableValue(0x8A)?.ToUpper();
                    tr.Tag50 = jposChipData.GetPrintableValue(0x50);
                    tr.Tag5F2A = jposChipData.GetPrintableValue(0x5F2A)?.ToUpper();
                    tr.Tag5F34 = jposChipData.GetPrintableValue(0x5F34)?.ToUpper();
                    tr.Tag82 = jposChipData.GetPrintableValue(0x82)?.ToUpper();
                    tr.Tag8E = jposChipData.GetPrintableValue(0x8E)?.ToUpper();
                    tr.Tag95 = jposChipData.GetPrintableValue(0x95)?.ToUpper();
                    tr.Tag9A = jposChipData.GetPrintableValue(0x9A)?.ToUpper();
                    tr.Tag9C = jposChipData.GetPrintableValue(0x9C)?.ToUpper();
                    string auth_amount = jposChipData.GetPrintableValue(0x9F02)?.ToUpper();
                    decimal dAuthAmount;
                    string other_amount = jposChipData.GetPrintableValue(0x9F03)?.ToUpper();
                    decimal dOtherAmount;
                    // Scaled and formatted exactly as in the V1 version. A missing or unparsable
                    // amount leaves the field null and still lets the rest of the fields be
                    // filled.
                    if (Decimal.TryParse(auth_amount, NumberStyles.Any, CultureInfo.InvariantCulture, out dAuthAmount))
                    {
                        tr.Tag9F02 =
                            (dAuthAmount / CurrencySupport.GetValue(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits)).ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
                    }
                    if (Decimal.TryParse(other_amount, NumberStyles.Any, CultureInfo.InvariantCulture, out dOtherAmount))
                    {
                        tr.Tag9F03 =
                            (dOtherAmount / CurrencySupport.GetValue(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits)).ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
                    }
                    string decodeValue = jposChipData.GetPrintableValue(0x9F07);
                    if (decodeValue != null && decodeValue.Length >= 4)
                    {
                        //Remove the len tag.
                        tr.Tag9F07 = decodeValue.ToUpper().Substring(3, decodeValue.Length - 4);
                    }
                    tr.Tag9F0D = jposChipData.GetPrintableValue(0x9F0D)?.ToUpper();
                    tr.Tag9F0E = jposChipData.GetPrintableValue(0x9F0E)?.ToUpper();
                    tr.Tag9F0F = jposChipData.GetPrintableValue(0x9F0F)?.ToUpper();
                    tr.Tag9F10 = jposChipData.GetPrintableValue(0x9F10)?.ToUpper();
                    tr.Tag9F12 = jposChipData.GetPrintableValue(0x9F12)?.ToUpper();
                    tr.Tag9F1A = jposChipData.GetPrintableValue(0x9F1A)?.ToUpper();
                    tr.Tag9F26 = jposChipData.GetPrintableValue(0x9F26)?.ToUpper();
                    tr.Tag9F27 = jposChipData.GetPrintableValue(0x9F27)?.ToUpper();
                    tr.Tag9F34 = jposChipData.GetPrintableValue(0x9F34)?.ToUpper();
                    //this is the right place to decode the CVM method
                    if (tr.Tag9F34 != null && tr.Tag9F34.Length >= 2)
                    {
                        tr.CVMMethod = decodeCVM("0x" + tr.Tag9F34.Substring(0, 2));
                    }
                    tr.Tag9F36 = jposChipData.GetPrintableValue(0x9F36)?.ToUpper();
                    tr.Tag9F37 = jposChipData.GetPrintableValue(0x9F37)?.ToUpper();
                    // MakeTags catches its own errors, so a failure there gives a null summary
                    // without stopping the rest of this method.
                    tr.FirstDataEMVTags = MakeTags(jposChipData);
                    string tac_d = trsp.TACDefault;

                    if (tac_d != null)
                    {
                        tr.TagDF03 = tac_d.ToUpper();
                    }

                    string tac_dc = trsp.TACDenial;
                    if (tac_dc != null)
                    {
                        tr.TagDF04 = tac_dc.ToUpper();
                    }

                    string tac_oa = trsp.TACOnline;
                    if (tac_oa != null)
                    {
                        tr.TagDF05 = tac_oa.ToUpper();
                    }
                    /* repeat for V1 compatibility */
                    tr.Tag50 = jposChipData.GetPrintableValue(0x50);
                    tr.Tag5F2A = jposChipData.GetPrintableValue(0x5F2A)?.ToUpper();
                    tr.Tag5F34 = jposChipData.GetPrintableValue(0x5F34)?.ToUpper();
                    tr.Tag82 = jposChipData.GetPrintableValue(0x82)?.ToUpper();
                    tr.Tag95 = jposChipData.GetPrintableValue(0x95)?.ToUpper();
                    tr.Tag9A = jposChipData.GetPrintableValue(0x9A)?.ToUpper();
                    tr.Tag9C = jposChipData.GetPrintableValue(0x9C)?.ToUpper();

                    //Build the EMV full tags collection
                    tagsData.Append((tr.emvAID != null) ? "emvAID: " + tr.emvAID : "");
                    // The slot order matches the V1 joiner, so both response kinds put the same
                    // fields at the same positions.
                    tagsData.Append("|");
                    tagsData.Append((tr.emvTVR != null) ? "emvTVR: " + tr.emvTVR : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.emvIAD != null) ? "emvIAD: " + tr.emvIAD : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.emvTSI != null) ? "emvTSI: " + tr.emvTSI : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.emvARC != null) ? "emvARC: " + tr.emvARC : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag50 != null) ? "Tag50: " + tr.Tag50 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag5F2A != null) ? "Tag5F2A: " + tr.Tag5F2A : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag5F34 != null) ? "Tag5F34: " + tr.Tag5F34 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag82 != null) ? "Tag82: " + tr.Tag82 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag95 != null) ? "Tag95: " + tr.Tag95 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9A != null) ? "Tag9A: " + tr.Tag9A : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9C != null) ? "Tag9C: " + tr.Tag9C : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F02 != null) ? "Tag9F02: " + tr.Tag9F02 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F03 != null) ? "Tag9F03: " + tr.Tag9F03 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F07 != null) ? "Tag9F07: " + tr.Tag9F07 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F0D != null) ? "Tag9F0D: " + tr.Tag9F0D : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F0E != null) ? "Tag9F0E: " + tr.Tag9F0E : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F0F != null) ? "Tag9F0F: " + tr.Tag9F0F : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F10 != null) ? "Tag9F10: " + tr.Tag9F10 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F12 != null) ? "Tag9F12: " + tr.Tag9F12 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F1A != null) ? "Tag9F1A: " + tr.Tag9F1A : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F26 != null) ? "Tag9F26: " + tr.Tag9F26 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F27 != null) ? "Tag9F27: " + tr.Tag9F27 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F34 != null) ? "Tag9F34: " + tr.Tag9F34 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F36 != null) ? "Tag9F36: " + tr.Tag9F36 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.Tag9F37 != null) ? "Tag9F37: " + tr.Tag9F37 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.TagDF03 != null) ? "TagDF03: " + tr.TagDF03 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.TagDF04 != null) ? "TagDF04: " + tr.TagDF04 : "");
                    tagsData.Append("|");
                    tagsData.Append((tr.TagDF05 != null) ? "TagDF05: " + tr.TagDF05 : "");
                    tr.EMVTagData = tagsData.ToString();
                }
                catch
                {
                    // don't let this error crash the whole showboat!
                }
            }
        }
    }
}
