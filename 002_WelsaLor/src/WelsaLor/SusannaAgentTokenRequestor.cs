/*
 * Turns a card read into a payment token by calling one of two remote services, and leaves the
 * outcome in public properties for the caller to read. CardRead_Event is the main path: token type
 * 100 goes to the FreewayService Tokenize call with a serialized card data block, and every other
 * type builds a CardStorRequest from track and chip data. Both paths resolve store and terminal
 * ids the same way, may remap them through the shared MPC mapper, and report progress to the UI
 * through the dispatcher. getTestToken sends a fixed request built from a supplied card number.
 */
using Freeway.Clients.SoapWebReference;
using WelsaLor.Logging;
using WelsaLor.MPCMapping;
using WelsaLor.Utilities;
using WelsaLor.Util;
using System;
using System.ServiceModel;
using MsrLib;
using MsrLib.Logging;

namespace WelsaLor
{
    internal class SusannaAgentTokenRequestor
    {
        /// <summary>
        /// Holds the token on success. Failure paths put the service reason code, an MPC error code
        /// or the literal ERROR here, so a non-null value alone does not mean success.
        /// </summary>
        public string token { get; set; }
        /// <summary>
        /// Set to the service reason code or an MPC error code. The Tokenize success path sets the
        /// fixed value 100 instead.
        /// </summary>
        public string _errorcode { get; set; }
        public string _expiryDate { get; set; }
        public string _nameOnCard { get; set; }
        public string _cdb { get; set; }
        /// <summary>
        /// Filled from the card read in MMYY order, not from the service reply.
        /// </summary>
        public string CardExpirationDate { get; private set; }
        public string _maskedCardNumber { get; set; }
        private IMsrLogger _logger;
        private ConfigHelper _cfg;
        private SusannaClientConfigHelper scCfg;
        private ISusannaCallBacks _dispatcher;
        /// <summary>
        /// The card number given to the second constructor. getTestToken clears it only after a
        /// non-null CardStor reply, so the earlier returns leave it set.
        /// </summary>
        private string _fakeCard;
        /// <summary>
        /// Token type 100 selects the Tokenize path, and any other value, including null, goes to
        /// CardStor.
        /// </summary>
        private string _tokentype;
        /// <summary>
        /// Stays null until a card read or operation-failed event arrives, and becomes null again
        /// after ClearCachedTokenInfo.
        /// </summary>
        public Nullable<MsrOperationResult> Result { get; set; }
        public string EntryMode { get; private set; }
        public string FreewayDecision { get; private set; }
        public string FreewayMessage { get; private set; }
        public string Brand { get; private set; }
        public string RequestId { get; private set; }
        private string _clientId;
        private string _storeID;
        private string _terminalId;
        private IMsrDeviceInstance _device;
        public TransactionRequest _transreq;

        /// <summary>
        /// Both static fields are shared by every instance. The setting is read once, when the
        /// class is first used, so later changes to EnableMpcLookup are not seen in the same
        /// process.
        /// </summary>
        static private WelsaLor.MPCMapping.IMPCMapper _mpcMapper = new WelsaLor.MPCMapping.MPCMapper();
        static private bool _enableMpcLookup = WelsaLor.Utilities.ConfigurationManagerEx.GetBooleanSetting("EnableMpcLookup", false);


        /// <summary>
        /// Ids come from the transaction. If either the store id or the terminal id is set, both
        /// are used exactly as given and no credential lookup happens. For example, store 12 with a
        /// null terminal id is sent with a null terminal id.
        /// </summary>
        public SusannaAgentTokenRequestor(IMsrLogger logger, ConfigHelper cfg, string tokenType, TransactionRequest treq, IMsrDeviceInstance device)
        {
            _logger = logger;
            _tokentype = tokenType;
            _cfg = cfg;
            scCfg = new SusannaClientConfigHelper(_cfg, null);
            _clientId = treq.ClientId;
            _storeID = treq.StoreId;
            _terminalId = treq.TerminalId;
            _dispatcher = SusannaAgent.getDispatcher();
            _transreq = treq;
            _device = device;
        }

