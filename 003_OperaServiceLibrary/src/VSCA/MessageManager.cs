/*
 * Turns XML requests from a bridge into calls on a payment device (_dynamicPOI) and a payment
 * request service (_posRequest), and builds the XML replies. HandleRequest deserializes each
 * request once as a base message to read its function and command, then routes it to a
 * per-function handler, which deserializes it again as the specific message type. Only one request
 * runs at a time: _busy is set in HandleRequest and cleared only by RequestComplete, except that a
 * SESSION FINISH may run while another request is still busy. CurrentState records which blocking
 * call is running and how it ended, and RaiseAbort uses it to choose how to cancel that call. An
 * optional duplicate check keeps the last approved payment and replays its reply when the same
 * invoice, mode, card and amount arrive again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using MsrLib.Logging;
using static OperaServiceLibrary.Data.Database;
using WelsaLor;
using WelsaLor.PoiDrivers;
using WelsaLor.TransFlow;
using WelsaLor.TransFlow.Events;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.VSCA
{

    /// <summary>
    /// One instance serves one store and terminal. Its session, state and duplicate-payment fields
    /// are shared by all requests, so callers must follow the HandleRequest then RequestComplete
    /// order for each request.
    /// </summary>
    internal class MessageManager
    {
        #region Locks/synchronization
        /// <summary>
        /// Guards the check-and-set of _busy in HandleRequest, so two requests arriving together
        /// cannot both start.
        /// </summary>
        private readonly object _lockRequests = new object();
        /// <summary>
        /// Guards reads and writes of _currentState, which the FINISH path reads while another
        /// request thread is changing it.
        /// </summary>
        private readonly object _lockStateChange = new object();
        /// <summary>
        /// True from the moment a request is accepted until RequestComplete clears it; while true,
        /// every request except SESSION FINISH gets a BUSY reply.
        /// </summary>
        private bool _busy;
        #endregion
        #region Private Members
        private Logger logger { get; set; }
        /// <summary>
        /// The message that started the session; its Invoice is used by every card read, payment,
        /// void and reversal.
        /// </summary>
        private VscaSessionMessage _session;
        private DynamicPoi _dynamicPOI;
        private PosRequestDirect _posRequest;
        private LineItemManager _lineItemManager;
        private string _storeId;
        private string _terminalId;
        /// <summary>
        /// Amount below which a sale runs with signature suppressed; read from configuration with a
        /// default of 0.00.
        /// </summary>
        private decimal _quickServeFloorLimit;
        /// <summary>
        /// Produces a new value on every read, so each call that takes it gets its own reference.
        /// With an address it is the store id, the address's LastOctet() and a 14-digit local
        /// timestamp joined together; without an address it is the first 16 upper-case hex
        /// characters of a new Guid.
        /// </summary>
        private string MerchantRefCode { get {
                if (_address == null) {
                    return Guid.NewGuid().ToString("n").Substring(0, 16).ToUpper();
                }

                return string.Format("{0}{1}{2}", _storeId, _address.LastOctet(), DateTime.Now.ToString("yyyyMMddHHmmss"));
        } }
        /// <summary>
        /// Request id of the most recent approved payment, set in BuildDpoalsaNiaResponse and used
        /// by Reversal to void it if the session is cancelled after approval.
        /// </summary>
        private string _lastAppprovedRequestId;
        private IPAddress _address;
        /// <summary>
        /// True only while RaiseAbort runs; handlers that finish during that window return an empty
        /// string, so the cancelled request gets no reply.
        /// </summary>
        private bool _aborting;
        /// <summary>
        /// Maps error codes to the text shown in replies; used through GetFriendlyResponseText.
        /// </summary>
        private PosResponseMap _errorMap;
        /// <summary>
        /// When false, _lastPayment and _newPayment are never created, so each use of them is
        /// guarded by this flag.
        /// </summary>
        private bool _checkDuplicatePayment;
        /// <summary>
        /// _newPayment holds the details of the payment now being tried; it is copied into
        /// _lastPayment only when that payment is approved.
        /// </summary>
        private PaymentInfo _lastPayment, _newPayment;
        #endregion

        #region Current State
        /// <summary>
        /// Several handlers compare states with &lt; and &gt;=, so they rely on the relative order
        /// of the States values.
        /// </summary>
        internal States CurrentState { get {
            lock (_lockStateChange) {
                return _currentState;
            }
        }
            set {
                lock (_lockStateChange) {
                    _currentState = value;
                }
            }
        }
        private States _currentState;
        #endregion
        #region Constructors
        /// <summary>
        /// A loopback address is replaced with the first IPv4 address of this host, so
        /// MerchantRefCode and the local terminal id use a real address octet.
        /// </summary>
        internal MessageManager(Logger log, string storeID, string terminalID, string registerNumber, IPAddress address, PosResponseMap errorMap)
        {
            logger = log;
            _storeId = storeID;
            _terminalId = terminalID;
            if (address.ToString() == "127.0.0.1")
            {
                _address = GetLocalIPAddress();
            }
            else
            {
                _address = address;   
            }

            _errorMap = errorMap;

            // get configuration parameters
            _quickServeFloorLimit = ConfigurationManagerEx.GetDecimalSetting("VSCA.QuickServeFloorLimit", 0.00M);

            // The duplicate-payment records are only allocated when the check is enabled; Clear()
            // gives both records empty values that cannot match a real payment.
            _checkDuplicatePayment = ConfigurationManagerEx.GetBooleanSetting("VSCA.CheckDuplicatePayment", false);
            if (_checkDuplicatePayment) {
                _lastPayment = new PaymentInfo();
                _lastPayment.Clear();
                _newPayment = new PaymentInfo();
                _newPayment.Clear();
            }

            // create our Dynamic POI object
            string baseUrl = ConfigurationManagerEx.GetStringSetting("VSCA.DPOI.URL", "http://127.0.0.1:8090/poi/");
            // The version string comes from the executing assembly's file version, so the source
            // label sent to both services names this library and its build.
            Assembly assembly = Assembly.GetExecutingAssembly();
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            var version = fileVersionInfo.FileVersion;
            var sourceApp = string.Format("VSCA {0} {1}", assembly.GetName().Name, version);
			// An empty register number falls back to the last octet of the address as the local
			// terminal id passed to both services.
			string localTerminalId = registerNumber == string.Empty ? _address.LastOctet() : registerNumber;
            _dynamicPOI = new DynamicPoi(logger, storeID, terminalID, localTerminalId, sourceApp, baseUrl);
            _posRequest = new PosRequestDirect(storeID, terminalID, localTerminalId, sourceApp);
            _lineItemManager = new LineItemManager();
        }
        #endregion
        #region Dispatcher
        // message router, setup init state for commands
        internal string HandleRequest(string requestMessage)
        {
            // Stays empty if a WebException is caught while aborting, so the cancelled request
            // returns no reply.
            string handled = string.Empty;
            try
            {
                // Only the function and command fields are needed here; the handler deserializes
                // the same XML again into the full message type.
                VscaRequestBaseMessage message = (VscaRequestBaseMessage)Deserialize(requestMessage, typeof(VscaRequestBaseMessage));
                // Allow Finish to interrupt ongoing device transaction
                lock (_lockRequests)
                {
                    if (_busy)
                    {
                        // FINISH is let through so the POS can end a session whose device call is
                        // blocked; it runs without setting _busy, and its abort path makes the
                        // blocked request return an empty reply.
                        if (message.FunctionType == FunctionType.SESSION && message.CommandType == CommandType.FINISH)
                            return Session(message, requestMessage);
                        return new VscaResponseBaseMessage("DEVICE IS BUSY", "BUSY", 59002, "FAILURE").ToXML(false);
                    }

                    // Set before routing and never cleared in this method, even on error; only
                    // RequestComplete clears it.
                    _busy = true;
                }

                // route message to handler
                switch (message.FunctionType)
                {
                    case FunctionType.SECURITY:
                        handled = Security(message, requestMessage);
                        break;

                    case FunctionType.SESSION:
                        handled = Session(message, requestMessage);
                        break;

                    case FunctionType.LINE_ITEM:
                        handled = LineItem(message, requestMessage);
                        break;

                    case FunctionType.DEVICE:
                        handled = Device(message, requestMessage);
                        break;

                    case FunctionType.PAYMENT:
                        handled = Payment(message, requestMessage);
                        break;

                    case FunctionType.BATCH:
                        handled = Settlement(message, requestMessage);
                        break;

                    default:
                        handled = new VscaResponseBaseMessage("Unsupported operation", "ERROR", 59005, "FAILURE").ToXML(false);
                        break;
                }
            }
            catch (XmlException   xmlEx)
            {
                // Malformed XML is answered with result code -2 and the parser's message as the
                // reply text.
                logger.LogMessage(MsrLogLevel.Error, "[VSCA] XML error processing request\nERROR:{0}\nTrace:{1}", xmlEx.Message, xmlEx.StackTrace);
                handled = new VscaResponseBaseMessage(xmlEx.Message, "XML Format Incorrect", -2, "FAILURE").ToXML(false);
            }
            catch (WebException webEx)
            {
                // A WebException raised by cancelling a device call during an abort is expected,
                // so it is neither logged nor answered.
                if (!_aborting)
                {
                    LogError(webEx);
                    handled = CreateInternalErrorResponse();
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as an invalid cast in a handler, becomes the generic
                // internal error reply.
                LogError(ex);
                handled = CreateInternalErrorResponse();
            }
            finally
            {
                // When aborting, don't send a response to the Bridge
                if (_aborting)
                    handled = string.Empty;
            }

            // The caller must still call RequestComplete afterwards, or every later request is
            // refused as BUSY.
            return handled;
        }

        /// <summary>
        /// Voids the last approved payment when the POS cancels after the device approved it. It
        /// does nothing unless the state is PaymentApproved and an approved request id is known.
        /// </summary>
        internal void Reversal()
        {
            var state = CurrentState;
            if (state == States.PaymentApproved && !string.IsNullOrEmpty(_lastAppprovedRequestId))
            {
                logger.LogMessage(MsrLogLevel.Info, "[VSCA] Reversal was called for " + _lastAppprovedRequestId);
                // Uses a fresh MerchantRefCode; the void targets the approved request by its id
                // within the session invoice.
                POSResponse response = _posRequest.VoidTransaction(_session.Invoice, _lastAppprovedRequestId, MerchantRefCode);
                if (_posRequest.Aborted)
                    logger.LogMessage(MsrLogLevel.Critical, string.Format("[VSCA] Reversal request for {0} was aborted", _lastAppprovedRequestId));
                // A null response is treated as a failure, and the error log then shows an empty
                // error code.
                if (response?.Decision == "A")
                {
                    logger.LogMessage(MsrLogLevel.Critical, string.Format("[VSCA] Reversal of {0} was approved. Reversal Void RequestId: {1}", _lastAppprovedRequestId, response.RequestId));
                    // The reversed payment can no longer be a duplicate, so the stored record is
                    // cleared and the same card and amount may be charged again.
                    if (_checkDuplicatePayment)
                        _lastPayment.Clear();
                }
                else
                    logger.LogMessage(MsrLogLevel.Error, string.Format("[VSCA] Reversal of {0} failed. Error Code: {1}", _lastAppprovedRequestId, response?.ErrorCode));
            }
        }

        /// <summary>
        /// Must be called after each HandleRequest to release _busy. Once a payment reached
        /// PaymentApproved or a later state, the stored approved request id is dropped so a later
        /// void or reversal cannot target it.
        /// </summary>
        internal void RequestComplete()
        {
            // Clear last approved request id
            // It is only needed if a Void Request comes in while in the Approved State
            // This means the POS called VSCA Capture and VSCA returned APPROVED
            // Then the POS called VSCA Void to cancel the transaction
            // Since it is called after the approval, we can't assume the RequestId
            // Of 1 is the last successful request preformed since the CardRead before the void
            // Would be a valid request by itself
            // Since the POS needs to be aware of outstanding transactions, this will only matter 
            // if the POS calls void while in a sale that is pending and cancelled
            // That means in our old implementation the last approved would be either
            // The beginread or the prior sale, neither of which are guaranteed to be the
            // last approved transaction.
            if (CurrentState>= States.PaymentApproved) _lastAppprovedRequestId = String.Empty;
            else if (_aborting && CurrentState != States.Idle) return; // ignore canceled devices
            // allow other transactions to start
            _busy = false;
        }
        #endregion

        #region Deserializer
        // builds correct object type from XML
        private object Deserialize(string xml, Type toType)
        {
            // A new XmlSerializer is built on every call; the root element of the XML must match
            // the type given.
            using (StringReader xmlString = new StringReader(xml))
            {
                XmlSerializer serializer = new XmlSerializer(toType);
                return serializer.Deserialize(xmlString);
            }
        }
        #endregion

        /// <summary>
        /// Cancels whatever blocking call the current request is in and sets _aborting so that
        /// request returns no reply. Called from SESSION FINISH on a thread other than the one
        /// running the blocked request.
        /// </summary>
        private void RaiseAbort()
        {
            _aborting = true;
            // Short pause to wait for any LineManager updateDisplays to finish
            while (CurrentState == States.PaymentResults)
                Thread.Sleep(10);
            // CardRead and Void are blocking _posRequest calls and are aborted there; Payment is a
            // device read or payment, cancelled on _dynamicPOI; PaymentApproved needs the approved
            // charge reversed. Other states need no action.
            switch (CurrentState)
            {
                case States.CardRead:
                case States.Void:
                    _posRequest.Abort(_session.Invoice, MerchantRefCode);
                    break;
                case States.Payment:
                    _dynamicPOI.Cancel();
                    break;
                case States.PaymentApproved:
                    // this is when device has approved, but POS cancels transaction
                    Reversal();
                    break;
            }
            // Cleared only after the cancel call returns, so a handler that wakes up during the
            // cancel still sees it set.
            _aborting = false;
        }


        #region SECURITY Service
        /// <summary>
        /// Register, unregister and MAC test are only allowed before a session starts; each is
        /// answered by the Security helpers from its own message type.
        /// </summary>
        private string Security(VscaRequestBaseMessage msg, string xml)
        {
            // don't allow Security calls in the middle of a session
            if (CurrentState >= States.Started)
                return new VscaResponseBaseMessage("SESSION in progress", "BUSY", 59003, "FAILURE").ToXML(false);
            switch (msg.CommandType)
            {
                case CommandType.REGISTER:
                    return OperaServiceLibrary.VSCA.Security.BuildRegisterResponse((VscaSecurityRegisterMessage)Deserialize(xml, typeof(VscaSecurityRegisterMessage)));

                case CommandType.UNREGISTER:
                    return OperaServiceLibrary.VSCA.Security.BuildUnRegisterResponse((VscaSecurityUnRegisterMessage)Deserialize(xml, typeof(VscaSecurityUnRegisterMessage)));

                case CommandType.TEST_MAC:
                    return OperaServiceLibrary.VSCA.Security.BuildTestMacResponse((VscaSecurityTestMacMessage)Deserialize(xml, typeof(VscaSecurityTestMacMessage)));
            }
            return CreateUnsupportedCommandResponse();
        }
        #endregion

        #region SESSION Service
        /// <summary>
        /// START opens a transaction on the device and FINISH closes it; the session message is
        /// deserialized once for either command.
        /// </summary>
        private string Session(VscaRequestBaseMessage msg, string xml)
        {
            VscaSessionMessage session = (VscaSessionMessage)Deserialize(xml, typeof(VscaSessionMessage));
            switch (msg.CommandType)
            {
                case CommandType.START:
                    // cannot start new session when a session is in progress
                    if (CurrentState > States.Idle)
                        return new VscaResponseBaseMessage("SESSION in progress", "BUSY", 59003, "FAILURE").ToXML(false);
                    // start the session on EPM
                    BeginTransResponse response = _dynamicPOI.BeginTrans();
                    // Anything other than an "A" decision, including a null response, fails START
                    // without changing the state, so the session stays Idle.
                    if (response == null || string.IsNullOrEmpty(response.Decision) || response.Decision != "A")
                        return CreateInternalErrorResponse(response);
                    // Line items from an earlier session are dropped only here, when a new session
                    // starts.
                    _lineItemManager.Reset();
                    CurrentState = States.Started;
                    _session = session;
                    return CreateOperationSuccessResponse(session.Counter);

                // FINISH from a state below Payment skips RaiseAbort and keeps _session and the
                // line items until the next START.
                case CommandType.FINISH:
                    if (CurrentState == States.Idle)
                        return CreatedNoSessionErrorResponse();

                    // terminate ?
                    if (CurrentState >= States.Payment)
                    {
                        // Cancels the running or approved payment before the session is closed on
                        // the device.
                        RaiseAbort();
                        _lineItemManager.Reset();
                        _session = null;
                    }

                    // end the session on EPM
                    _dynamicPOI.EndTrans();
                    // Set after EndTrans, so a request that finishes after this sees Idle and is
                    // answered with No SESSION.
                    CurrentState = States.Idle;
                    return CreateOperationSuccessResponse(session.Counter);
                    
            }
            return CreateUnsupportedCommandResponse();
        }
        #endregion

        #region BATCH SERVICE
        /// <summary>
        /// Only SETTLE is accepted; this method returns the success reply at once and starts
        /// nothing itself.
        /// </summary>
        private string Settlement(VscaRequestBaseMessage msg, string xml)
        {
            VscaStandardMessage json = (VscaStandardMessage)Deserialize(xml, typeof(VscaStandardMessage));
            switch (msg.CommandType)
            {
                case CommandType.SETTLE:
                    return new VscaResponseMessage("Settlement Scheduled", "OK", 21, "SUCCESS", json.Counter).ToXML(false);
                default:
                    return CreateUnsupportedCommandResponse();
            }
        }
        #endregion

        #region LINE_ITEM Service
        /// <summary>
        /// Any line-item command moves a Started session to LineDisplay; a higher state is left as
        /// it is.
        /// </summary>
        private string LineItem(VscaRequestBaseMessage msg, string xml)
        {
            if (CurrentState == States.Idle)
                return CreatedNoSessionErrorResponse();
            if (CurrentState < States.LineDisplay)
                CurrentState = States.LineDisplay;

            switch (msg.CommandType)
            {
                case CommandType.ADD:
                case CommandType.REMOVE:
                    // ADD and REMOVE share one message type; LineItemManager builds their replies
                    // itself.
                    return _lineItemManager.HandleRequest((VscaLineItemMessage)Deserialize(xml, typeof(VscaLineItemMessage)));

                case CommandType.OVERRIDE:
                    return _lineItemManager.HandleRequest((VscaLineItemOverrideMessage)Deserialize(xml, typeof(VscaLineItemOverrideMessage)));

                case CommandType.REMOVEALL:
                    return _lineItemManager.HandleRequest((VscaStandardMessage)Deserialize(xml, typeof(VscaStandardMessage)));
                   

                case CommandType.SHOW:
                    VscaStandardMessage standard = (VscaStandardMessage)Deserialize(xml, typeof(VscaStandardMessage));
                    // The device display is only sent when items changed since the last SHOW; a
                    // repeated SHOW with no changes succeeds without a device call.
                    if (_lineItemManager.HasChanges)
                    {
                        UpdateDisplayResponse response = _dynamicPOI.UpdateDisplay(_lineItemManager);
                        if (response == null || string.IsNullOrEmpty(response.Decision) || response.Decision != "A")
                            return CreateInternalErrorResponse(response);
                        // Marked as shown only after the device accepted the update, so a failed
                        // update is retried on the next SHOW.
                        _lineItemManager.Showed();
                    }
                    return CreateOperationSuccessResponse(standard.Counter);
            }
           return CreateUnsupportedCommandResponse();
        }
        #endregion

        #region DEVICE Service
        /// <summary>
        /// Reads card data for the POS outside of a payment; only GET_CARD_DATA is supported.
        /// </summary>
        private string Device(VscaRequestBaseMessage msg, string xml)
        {
            VscaDeviceMessage json;

            if (CurrentState == States.Idle)
                return CreatedNoSessionErrorResponse();

            switch (msg.CommandType)
            {
                case CommandType.GET_CARD_DATA:
                    json = (VscaDeviceMessage)Deserialize(xml, typeof(VscaDeviceMessage));
                    // CardRead marks the blocking call so RaiseAbort can abort it through
                    // _posRequest; the state goes back to Started when the call returns.
                    CurrentState = States.CardRead;
                    POSResponse response = _posRequest.CardRead(_session.Invoice, MerchantRefCode);
                    CurrentState = States.Started;

                    // was request aborted, don't send a response to the Bridge
                    if (_posRequest.Aborted)
                        return string.Empty;

                    int ExpMonth;
                    int ExpYear;

                    // On approval, result code -1 with SUCCESS is returned along with the card
                    // data.
                    if (response.Decision == "A")
                    {
                        VscaDeviceRespMessage deviceResponse = new VscaDeviceRespMessage{Result = "OK", ResultCode = -1, TerminationStatus = "SUCCESS"};

                        ExpMonth = ExpYear = 0;
                        // The expiry date is read as month then year: "0927" gives ExpMonth 9 and
                        // ExpYear 27. Any other length, or a part that does not parse, leaves that
                        // value at 0.
                        if (!string.IsNullOrEmpty(response.ExpiryDate) && response.ExpiryDate.Length == 4)
                        {
                            int.TryParse(response.ExpiryDate.Substring(0, 2), out ExpMonth);
                            int.TryParse(response.ExpiryDate.Substring(2, 2), out ExpYear);
                        }
            deviceResponse.ResponseText = string.IsNullOrEmpty(response.Message) ? "Card Data Received" : response.Message;
                        // Clear track data is used when present, otherwise the masked track.
                        deviceResponse.Track1 = response.Track1 == null ? response.Track1m : response.Track1;
                        deviceResponse.Track2 = response.Track2 == null ? response.Track2m : response.Track2;
                        deviceResponse.AcctNum = response.MaskedCardNumber;
                        deviceResponse.ExpMonth = ExpMonth;
                        deviceResponse.ExpYear = ExpYear;
                        deviceResponse.EntryMode = response.EntryMode.ToUpper();
                        deviceResponse.Counter = json.Counter;
                        deviceResponse.PosRecon = json.PosRecon;
                        return deviceResponse.ToXML(false);
                    }

                    VscaDeviceRespMessage deviceErrResponse = new VscaDeviceRespMessage {PosRecon = json.PosRecon};
                    deviceErrResponse.ResponseText = GetFriendlyResponseText(response.ErrorCode, response.Message);
                    // Error code 3133 is answered as CANCELLED with result code 59001 and SUCCESS;
                    // every other error becomes INTERNAL_ERROR with FAILURE.
                    if (response.ErrorCode == "3133")
                    {
                        deviceErrResponse.Result = "CANCELLED";
                        deviceErrResponse.ResultCode = 59001;
                        deviceErrResponse.TerminationStatus = "SUCCESS";
                    }
                    else
                    {
                        deviceErrResponse.Result = "INTERNAL_ERROR";
                        deviceErrResponse.ResultCode = 59020;
                        deviceErrResponse.TerminationStatus = "FAILURE";
                    }

                    return deviceErrResponse.ToXML(false);
            }

            return CreateUnsupportedCommandResponse();
        }
        #endregion

        #region PAYMENT Service
        /// <summary>
        /// Every payment command needs an open session; AUTH and unknown commands are answered as
        /// unsupported.
        /// </summary>
        private string Payment(VscaRequestBaseMessage msg, string xml)
        {
            if (CurrentState == States.Idle)
                return CreatedNoSessionErrorResponse();

            string respXml = string.Empty;

            switch (msg.CommandType)
            {
                case CommandType.AUTH:
                    respXml = CreateUnsupportedCommandResponse();
                    break;

                case CommandType.CAPTURE:
                    VscaPaymentCaptureMessage paymentCaptureJson = (VscaPaymentCaptureMessage)Deserialize(xml, typeof(VscaPaymentCaptureMessage));
                    respXml = RunPaymentSale(paymentCaptureJson);
                    break;

                case CommandType.CREDIT:
                    VscaPaymentCreditMessage paymentCreditJson = (VscaPaymentCreditMessage)Deserialize(xml, typeof(VscaPaymentCreditMessage));
                    respXml = RunPaymentCredit(paymentCreditJson);
                    break;

                case CommandType.VOID:
                    VscaPaymentVoidMessage paymentvVoidJson = (VscaPaymentVoidMessage)Deserialize(xml, typeof(VscaPaymentVoidMessage));
                    respXml = RunPaymentVoid(paymentvVoidJson);
                    break;

                default:
                    respXml = CreateUnsupportedCommandResponse();
                    break;
            }

            // If RaiseAbort ran while the payment was in progress, the reply it produced is
            // dropped.
            if (_aborting) return string.Empty; // don't send a response to the Bridge
            return respXml;
        }

        private string CreateOperationSuccessResponse(int counter)
        {
            return new VscaResponseMessage("Operation SUCCESSFUL", "OK", -1, "SUCCESS", counter).ToXML(false);
        }

        private string CreateUnsupportedCommandResponse()
        {
            return new VscaResponseBaseMessage("COMMAND not supported by DEVICE", "ERROR", 59006, "FAILURE").ToXML(false);
        }

        private string CreatedNoSessionErrorResponse()
        {
            return new VscaResponseBaseMessage("No SESSION", "ERROR", 59004, "FAILURE").ToXML(false);
        }

        private string CreateInternalErrorResponse()
        {
            return new VscaResponseBaseMessage("Internal Error", "INTERNAL_ERROR", 59021, "ERROR").ToXML(false);
        }

        /// <summary>
        /// Uses the mapped text for the response's error code when there is one, and falls back to
        /// the plain internal error reply otherwise.
        /// </summary>
        private string CreateInternalErrorResponse(ResponseBase response)
        {
            if (response == null || string.IsNullOrEmpty(response.ErrorCode))
                return CreateInternalErrorResponse();

            return new VscaResponseBaseMessage(GetFriendlyResponseText(response.ErrorCode, response.Message), "INTERNAL_ERROR", 59021, "ERROR").ToXML(false);
        }

        // using Dynamic POI
        private string RunPaymentSale(VscaPaymentCaptureMessage capture)
        {
            UpdateDisplayResponse displayResponse = _dynamicPOI.UpdateDisplayCaptureAmount(capture.Amount);
            if (displayResponse == null || string.IsNullOrEmpty(displayResponse.Decision) || displayResponse.Decision != "A")
                return CreateInternalErrorResponse(displayResponse);

            // The base reply is built before the card read; the branches below fill or replace it.
            VscaPaymentRespMessage paymentResponse = CreatePaymentBaseResponseDetails(capture.Counter, capture.Amount);

            // Payment state lets RaiseAbort cancel the card read on the device.
            CurrentState = States.Payment;
            WaitEventResponse response = _dynamicPOI.BeginRead(TransType.Payment, capture.IsManualEntry);
            if (response.Decision == "A" && response.EventType == TransactionEventType.PaymentCard)
            {
                if (response.EventData?.Card == null)
                {
                    logger.LogMessage(MsrLogLevel.Error, "[VSCA] No card data returned from BeginRead");
                    return new VscaResponseBaseMessage("Card Data Not Valid (59007)", "ERROR", 59007, "FAILURE").ToXML(false);
                }

                if (IsGiftCard(response.EventData.Card.Bin))
                {
                    // A gift card is answered as CAPTURED from the card read alone, with no
                    // payment run on the device, and the state becomes Gift.
                    BuildDpoalsaNiaResponse(paymentResponse, response, true);
                }
                else
                {
                    if (IsDuplicatePayment(_session.Invoice, TransMode.Sale, response.EventData.Card.PanMasked, capture.Amount))
                        return BuildDuplicatePaymentResponse();

                    // tell EPM to run the transaction, don't suppress signature if above floor limit
                    bool suppressSignature = capture.Amount < _quickServeFloorLimit;
                    return RunDPoiBeginPayment(paymentResponse, _session.Invoice, capture.Amount, TransMode.Sale, suppressSignature);
                }
            }
            else
            {
                // A card read that was not approved or that returned another event type is
                // answered as declined or as an error from that event.
                BuildDpoalsaNiaResponse(paymentResponse, response);
            }

            return paymentResponse.ToXML(false);
        }

        // using Dynamic POI
        private string RunPaymentCredit(VscaPaymentCreditMessage credit)
        {
            // update the display
            UpdateDisplayResponse displayResponse = _dynamicPOI.UpdateDisplayCaptureAmount(credit.Amount * -1.00M);
            if (displayResponse == null || string.IsNullOrEmpty(displayResponse.Decision) || displayResponse.Decision != "A")
                return CreateInternalErrorResponse(displayResponse);
            VscaPaymentRespMessage responseMsg = CreatePaymentBaseResponseDetails(credit.Counter, credit.Amount);
            // Zero and negative refund amounts are refused with a field error before any card
            // read.
            if (!(credit.Amount > 0))
            {
                responseMsg.ResponseText = $"Invalid amount {credit.Amount}";
                responseMsg.Result = "FIELD_ERROR ERROR(TRANS_AMOUNT)";
                responseMsg.ResultCode = 59043;
                responseMsg.Amount = credit.Amount;
                responseMsg.TerminationStatus = "FAILURE";
                return responseMsg.ToXML(false);

            }

            CurrentState = States.Payment;
            WaitEventResponse response = _dynamicPOI.BeginRead(TransType.Refund, credit.IsManualEntry);
            if (response.Decision == "A" && response.EventType == TransactionEventType.PaymentCard)
            {
                if (response.EventData?.Card == null)
                {
                    logger.LogMessage(MsrLogLevel.Error, "[VSCA] No card data returned from BeginRead");
                    return new VscaResponseBaseMessage("Card Data Not Valid (59007)", "ERROR", 59007, "FAILURE").ToXML(false);
                }

                // Check if this transaction is a duplicate and then submit it
                if (IsDuplicatePayment(_session.Invoice, TransMode.Refund, response.EventData.Card.PanMasked, credit.Amount))
                    return BuildDuplicatePaymentResponse();
                // Refunds always run with signature suppressed, and no gift-card branch exists
                // here.
                return RunDPoiBeginPayment(responseMsg, _session.Invoice, credit.Amount, TransMode.Refund, true);
            }
            BuildDpoalsaNiaResponse(responseMsg, response);
            return responseMsg.ToXML(false);
        }

        // pass Void (reversal) to Posrequest for FCC to process
        private string RunPaymentVoid(VscaPaymentVoidMessage voidPmt)
        {

            // The void itself carries no amount, so the base reply's original amount is 0.00.
            VscaPaymentRespMessage response = CreatePaymentBaseResponseDetails(voidPmt.Counter, 0.00M);

            if (string.IsNullOrEmpty(voidPmt.CTROUTD))
            {
                response.ResponseText = "CTROUTD is required (59043)";
                response.Result = "FIELD_ERROR";
                response.ResultCode = 59043;
                response.TerminationStatus = "FAILURE";
                return response.ToXML(false);
            }


            // A lookup that fails or finds nothing is answered as DECLINED with "Transaction not
            // found", without calling _posRequest.
            string requestId = LookupRequestId(voidPmt.CTROUTD);
            if (string.IsNullOrEmpty(requestId))
            {
                response.ResponseText = "Transaction not found";
                response.Result = "DECLINED";
                response.ResultCode = 6;
                return response.ToXML(false);
            }
            // Void state lets RaiseAbort abort the void through _posRequest; this method does not
            // move the state back afterwards.
            CurrentState = States.Void;
            POSResponse voidRsp = _posRequest.VoidTransaction(_session.Invoice, requestId, MerchantRefCode);

            // check for abort, don't build a response for it.
            if (_posRequest.Aborted) return string.Empty;

            if (voidRsp.Decision == "A")
            {
                response.ResponseText = "TRANSACTION VOIDED";
                response.Result = "VOIDED";
                response.ResultCode = 7;
                // clear only if current reversal
                if (_checkDuplicatePayment && requestId == _lastPayment.requestID)
                    _lastPayment.Clear();
            }
            else
            {
                // The decline text comes from the response message first, then from the mapped
                // error code, and is "DECLINED" when neither is present.
                string errText = "DECLINED";
                if (!string.IsNullOrEmpty(voidRsp.Message))
                { errText = voidRsp.Message; }
                else if (!string.IsNullOrEmpty(voidRsp.ErrorCode))
                {
                    errText = GetFriendlyResponseText(voidRsp.ErrorCode, "DECLINED");
                }

                response.ResponseText = errText;
                response.Result = "DECLINED";
                response.ResultCode = 6;
            }

            response.Counter = voidPmt.Counter;
            response.AuthCode = voidRsp.ApprovalCode;
            int TROUTD = 0;
            // The reply's CTROUTD is the void's transaction id when it parses as an int, else the
            // CTROUTD the POS sent, and 0 when neither parses.
            if (string.IsNullOrEmpty(voidRsp.TransactionId) || !int.TryParse(voidRsp.TransactionId, out TROUTD))
            { int.TryParse(voidPmt.CTROUTD, out TROUTD); }
            response.CTROUTD = TROUTD;
            response.BatchTraceID = voidRsp.RequestId;
            return response.ToXML(false);
        }
        #endregion

        #region Duplicate Payments

        /// <summary>
        /// A payment is a duplicate only when mode, invoice, masked card number and amount all
        /// equal the last approved one. Otherwise its details are staged in _newPayment, and
        /// CreateDpoalsaNiaResponse keeps or clears them depending on the outcome.
        /// </summary>
        private bool IsDuplicatePayment(string invoice, TransMode trxnMode, string panMasked, decimal amount)
        {
            // if duplicate transaction check is disabled, then return false
            if (!_checkDuplicatePayment) return false;
            if (_lastPayment.trxnMode == trxnMode && _lastPayment.invoice == invoice && _lastPayment.panMasked == panMasked && _lastPayment.amount == amount)
            {
                logger.LogMessage(MsrLogLevel.Error, string.Format("[VSCA] Detected duplicate transaction: {0}", _lastPayment));
                return true;
            }
            _newPayment.invoice = invoice;
            _newPayment.trxnMode = trxnMode;
            _newPayment.panMasked = panMasked;
            _newPayment.amount = amount;
            logger.LogMessage(MsrLogLevel.Trace, string.Format("[VSCA] Saving info for duplicate transaction check: {0}", _newPayment));
            return false;
        }

        /// <summary>
        /// Replays the stored reply of the last approved payment with DuplicateTransaction set to
        /// "1". The stored reply object itself is changed, so the flag stays set on later replays.
        /// With no stored reply the result is empty, and no reply is sent.
        /// </summary>
        private string BuildDuplicatePaymentResponse()
        {
            if (_checkDuplicatePayment && _lastPayment.response != null)
            {
                _lastPayment.response.DuplicateTransaction = "1";
                return _lastPayment.response.ToXML(false);
            }
            return string.Empty;
        }

        #endregion

        #region Dynamic POI Payments
        // call DynamicPOI BeginPayment and transform its result for the response message
        private string RunDPoiBeginPayment(VscaPaymentRespMessage pmtResponse, string invoice, decimal amount, TransMode trxnMode, bool suppressSignature)
        {
            CurrentState = States.Payment;
            // Blocks until the device finishes and returns every event it raised, in order.
            List<WaitEventResponse> waitResponses = _dynamicPOI.BeginPayment(invoice, MerchantRefCode, amount, trxnMode, suppressSignature);
            // PaymentResults marks the window in which the events are turned into a reply;
            // RaiseAbort waits for this state to end before it cancels anything.
            CurrentState = States.PaymentResults;

            string xml;
            try
            {
                xml = CreateDpoalsaNiaResponse(pmtResponse, waitResponses);
            }
            finally
            {
                // Results that failed to build, or set no outcome, must not stay in
                // PaymentResults, where RaiseAbort would wait for ever.
                if (CurrentState == States.PaymentResults)
                    CurrentState = States.PaymentDeclineError;
            }
            // Reached only when building the reply did not throw.
            _dynamicPOI.EndPayment();
            return xml;
        }

        /// <summary>
        /// Applies each event to the same reply in order, so a later event overwrites fields set by
        /// an earlier one. A referral stops the loop at once.
        /// </summary>
        private string CreateDpoalsaNiaResponse(VscaPaymentRespMessage pmtResponse, List<WaitEventResponse> waitEvents)
        {
            foreach (WaitEventResponse waitEvent in waitEvents)
            {
                switch (waitEvent.EventType)
                {
                    case TransactionEventType.PaymentSignature:
                        BuildPaymentSignatureResponse(pmtResponse, waitEvent);
                        break;

                    case TransactionEventType.PaymentReferral:
                        // Referrals are never approved here; the referral is completed as declined
                        // and the reply is built from the device's answer to that.
                        WaitEventResponse response = _dynamicPOI.CompleteReferral(PaymentReferralStatus.Declined);
                        BuildDpoalsaNiaResponse(pmtResponse, response);
                        if (_checkDuplicatePayment) _newPayment.Clear();
                        return pmtResponse.ToXML(false);

                    case TransactionEventType.PaymentApproved:
                        BuildDpoalsaNiaResponse(pmtResponse, waitEvent);
                        // A partial approval, for example 30.00 approved of 50.00 leaving 20.00
                        // due, shows the approved and due amounts on the device.
                        if (pmtResponse.AmountDue > 0)
                        {
                            _dynamicPOI.UpdateDisplayAmountApproved(pmtResponse.AmountApproved, pmtResponse.AmountDue);
                        }
                        // Result code 4 means the approval was recorded as CAPTURED, so the staged
                        // payment and this reply become the record used by the duplicate check.
                        if (_checkDuplicatePayment && pmtResponse.ResultCode == 4)
                        {
                            _lastPayment.Copy(_newPayment);
                            _lastPayment.response = pmtResponse;
                            _newPayment.Clear();
                        }
                        break;
                    default:
                        // Any other event fills the reply and drops the staged payment, so a
                        // declined card and amount can be tried again.
                        BuildDpoalsaNiaResponse(pmtResponse, waitEvent);
                        if (_checkDuplicatePayment) _newPayment.Clear();
                        break;
                }
            }


            return pmtResponse.ToXML(false);
        }

        /// <summary>
        /// Reply defaults shared by sale, refund and void; _session must be set, since its invoice
        /// is read.
        /// </summary>
        private VscaPaymentRespMessage CreatePaymentBaseResponseDetails(int counter, decimal originalAmount)
        {
            return new VscaPaymentRespMessage
            {
                MerchantID           = _storeId,
                TerminalID           = _terminalId,
                Invoice              = _session.Invoice,
                TerminationStatus    = "SUCCESS",
                TransDate            = DateTime.Now.ToString("yyyy.MM.dd"),
                TransTime            = DateTime.Now.ToString("HH.mm.ss"),
                TROUTD               = long.Parse(DateTime.Now.ToString("yyMMddHHmm")),
                Counter              = counter,
                AmountOriginal       = originalAmount,
                DuplicateTransaction = "0"
            };
        }

        /// <summary>
        /// Fills the reply from one device event: the outcome, the card service's reply, the card
        /// data and any receipt. With gift set, an event without an error is reported as a CAPTURED
        /// gift payment whatever its type.
        /// </summary>
        private void BuildDpoalsaNiaResponse(VscaPaymentRespMessage pr, WaitEventResponse waitEvent, bool gift = false)
        {
            // shortcut properties
            POSResponse posResponse = waitEvent.EventData?.PaymentResponse?.ServerResponse?.FCCReply;
            CardEventData cardData = waitEvent.EventData?.Card;

            // Error response
            if (((ResponseBase)waitEvent).ErrorCode != "0")
            {
                CurrentState = States.PaymentDeclineError;
                pr.ResponseText = GetFriendlyResponseText(((ResponseBase) waitEvent).ErrorCode, ((ResponseBase) waitEvent).Message);
                pr.Result = "DECLINED";
                pr.ResultCode = 6;
                pr.Amount = pr.AmountOriginal;
                pr.TerminationStatus = "FAILURE";
                return;
            }

            // Response Status
            if (gift)
            {
                CurrentState = States.Gift;
                pr.ResponseText = "APPROVED";
                pr.Result = "CAPTURED";
                pr.ResultCode = 4;
            }
            else if(waitEvent.EventType == TransactionEventType.PaymentApproved)
            {
                CurrentState = States.PaymentApproved;
                pr.ResponseText = "APPROVED";
                pr.Result = "CAPTURED";
                pr.ResultCode = 4;
            }
            else if (waitEvent.EventType == TransactionEventType.PaymentDeclined)
            {
                CurrentState = States.PaymentDeclineError;
                string statusMessage = "DECLINED";
                // The decline text uses the mapped status code with the status message, then with
                // the status name, then the card service's error code, and is "DECLINED" when none
                // is present.
                if(!string.IsNullOrEmpty(waitEvent.EventData.PaymentResponse?.StatusMessage) && !string.IsNullOrEmpty(waitEvent.EventData.PaymentResponse?.StatusCode))
                {
                    statusMessage = GetFriendlyResponseText(waitEvent.EventData.PaymentResponse.StatusCode, waitEvent.EventData.PaymentResponse.StatusMessage);
                }
                else if(!string.IsNullOrEmpty(waitEvent.EventData.PaymentResponse?.StatusName) && !string.IsNullOrEmpty(waitEvent.EventData.PaymentResponse?.StatusCode))
                {
                    statusMessage = GetFriendlyResponseText(waitEvent.EventData.PaymentResponse.StatusCode, waitEvent.EventData.PaymentResponse.StatusName);
                }
                else if(posResponse != null)
                {
                    statusMessage = GetFriendlyResponseText(posResponse.ErrorCode, statusMessage);
                }
                pr.ResponseText = statusMessage;
                pr.Result = "DECLINED";
                pr.ResultCode = 6;
                pr.Amount = pr.AmountOriginal;
            }

            // FCC Response
            if (posResponse != null)
            {
                // The reply's CTROUTD is the card service's transaction id, or 0 when it is
                // missing or not an int.
                int ctrOutd = 0;
                if (posResponse.TransactionId != null)
                    int.TryParse(posResponse.TransactionId, out ctrOutd);
                pr.CTROUTD = ctrOutd;
                if (pr.ResultCode == 4)
                {
                    _lastAppprovedRequestId = posResponse.RequestId;
                    if (_checkDuplicatePayment) _newPayment.requestID = posResponse.RequestId;
                    pr.AmountApproved = posResponse.ApprovedAmount;
                    // Example: original 50.00 and approved 50.00 give 0 due; approved 30.00 gives
                    // 20.00 due, which the caller shows on the device.
                    pr.AmountDue = pr.AmountOriginal - pr.AmountApproved;
                    if (string.IsNullOrEmpty(posResponse.ApprovalCode) && posResponse.ErrorCode == "3021")
                    {
                        // this happens when the Card is declined and a Lucky Amount is assigned. add "LA" to the TROUTD
                        pr.AuthCode = "LA" + ctrOutd.ToString().PadLeft(6, '0');
                    }
                    else
                        pr.AuthCode = posResponse.ApprovalCode;
                }

                pr.PaymentType = posResponse.CardType?.ToUpper();
                pr.BatchTraceID = posResponse.RequestId;
                // Error code 104 from the card service marks the reply as a duplicate transaction.
                pr.DuplicateTransaction = posResponse.ErrorCode == "104" ? "1" : "0";
            }

            // Card Data
            if (cardData != null)
            {
                pr.CardAcctNum = cardData.PanMasked;

                if (!string.IsNullOrEmpty(cardData.Track2Masked) && cardData.Track2Masked.Contains("="))
                {
                    int expYear = 0, expMonth = 0;
                    // The four characters after '=' in the masked track are read as year then
                    // month: "=2709" gives year 27 and month 9.
                    string expDate = cardData.Track2Masked.Substring((cardData.Track2Masked.IndexOf("=") + 1), 4);
                    if (!string.IsNullOrEmpty(expDate) && expDate.Length == 4)
                    {
                        int.TryParse(expDate.Substring(0, 2), out expYear);
                        int.TryParse(expDate.Substring(2, 2), out expMonth);
                    }
                    pr.CardExpMonth = expMonth;
                    pr.CardExpYear = expYear;
                }
            }
            if (waitEvent.EventData.Card != null)
            {
                // A DEBIT payment type wins over the BIN lookup for the brand.
                pr.Brand = pr.PaymentType == "DEBIT" ? "DEBIT" : GetBrandName(waitEvent.EventData.Card.Bin);
                pr.EntryMode = waitEvent.EventData.Card.EntryMode?.ToUpper();
                pr.CardHolderName = waitEvent.EventData.Card.NameOnCard;
                if (gift)
                {
                    // Gift cards return their clear track when present, otherwise the masked
                    // track; other cards return an empty value.
                    if (string.IsNullOrEmpty(waitEvent.EventData.Card.Track2))
                        pr.PosTender1Data = waitEvent.EventData.Card.Track2Masked;
                    else
                        pr.PosTender1Data = waitEvent.EventData.Card.Track2;
                }
                else
                    pr.PosTender1Data = string.Empty;
            }

            BuildPaymentResponseReceiptData(pr, waitEvent);
        }

        /// <summary>
        /// The map's own fallback text is used when the code is unknown; an empty result becomes
        /// "Internal Error".
        /// </summary>
        private string GetFriendlyResponseText(string errorCode, string defaultResponse)
        {
            string txt = _errorMap.GetPosResponse(errorCode, defaultResponse);
            if (string.IsNullOrEmpty(txt))
                return "Internal Error";
            return txt;
        }

        private void BuildPaymentResponseReceiptData(VscaPaymentRespMessage pmtResponse, WaitEventResponse waitEvent)
        {
            if (!string.IsNullOrEmpty(waitEvent?.EventData?.PaymentResponse?.ReceiptText))
            {
                VscaPaymentRespReceipt receipt = new VscaPaymentRespReceipt();
                // Every line break form is split on, and empty lines are kept so the receipt
                // layout stays as sent.
                string[] lines = waitEvent.EventData.PaymentResponse.ReceiptText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (string line in lines)
                {
                    // lines must be 40 chars long, pad right with spaces
                    receipt.TextLines.Add(line.PadRight(40));
                }
                pmtResponse.ReceiptData.Add(receipt);
            }
        }

        private void BuildPaymentSignatureResponse(VscaPaymentRespMessage pmtResponse, WaitEventResponse waitEvent)
        {
            // call it an image even if it is not one  
            SignatureEventData sigData = waitEvent?.EventData?.Signature;
            // Only PNG signatures are attached; a signature in any other format leaves the reply
            // without one.
            if (sigData != null && sigData.SignatureFormat == SignatureFormatType.png)
            {
                pmtResponse.SignatureData = sigData.Signature;
                pmtResponse.SignatureMimeType = "image/png";
            }
        }

        // returns the VISA, MC, etc. string
        private string GetBrandName(string bin)

        {
            // Maps a BIN to a brand through the BIN map prefix lookup. MASTERCARD becomes "MC",
            // DISCOVER and DINERSCLUB become "DISC", and other issuers keep their name. An empty
            // BIN returns empty at once; a missing map or entry is logged at trace level and
            // returns empty.
            if (string.IsNullOrEmpty(bin)) return string.Empty;
            {
                BinMapEntry entry = BinMapManager.GetBinMap(logger)?.LookupPrefix(bin);
                if (entry != null)
                {
                    switch (entry.IssuerName)
                    {
                        case "MASTERCARD": return "MC";
                        case "DISCOVER":
                        case "DINERSCLUB": return "DISC";
                        default: return entry.IssuerName;
                    }
                }
            }
                

            logger.LogMessage(MsrLogLevel.Trace, $"[VSCA] Unable to find a BIN Map entry for {bin}");
            return string.Empty;
        }

        /// <summary>
        /// True only when the BIN map's issuer name for this BIN is exactly "GIFT".
        /// </summary>
        private bool IsGiftCard(string bin)
        {
            string cardName = GetBrandName(bin);
            if (!string.IsNullOrEmpty(cardName) && cardName=="GIFT") return true;
            return false;
        }

        #endregion

        #region Request-related Functions
        /// <summary>
        /// Finds the request id stored for a transaction id, for use by a void. A missing record
        /// raises an exception that is kept in reqInfo.ex rather than rethrown, so the caller only
        /// sees the request id read from reqInfo.prsp.
        /// </summary>
        private string LookupRequestId(string transactionId)
        {
            RequestStateInfo reqInfo = new RequestStateInfo
            {
                preq = new POSRequest
                {
                    RequestType = POSRequestType.GetRequestInfo,
                    InternalRequestType = "GetRequestInfoByTransactionId",
                    TransactionId = transactionId
                },
                rw = new POSRequestWrapper(POSInternalRequestType.GetRequestInfoByTransactionId)
            };
            // Get DB info...
            try
            {
                RequestProcessor.GetRequestInfo(FccDatabase.GetRequestInfoByTransactionId(RequestProcessor.GetId(reqInfo.preq.TransactionId)) ?? throw new FigaroException(ErrorCode.TransactionIdNotFound, $"Trans ID {reqInfo.prsp.TransactionId} not found in the Request DB"), reqInfo, false);
            }
            catch (Exception ex)
            {
                reqInfo.ex = ex;
            }

            return reqInfo.prsp.RequestId;
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Returns the first IPv4 address in this host's DNS entry, or null when there is none.
        /// </summary>
        public IPAddress GetLocalIPAddress()
        {
            IPAddress loc = null;
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                // only return ipv4 addresses
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    loc= ip;
                    break;
                }
            }
            return loc;
        }

        /// <summary>
        /// Logs the message of the exception and of each inner exception in turn, then only the
        /// outer exception's stack trace.
        /// </summary>
        private void LogError(Exception e)
        {
            Exception inner = e;
            StringBuilder msg = new StringBuilder();
            msg.AppendLine(string.Format("[VSCA] Error: {0}", inner.Message));
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
                msg.AppendLine(string.Format("Inner: {0}", inner.Message));
            }
            msg.AppendLine(string.Format("Stack: {0}", e.StackTrace));
            logger.LogMessage(MsrLogLevel.Error, msg.ToString());
        }
        #endregion
    }
}