        /// <summary>
        /// Used without a transaction, so store and terminal ids always come from remote
        /// credentials or settings, and the client id comes from the clientId setting. An empty
        /// tokenType setting leaves the type null. A non-null fake card runs getTestToken before
        /// the constructor returns, so its results are already in the properties.
        /// </summary>
        public SusannaAgentTokenRequestor(IMsrLogger logger, ConfigHelper cfg, string fakeCard = null)
        {
            _logger = logger;
            _cfg = cfg;
            scCfg = new SusannaClientConfigHelper(_cfg, null);
            _dispatcher = SusannaAgent.getDispatcher();
            string t = _cfg.GetStringSetting("tokenType");
            TransactionRequest treq = new TransactionRequest();
            if (!string.IsNullOrEmpty(t))
                _tokentype = t;
            _storeID = null;
            _terminalId = null;
            _fakeCard = fakeCard;
            _transreq = treq;
            if (_fakeCard != null) getTestToken();
        }

        /// <summary>
        /// Resets the result fields so the instance can serve another read. _cdb, Brand, RequestId
        /// and EntryMode keep their previous values.
        /// </summary>
        internal void ClearCachedTokenInfo()
        {
            token = null;
            _errorcode = null;
            _expiryDate = null;
            _nameOnCard = null;
            CardExpirationDate = null;
            _maskedCardNumber = null;
            Result = null;
            FreewayDecision = null;
            FreewayMessage = null;
        }

        /// <summary>
        /// A disposed dispatcher is replaced by a fresh one, but the state update that failed is
        /// not retried. A failed or timed-out channel is only logged.
        /// </summary>
        public void UpdateUIDeviceState(DeviceState state)
        {
            // With no dispatcher the update is dropped. Exceptions other than the three caught
            // types reach the caller.
            if (_dispatcher != null) {
                try {
                    _dispatcher.UpdateDeviceState(state);
                } catch (System.ObjectDisposedException) {
                    _dispatcher = SusannaAgent.getDispatcher();
                } catch (CommunicationException abortErr) {
                    _logger.LogMessage(MsrLogLevel.Warning, "3102" + abortErr.Message);
                } catch (TimeoutException timeoutErr) {
                    _logger.LogMessage(MsrLogLevel.Warning, "3102" + timeoutErr.Message);
                }
            }

        }

        /// <summary>
        /// Sends a create request to CardStor for the fake card with fixed card fields. Unlike
        /// CardRead_Event, it ignores the instance's store and terminal ids. After the request it
        /// sends only Closed, never TokenAvailable.
        /// </summary>
        public void getTestToken ()
        {
            CardStorService svc = new CardStorService();
            svc.Url = _cfg.GetStringSetting("cardStorUrl");
            CardStorRequest treq = new CardStorRequest();
            if (scCfg != null) {
                WelsaLor.Util.Credentials[] creds = scCfg.getRemoteCreds();
                // Exactly one remote credential is required. None or several fall back to the
                // storeId and terminalId settings.
                if (creds != null && creds.Length == 1) {
                    treq.storeId = creds[0].StoreID;
                    treq.terminalId = creds[0].TerminalID;
                } else {
                    treq.storeId = _cfg.GetStringSetting("storeId");
                    treq.terminalId = _cfg.GetStringSetting("terminalId");
                    _logger.LogMessage(MsrLogLevel.Warning, "Falling back to CardStor Credentials in Application Config.  This has been deprecated " +
                        "and may not work in the future");
                }
            }
            
            IMarshaStateInfo msr = null;
            // When enabled, the mapper replaces both ids. A mapping failure reports TokenError
            // then Closed, copies the error code into token and _errorcode, and returns before any
            // request is sent.
            if (_enableMpcLookup) {
                try {
                    msr = _mpcMapper.GetMPCMapping(_logger, null, treq.storeId, null, null);
                    treq.storeId = msr.StoreId;
                    treq.terminalId = msr.TerminalId;
                } catch(WelsaLor.MPCMapping.MPCException err) {
                    this.UpdateUIDeviceState(DeviceState.TokenError);
                    this.UpdateUIDeviceState(DeviceState.Closed);
                    FreewayDecision = "ERROR";
                    FreewayMessage = err.Message;
                    this.token = err.errorCode;
                    _errorcode = err.errorCode;
                    _logger.LogMessage(MsrLogLevel.Warning, err.Message);
                    return;
                }
            }
            
            treq.operation = "create";
            // A null token type falls back to 7.
            treq.type = _tokentype == null ? "7" : _tokentype;
            treq.card = new Card();
            treq.card.cardType = "credit";
            treq.card.pinBlock = null;
            treq.card.pinKsn = null;
            treq.card.accountNumber = _fakeCard;
            treq.card.expirationMonth = "06";
            treq.card.expirationYear = "26";
            treq.pos = new Pos();
            treq.pos.registerNumber = "0";
            treq.pos.track1 = _fakeCard;
            treq.pos.track1e = null;
            // The track length is the fake card's character count; for example, a 16-digit number
            // gives 16.
            treq.pos.track1len = _fakeCard.Length.ToString();
            treq.pos.track2 = null;
            treq.pos.track2e = null;
            treq.pos.track2len = null;
            treq.pos.entryMode = null;
            treq.pos.encMode = null;
            treq.pos.chipData = null;
            treq.pos.msrType = null;
            treq.pos.trackKsn = null;
            _logger.LogMessage(MsrLogLevel.Trace, "CardStor Request: " + ScrubbingSerializer.SerializeToXml(treq, ObjectLogMode.OneLine));
            CardStorResponse resp;
            try {
                resp = svc.Submit(treq);
                _logger.LogMessage(MsrLogLevel.Trace, "CardStor Response: " + ScrubbingSerializer.SerializeToXml(resp, ObjectLogMode.OneLine));
                if (_enableMpcLookup) {
                    // The reason code is handed back to the mapper together with the mapping used
                    // for this request.
                    _mpcMapper.HandleResponse(resp.reasonCode, msr);
                }
            } catch (System.Exception e) {
                token = "ERROR";
                _logger.LogMessage(MsrLogLevel.Trace, "Severe error communicating with Cardstor" + e.Message);
                return;
            } finally {
                this.UpdateUIDeviceState(DeviceState.Closed);
            }
            // On a null reply the token becomes ERROR, and the fake card stays set.
            if (resp == null) {
                token = "ERROR";
                return;
            }
            this.FreewayDecision = resp.decision;
            this.FreewayMessage = resp.responseMessage;
            this.RequestId = resp.requestId;
            // Without token information, the reason code is stored as the token.
            if (resp.tokenInformation == null)
                token = resp.reasonCode;
            else
                token = resp.tokenInformation.token;
            _fakeCard = null;
        }

        /// <summary>
        /// Builds the serialized card data block used as the Tokenize payload, which is also kept
        /// in _cdb when CardStor fails. A missing card type defaults to credit.
        /// </summary>
        string GetCardData(MsrOperationEventArgs e)
        {
            CardDataBlock cdb = new CardDataBlock();
            cdb[CardDataField.cardType] = e.CardType == null ? "credit" : e.CardType;
            cdb[CardDataField.encMode] = e.GetEncryptionModeString();
            cdb[CardDataField.msrType] = e.MsrType;
            cdb[CardDataField.accountType] = e.GetAccountTypeString();
            cdb[CardDataField.debitSequenceNumber] = e.PosSeqNum;
            cdb[CardDataField.encMode] = e.GetEncryptionModeString();
            cdb[CardDataField.entryMode] = e.GetEntryModeString();
            cdb[CardDataField.fallbackReason] = e.GetFallbackReasonString();
            cdb[CardDataField.hostControlData] = e.HostControlData;
            cdb[CardDataField.issuerScriptResults] = e.IssuerScriptResults;
            cdb[CardDataField.macValue] = e.Mac;
            cdb[CardDataField.macKey] = e.MacKey;
            cdb[CardDataField.msrControlData] = e.GetMsrDeviceDataString();
            cdb[CardDataField.track1e] = e.Track1Encrypted;
            cdb[CardDataField.track1len] = e.GetTrack1PlaintextLengthString();
            cdb[CardDataField.track2e] = e.Track2Encrypted;
            cdb[CardDataField.track2len] = e.GetTrack2PlaintextLengthString();
            cdb[CardDataField.track3] = e.Track3;
            cdb[CardDataField.tracke] = e.TrackBothEncrypted;
            cdb[CardDataField.trackKsn] = e.TrackKsn;
            return cdb.Serialize();
        }


        /// <summary>
        /// Handles card reader events. A CardRead event runs one tokenization and returns early on
        /// each failure. An OperationFailed event only maps the result to a UI state, and other
        /// event types change nothing.
        /// </summary>
        public void CardRead_Event(object sender, MsrOperationEventArgs e)
        {
            if (e.EventType == MsrEventType.CardRead) {
                // Set some properties of the class that may be accessed by other methods
                EntryMode = e.EntryMode;
                Result = e.Result;
                // Update GUI state
                UpdateUIDeviceState(DeviceState.Processing);
                IMarshaStateInfo msr = null;


                if (_tokentype == "100") {
                    FreewayService tsvc = new FreewayService();
                    tsvc.Url = _cfg.GetStringSetting("calretecUrl");
                    string storeId;
                    string terminalId;
                    // The credential lookup runs only when both ids are null; otherwise the
                    // instance ids are used as given.
                    if (scCfg != null && _terminalId == null && _storeID == null) {
                        WelsaLor.Util.Credentials[] creds = scCfg.getRemoteCreds();
                        if (creds != null && creds.Length == 1) {
                            storeId = creds[0].StoreID;
                            terminalId = creds[0].TerminalID;
                        } else {
                            storeId = _cfg.GetStringSetting("storeId");
                            terminalId = _cfg.GetStringSetting("terminalId");
                            _logger.LogMessage(MsrLogLevel.Warning, "Falling back to CardStor Credentials in Application Config.  This has been deprecated " +
                                "and may not work in the future");
                        }
                    } else {
                        storeId = _storeID;
                        terminalId = _terminalId;
                    }
                    // A null or empty client id falls back to the clientId setting.
                    string clientId = string.IsNullOrEmpty(_clientId) ? _cfg.GetStringSetting("clientId") : _clientId;
                    string cdb = GetCardData(e);
                    if(_enableMpcLookup) {
                        try {
                            // The mapping failure handling matches getTestToken: TokenError then
                            // Closed, the error code copied into token and _errorcode, and an
                            // early return.
                            msr = _mpcMapper.GetMPCMapping(_logger, null, storeId, null, null);
                            storeId = msr.StoreId;
                            terminalId = msr.TerminalId;
                        } catch(WelsaLor.MPCMapping.MPCException err) {
                            this.UpdateUIDeviceState(DeviceState.TokenError);
                            this.UpdateUIDeviceState(DeviceState.Closed);
                            FreewayDecision = "ERROR";
                            FreewayMessage = err.Message;
                            this.token = err.errorCode;
                            _errorcode = err.errorCode;
                            _logger.LogMessage(MsrLogLevel.Warning, err.Message);
                            return;
                        }
                    }
                    TokenizeResult tr;
                    try {
                        tr = tsvc.Tokenize(clientId, storeId, terminalId, cdb);
                        _nameOnCard = e.NameOnCard;
                        // The expiry is swapped from YYMM into MMYY; for example, 2612 becomes
                        // 1226, and a value shorter than four characters is kept unchanged. On
                        // this path the name and expiry are set only after Tokenize returns.
                        CardExpirationDate = e.GetCardExpiration();
                        // Get MMYY instead of YYMM
                        if (CardExpirationDate != null && CardExpirationDate.Length >= 4) CardExpirationDate = CardExpirationDate.Substring(2, 2) + CardExpirationDate.Substring(0, 2);
                        // HandleResponse runs inside the try, so an exception it throws is handled
                        // like a failed call.
                        if(_enableMpcLookup) {
                            _mpcMapper.HandleResponse(tr.ResponseCode, msr);
                        }
                    } catch (System.Exception err) {
                        UpdateUIDeviceState(DeviceState.Closed);
                        token = "ERROR";
                        _logger.LogMessage(MsrLogLevel.Trace, "Severe error communicating with Calretec tokenizer" + err.Message);
                        return;
                    }
                    if (tr == null) {
                        this.UpdateUIDeviceState(DeviceState.TokenError);
                        this.UpdateUIDeviceState(DeviceState.Closed);
                        token = "ERROR";
                        return;
                    } else {
                        // On failure only _errorcode changes, so the token keeps its previous
                        // value, which is null after ClearCachedTokenInfo.
                        if (tr.PanToken == null || !tr.Success) {           // PanToken is null when there is an error
                            _errorcode = tr.ResponseCode;
                            this.UpdateUIDeviceState(DeviceState.TokenError);
                            this.UpdateUIDeviceState(DeviceState.Closed);
                        } else {
                            this.UpdateUIDeviceState(DeviceState.TokenAvailable);
                            this.UpdateUIDeviceState(DeviceState.Closed);
                            token = tr.PanToken;
                            // Success records the fixed code 100 in _errorcode rather than
                            // ResponseCode.
                            _errorcode = "100";
                        }
                    }
                    // The Tokenize path ends here, so nothing below runs for type 100.
                    return;
                }
                // if not calretec


                CardStorService svc = new CardStorService();
                svc.Url = _cfg.GetStringSetting("cardStorUrl");
                CardStorRequest treq = new CardStorRequest();
                // Here the name and expiry are set before the request, so they are filled in even
                // when CardStor fails.
                _nameOnCard = e.NameOnCard;
                CardExpirationDate = e.GetCardExpiration();
                // Get MMYY instead of YYMM
                if (CardExpirationDate != null && CardExpirationDate.Length >= 4) CardExpirationDate = CardExpirationDate.Substring(2, 2) + CardExpirationDate.Substring(0, 2);
                string masterCard;
                if (scCfg != null && _terminalId == null && _storeID == null) {
                    WelsaLor.Util.Credentials[] creds = scCfg.getRemoteCreds();
                    if (creds != null && creds.Length == 1) {
                        treq.storeId = creds[0].StoreID;
                        treq.terminalId = creds[0].TerminalID;
                    } else {
                        treq.storeId = _cfg.GetStringSetting("storeId");
                        treq.terminalId = _cfg.GetStringSetting("terminalId");
                        _logger.LogMessage(MsrLogLevel.Warning, "Falling back to CardStor Credentials in Application Config.  This has been deprecated " +
                            "and may not work in the future");
                    }
                } else {
                    treq.storeId = _storeID;
                    treq.terminalId = _terminalId;
                }
                if (_enableMpcLookup) {
                    try {
                        msr = _mpcMapper.GetMPCMapping(_logger, null, treq.storeId, null, null);
                        treq.storeId = msr.StoreId;
                        treq.terminalId = msr.TerminalId;
                    } catch (WelsaLor.MPCMapping.MPCException err) {
                        this.UpdateUIDeviceState(DeviceState.TokenError);
                        this.UpdateUIDeviceState(DeviceState.Closed);
                        FreewayDecision = "ERROR";
                        FreewayMessage = err.Message;
                        this.token = err.errorCode;
                        _errorcode = err.errorCode;
                        _logger.LogMessage(MsrLogLevel.Warning, err.Message);
                        return;
                    }
                }
                treq.clientId = string.IsNullOrEmpty(_clientId) ? _cfg.GetStringSetting("clientId") : _clientId;
                treq.operation = "create";
                // The type is sent unchanged, without the default that getTestToken applies.
                treq.type = _tokentype;
                treq.card = new Card();
                treq.card.cardType = e.CardType;
                treq.card.pinBlock = e.PinBlock;
                treq.card.pinKsn = e.PinKsn;
                // dynExp is Y only when TokenDynExp equals true, and N otherwise.
                treq.dynExp = _transreq.TokenDynExp == true ? "Y" : "N";
                treq.pos = new Pos();
                treq.pos.registerNumber = "0";
                treq.pos.track1 = e.GetTrack1String();
                treq.pos.track1e = e.Track1Encrypted;
                treq.pos.track1len = e.GetTrack1PlaintextLengthString();
                treq.pos.track2 = e.GetTrack2String();
                treq.pos.track2e = e.Track2Encrypted;
                treq.pos.track2len = e.GetTrack2PlaintextLengthString();
                treq.pos.entryMode = e.GetEntryModeString();
                treq.pos.encMode = e.GetEncryptionModeString();
                treq.pos.chipData = e.GetChipDataString();
                treq.pos.msrType = e.MsrType;
                treq.pos.trackKsn = e.TrackKsn;
                treq.pos.tracke = e.TrackBothEncrypted;
                // The masked PAN and the device are passed to Moniker.VerifyMoniker. Its returned
                // request replaces treq for both the log line and the submit.
                masterCard = e.GetMaskedPan(2, 0, '*');
                treq = Moniker.VerifyMoniker(treq, masterCard, _device);

                _logger.LogMessage(MsrLogLevel.Trace, "CardStor Request: " + ScrubbingSerializer.SerializeToXml(treq, ObjectLogMode.OneLine));
                CardStorResponse resp;
                try {
                    resp = svc.Submit(treq);
                    _logger.LogMessage(MsrLogLevel.Trace, "CardStor Response: " + ScrubbingSerializer.SerializeToXml(resp, ObjectLogMode.OneLine));
                    if(_enableMpcLookup) {
                        _mpcMapper.HandleResponse(resp.reasonCode, msr);
                    }
                } catch (System.Exception err) {
                    this.UpdateUIDeviceState(DeviceState.Closed);
                    token = "ERROR";
                    this._cdb = GetCardData(e);
                    this._maskedCardNumber = e.GetMaskedPan(6, 4, (char)0x30);
                    _logger.LogMessage(MsrLogLevel.Trace, "Severe error communicating with Cardstor" + err.Message);
                    return;
                }
                if (resp == null) {
                    this.UpdateUIDeviceState(DeviceState.TokenError);
                    this.UpdateUIDeviceState(DeviceState.Closed);
                    token = "ERROR";
                    return;
                }
                this.FreewayDecision = resp.decision;
                this.FreewayMessage = resp.responseMessage;
                this.RequestId = resp.requestId;
                // A reply without token information stores the reason code as the token and leaves
                // _errorcode unchanged. A reply with token information also copies the expiry,
                // masked number, reason code and brand.
                if (resp.tokenInformation == null) {
                    this.token = resp.reasonCode;
                    this.UpdateUIDeviceState(DeviceState.TokenError);
                    this.UpdateUIDeviceState(DeviceState.Closed);
                } else {
                    this.UpdateUIDeviceState(DeviceState.TokenAvailable);
                    this.UpdateUIDeviceState(DeviceState.Closed);
                    this.token = resp.tokenInformation.token;
                    _expiryDate = resp.tokenInformation.tokenExpiration;
                    _maskedCardNumber = resp.tokenInformation.accountNumberMasked;
                    _errorcode = resp.reasonCode;
                    Brand = resp.tokenInformation.brand;
                }
            }
            // This check runs after the CardRead block too, but an event has one type, so at most
            // one block acts. UserCancel sends UserCancel, any other non-success result sends
            // Error, and Success sends nothing.
            if ((e as MsrOperationEventArgs).EventType == MsrEventType.OperationFailed)
            {
                Result = e.Result;
                if (e.Result.Value == MsrOperationResult.UserCancel)
                {
                    UpdateUIDeviceState(DeviceState.UserCancel);
                }
                else if (e.Result.Value != MsrOperationResult.Success)
                {
                    UpdateUIDeviceState(DeviceState.Error);
                }
            }
        }
    }
}
