/*
 * Turns point-of-sale transaction requests into gateway request messages, sends them through a
 * SOAP client, and maps the replies back into a TransactionResponse (keyed, token and follow-up
 * paths) or into FigaroAuthorizeResponseData (swiped device path). Every send goes through
 * RunFreewayRequestInternal. That method can answer without sending when force-offline applies or
 * MPC mapping fails, and on any exception from the send it offers the request to the TOR queue and
 * returns a fixed failure reply. Static settings are read from configuration once, when the type
 * is first used. The instance fields _didAuth and _requestId are written after each accepted
 * reply, and _didAuth also gates the asset-management activation check.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Configuration;
using System.Threading;
using System.Net;
using WelsaLor.Util;
using WelsaLor.Utilities;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using WelsaLor.TOR;
using MsrLib;
using PellaRen.Components.Tor;
using PellaRen.AssetManagement.Client;
using WelsaLor.MPCMapping;

namespace WelsaLor
{
    /// <summary>
    /// An instance holds the configuration helper, the activation client and the loggers it was
    /// constructed with, plus _didAuth and _requestId. _didAuth is set to true on an accepted reply
    /// and is never reset. So once any request on an instance is accepted, every later call whose
    /// RunTransaction returns without throwing also triggers the activation check when MPC lookup
    /// is off.
    /// </summary>
    public class FigaroFreewayDispatcher
    {
        /// <summary>
        /// These three values are the only results the constructor can store in
        /// _incrementalAuthMode. "reauth" is also what a missing or unrecognised
        /// incrementalAuthType setting falls back to.
        /// </summary>
        public const string AuthTypeReauth = "reauth";
        public const string AuthTypeAdjustment = "adjustment";
        public const string AuthTypeCommerceReauthorize = "reauthorize";
        /// <summary>
        /// Used as the initial ccAuthService.authType whenever a verbal authorization code is
        /// present. GetAuthMode returns it only after every "link" case has been ruled out.
        /// </summary>
        private const string AuthTypeVerbal = "verbal";
        /// <summary>
        /// Can be null. The activation check after an accepted reply uses a null-conditional call,
        /// so a missing client just skips that step.
        /// </summary>
        private DeviceServiceAssetManagementClient _amaClient;

        /// <summary>
        /// The static settings here are read once, during type initialisation, and are not
        /// reassigned in this class. _enableMpcLookup turns on store and terminal remapping before
        /// each send and turns off the activation check after acceptance.
        /// </summary>
        static bool _enableMpcLookup = ConfigurationManagerEx.GetBooleanSetting("EnableMpcLookup", false);
        /// <summary>
        /// Gates the "chiptc" authType in both GetAuthMode and the swiped auth path. While it is
        /// off, chip data is never Base64-decoded for this check.
        /// </summary>
        static bool _allowChipTc = ConfigurationManagerEx.GetBooleanSetting("saf.sendGen2chipdata", false);
        /// <summary>
        /// One mapper is shared by every dispatcher instance. It resolves store and terminal before
        /// a request and receives the reply's reason code afterwards, together with the mapping
        /// used.
        /// </summary>
        static MPCMapper _mpcMapper = new MPCMapper();
        /// <summary>
        /// Fallback for CheckReturnFee when a check receipt reply carries no return fee of its own.
        /// </summary>
        static string _defaultCheckReturnFee = ConfigurationManagerEx.GetStringSetting("check.returnFee", "");

        /// <summary>
        /// Supplies the gateway URL, the timeouts, the overrideCardType flag, and the settings
        /// object passed to the donation disclaimer lookup.
        /// </summary>
        private readonly Util.ConfigHelper _syscfg;
        private readonly Utilities.ILoggerInterface _logger;
        /// <summary>
        /// Optional. Every use goes through ?., so a null entry only skips the pretty-printed
        /// request, response and exception logging.
        /// </summary>
        private readonly Utilities.LogEntry _entry;
        /// <summary>
        /// When set, this names a different configuration key to read the server URL from. It is a
        /// key name, not a URL; when null, the "freewayUrl" key is used.
        /// </summary>
        private readonly string _alternateServerUrlConfig;

        /// <summary>
        /// Lower-cased once so that PickPreferreconciliationID can match lower-case case labels.
        /// For example, "ProcessorTransactionID" in configuration becomes "processortransactionid"
        /// and selects the processor ID.
        /// </summary>
        private static string reconciliationIDMode = ConfigurationManagerEx.GetStringSetting("reconciliationIDMode", "reconciliationID").ToLower();
        private const string MASKEDFORSECURITY = "MaskedForSecurity";

        /// <summary>
        /// Only RunFreewayRequestInternal writes _requestId and _didAuth, and only for a reply
        /// whose decision is exactly "ACCEPT". Declines and failures leave the previous values in
        /// place.
        /// </summary>
        string _requestId;
        bool _didAuth = false;
        /// <summary>
        /// Fixed at construction to one of the three AuthType constants. The == comparisons in
        /// SetupAuthService and GetAuthMode therefore compare against exactly those strings.
        /// </summary>
        readonly string _incrementalAuthMode;

        static readonly bool supportMLTOKENS = ConfigurationManagerEx.GetBooleanSetting("supportMLTokenType", false);

        public FigaroFreewayDispatcher(Util.ConfigHelper syscfg, DeviceServiceAssetManagementClient amaClient, Utilities.ILoggerInterface logger, Utilities.LogEntry entry = null, string alternateServerUrlConfig = null)
        {
            _syscfg = syscfg;
            _logger = logger;
            _entry = entry;
            _alternateServerUrlConfig = alternateServerUrlConfig;
            _amaClient = amaClient;

            // Read straight from appSettings and compared case-insensitively. "ADJUSTMENT" stores
            // "adjustment", "Reauthorize" stores "reauthorize", and null, empty or any other text
            // stores "reauth".
            string mode = ConfigurationManager.AppSettings["incrementalAuthType"];
            if (mode != null && string.Compare(mode, AuthTypeAdjustment, true) == 0)
                _incrementalAuthMode = AuthTypeAdjustment;
            else if (mode != null && string.Compare(mode, AuthTypeCommerceReauthorize, true) == 0)
                _incrementalAuthMode = AuthTypeCommerceReauthorize;
            else
                _incrementalAuthMode = AuthTypeReauth;
        }

        private const bool DEFAULT_SUPPORTMLTOKENS = false;
        private const string CONFIGKEY_SUPPORTMLTOKENS = "supportMLTokenType";
        private const int DEFAULT_SLEEPMILLISECONDSFOROFFLINERESPONSE = 5000;
        private const string CONFIGKEY_SLEEPMILLISECONDSFOROFFLINERESPONSE = "forceOfflineWait";
        /// <summary>
        /// Time the thread blocks before returning the forced-offline reply: 5000 ms unless
        /// forceOfflineWait is configured.
        /// </summary>
        private readonly static int SleepMillisecondsForOfflineResponse = ConfigurationManagerEx.GetIntSetting(CONFIGKEY_SLEEPMILLISECONDSFOROFFLINERESPONSE, DEFAULT_SLEEPMILLISECONDSFOROFFLINERESPONSE);


        /// <summary>
        /// A single reply object per dispatcher, returned as-is from both catch blocks in
        /// RunFreewayRequestInternal. Its "FAILURE" decision becomes "F" once the response mappers
        /// keep only the first character.
        /// </summary>
        private readonly ReplyMessage OfflineDeclineFailureReply = new ReplyMessage { decision = "FAILURE", reasonCode = (string)ErrorCode.OfflineDecline };

        public ReplyMessage RunFreewayRequest(RequestMessage rm, bool alwaysGoOnline)
        {
            // This check runs before the request is sent, so a request carrying a voidService
            // never reaches the gateway. Void requests must go through RunFreewayVoid.
            if (rm.voidService != null)
            {
                throw new ApplicationException(ResourceStrings.ResourceStrings.Use_RunFreewayVoid_Instead_Of_RunFreewayRequest);
            }
            // PerformFollowupRequest uses this guarded entry. AuthorizePayment,
            // AuthorizePaymentSwiped and MakeAuthorizeResponseData call the internal method
            // directly, so a void built by MakeRefund on those paths does not pass through this
            // check.
            return RunFreewayRequestInternal(rm, alwaysGoOnline);
        }

        /// <summary>
        /// Sends one request and converts transport and gateway exceptions into a reply instead of
        /// rethrowing them. Force-offline gives decision "F", an MPC mapping error gives "E", and
        /// any exception inside the send block gives the shared failure reply after a TOR attempt.
        /// Otherwise the gateway reply is returned unchanged. Work done before the try block
        /// (config reads, SetTorKeys, request logging) is not covered by these catches.
        /// </summary>
        private ReplyMessage RunFreewayRequestInternal(RequestMessage rm, bool alwaysGoOnline)
        {
            // we should not force Tor if SAF is enabled
            bool safEnabled = false;
            // A non-empty safRequestId marks the request as store-and-forward. Only this flag and
            // alwaysGoOnline are passed to the force-offline decision.
            if (rm.offlineControl != null && !string.IsNullOrEmpty(rm.offlineControl.safRequestId))
            {
                safEnabled = true;
            }

            // When force-offline applies, nothing is sent and nothing is queued for TOR. The
            // thread blocks for SleepMillisecondsForOfflineResponse (5000 ms by default) and then
            // returns decision "F" with the ForceOffline reason code.
            if (FCCOfflineTrackerTool.IsForceOffline(alwaysGoOnline, safEnabled))
            {
                System.Threading.Thread.Sleep(SleepMillisecondsForOfflineResponse);
                return new ReplyMessage { decision = "F", reasonCode = (string)ErrorCode.ForceOffline };
            }

            // Runs before MPC remapping, logging and sending. Whatever it changes on rm is
            // therefore part of the request that DoTor may later hand to the TOR queue.
            rm.SetTorKeys(true);

            IMarshaStateInfo marshaInfo = null;
            FreewayConfiguration cfg;
            ReplyMessage reply;

            // The mapped store and terminal replace the request's values before cfg is built. The
            // gateway configuration, the logs and any TOR entry all carry the mapped values; the
            // workstation ID comes from clientMetadata when present.
            if (_enableMpcLookup)
            {
                try
                {
                    marshaInfo = _mpcMapper.GetMPCMapping(this._logger, null, rm.storeId, null, rm.clientMetadata?.workstationId);
                    rm.storeId = marshaInfo.StoreId;
                    rm.terminalId = marshaInfo.TerminalId;
                }
                catch (MPCMapping.MPCException t)
                {
                    // A mapping failure returns decision "E" with the exception's error code. The
                    // request is not sent, not logged and not queued for TOR.
                    reply = new ReplyMessage();
                    reply.decision = "E";
                    reply.reasonCode = (string)t.errorCode;
                    return reply;
                }
            }

            cfg = new FreewayConfiguration();
            // _alternateServerUrlConfig holds a configuration key, so setting it switches which
            // setting supplies the URL rather than supplying the URL itself.
            cfg.ServerUrl = _syscfg.GetStringSetting(_alternateServerUrlConfig ?? "freewayUrl");
            cfg.ClientId = rm.clientId;
            cfg.StoreId = rm.storeId;
            cfg.TerminalId = rm.terminalId;
            cfg.MixCredentials = CredentialMixMode.useRequestCredentialsWithOverrides;
            // The base timeout is 35 unless freewayTimeout is configured. The scanned case below
            // can raise it.
            cfg.Timeout = _syscfg.GetIntSetting("freewayTimeout", 35);

            // override cfg.Timeout only for scannedCardType transactions specified in key pad type request.
            if (rm.pos?.entryMode == "scanned" || CardType.IsScannedCardType(rm?.card?.cardType, ConfigurationManager.AppSettings))
            {
                // Scanned payments use the secondary timeout but never go below the literal 35.
                // freewaySecondaryTimeout = 20 still yields 35, and 90 yields 90, whatever
                // freewayTimeout is set to. The test matches either a "scanned" pos entry mode or
                // a card type recognised as scanned.
                var _Secondary_Timeout = _syscfg.GetIntSetting("freewaySecondaryTimeout", 60);
                cfg.Timeout = Math.Max(_Secondary_Timeout, 35);
            }

            // The request goes to both sinks through ScrubbingSerializer: as one line at
            // diagnostic level to the logger, and pretty-printed to the log entry. The reply is
            // logged the same way after the call.
            if (_logger != null)
                _logger.LogMessage(MsrLib.Logging.MsrLogLevel.DiagnosticOnly, "FW Q: " + ScrubbingSerializer.SerializeToXml(rm, ObjectLogMode.OneLine));

            _entry?.LogMessage("FreewayRequest", ScrubbingSerializer.SerializeToXml(rm, ObjectLogMode.PrettyPrint));

            try
            {
                // A new SOAP client is created for every call, so the dispatcher keeps no
                // connection between requests.
                SoapClient freewayClient = new SoapClient();
                reply = freewayClient.RunTransaction(cfg, rm);
                // Only the exact decision "ACCEPT" records the request ID and marks the dispatcher
                // as authorised. A null reply skips this check instead of throwing.
                if (reply != null && reply.decision == "ACCEPT")
                {
                    _didAuth = true;
                    _requestId = reply.requestID;
                }
                if (_logger != null)
                    _logger.LogMessage(MsrLib.Logging.MsrLogLevel.DiagnosticOnly, "FW A: " + ScrubbingSerializer.SerializeToXml(reply, ObjectLogMode.OneLine));
                _entry?.LogMessage("FreewayResponse", ScrubbingSerializer.SerializeToXml(reply, ObjectLogMode.PrettyPrint));

                // With MPC lookup on, the mapper receives the reply's reason code together with
                // the mapping obtained before the send.
                if (_enableMpcLookup)
                {
                    _mpcMapper.HandleResponse(reply.reasonCode, marshaInfo);
                }

                // The activation check runs only when MPC lookup is off and some earlier or
                // current reply on this instance was accepted. An empty clientId is passed as
                // null, and the call's return value is not used.
                if (!_enableMpcLookup && _didAuth)
                {
                    _amaClient?.CheckAmaActivationAsync(rm.storeId, rm.terminalId, string.IsNullOrEmpty(rm.clientId) ? null : rm.clientId);
                }
            }
            catch (WebException webex)
            {
                // A network failure is logged with its WebException status. The request and cfg
                // are then offered to the TOR queue, and the caller gets the shared
                // offline-decline reply whether or not the queue accepts it.
                if (_logger != null)
                    _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, string.Format("FreewayCommFailure - {0}: {1}", webex.Status, webex.Message));
                _entry?.LogMessage("FreewayCommFailure", string.Format("{0}: {1}", webex.Status, webex.Message));

                DoTor(webex, rm, cfg);

                reply = OfflineDeclineFailureReply;
            }
            catch (Exception t)
            {
                // Any other exception takes the same route. Because WebException is caught above,
                // the cast on the DoTor line always yields null here, so DoTor passes a null
                // exception for these failures.
                if (_logger != null)
                    _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "FW F: " + t.ToString()); ;
                _entry?.LogMessage(t);

                DoTor(t as WebException, rm, cfg);

                reply = OfflineDeclineFailureReply;
            }
            return reply;
        }
        /// <summary>
        /// Offers the failed request to the TORQueue singleton. A false result is logged as
        /// ineligible at diagnostic level. Any exception from the queue is logged and swallowed, so
        /// the caller still receives the failure reply.
        /// </summary>
        private void DoTor(System.Net.WebException webex, RequestMessage rm, FreewayConfiguration cfg)
        {
            try
            {
                if (!TORQueue.Instance.TryEnqueue(webex, rm, cfg))
                {
                    _logger?.LogMessage(MsrLib.Logging.MsrLogLevel.DiagnosticOnly, "Request ineligible for TOR");
                }
            }
            catch (Exception t)
            {
                _logger?.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Failed to enqueue a TOR request: " + t.ToString());
                _entry?.LogMessage(t);
            }
        }


        /// <summary>
        /// Returns null when the authorize data has no host response data.
        /// TransactionResponseFromAuthorizeResponseData passes that null straight to
        /// SetResponseCardData. Otherwise it copies decision, processor, approval, EMV, MAC and key
        /// fields into a CardDataBlockObject and returns its CardDataBlock.
        /// </summary>
        static CardDataBlock CardDataBlockFromAuthorizeResponseData(FigaroAuthorizeResponseData ard)
        {
            MsrLib.HostResponseData hrd = ard.HostResponseData;
            if (hrd == null)
                return null;

            CardDataBlockObject cdbo = new CardDataBlockObject();
            cdbo.MagicCookie = hrd.MagicCookie;
            cdbo.CardType = ard.cardType;
            cdbo.FreewayDecision = ard.Decision;
            cdbo.FreewayResult = ard.ReasonCode;
            cdbo.ProcessorResult = hrd.ProcessorResponseCode;
            cdbo.ProcessorMessage = hrd.Message;
            cdbo.ApprovalCode = hrd.ApprovalCode;
            // Uses the current culture's currency digit count but invariant separators. With two
            // digits, 12.5 becomes "12.50" and never "12,50".
            cdbo.ApprovedAmount = hrd.ApprovedAmount.ToString(string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
            cdbo.EmvData = ard.chipData;
            if (hrd.MsrControlReply != null)
            {
                // The raw control reply bytes travel as Base64 text. When they are absent,
                // MsrControlData is left unset.
                cdbo.MsrControlData = Convert.ToBase64String(hrd.MsrControlReply);
            }
            cdbo.MacValue = hrd.Mac;
            cdbo.MacKey = hrd.MacKey;
            cdbo.PinKey = hrd.PinKey;
            cdbo.FieldKey = hrd.FieldKey;
            cdbo.HostControlData = hrd.HostControlData;
            return cdbo.CardDataBlock;
        }

        /// <summary>
        /// Converts swiped-path authorize data into the TransactionResponse shape that the keyed
        /// path produces. It reads HostResponseData without a null check, and
        /// MakeAuthorizeResponseData always sets that object, so data built there can be passed
        /// safely.
        /// </summary>
        public TransactionResponse TransactionResponseFromAuthorizeResponseData(FigaroAuthorizeResponseData ard, string defaultCardType = null)
        {
            MsrLib.HostResponseData hrd = ard.HostResponseData;
            TransactionResponse tr = new TransactionResponse();
            tr.RequestId = ard.RequestId;
            tr.AccountBalance = ard.AccountBalance;
            tr.CvCode = ard.CvCode;
            tr.CvCodeRaw = ard.CvCodeRaw;
            tr.AvsCode = ard.AvsCode;
            tr.AvsCodeRaw = ard.AvsCodeRaw;
            // Formatted with the "u" universal sortable pattern. DateTime.ToString("u") does not
            // convert the value to UTC first.
            tr.ApprovalDate = hrd.TransactionDateTime.ToString("u");
            tr.ApprovalCode = hrd.ApprovalCode;
            tr.ApprovedAmount = hrd.ApprovedAmount;
            tr.MaskedCardNumber = ard.accountNumberMasked;
            tr.Token = ard.token;
            tr.TokenExpiration = ard.tokenExpirationDate;
            tr.ExpiryDate = ard.expiryDate;
            tr.ChipData = ard.chipData;
            tr.ExchangeRate = ard.exchangeRate;
            tr.ForeignAmount = ard.foreignAmount;
            tr.ForeignCurrency = ard.foreignCurrency;
            tr.ForeignCurrencyAlpha = ard.foreignCurrencyAlpha;
            tr.ForeignCurrencyScale = ard.foreignCurrencyScale;
            tr.Margin = ard.margin;
            tr.DccElected = ard.useDCC;
            // Only the first character of the decision is kept: "ACCEPT" becomes "A" and the
            // shared "FAILURE" reply becomes "F".
            tr.Decision = ard.Decision.Substring(0, 1);
            tr.ErrorCode = ard.ReasonCode;
            tr.Message = hrd.Message;
            tr.Brand = ard.CardBrand;
            tr.Network = ard.network;
            tr.NetworkProgramId = ard.networkProgramId;
            tr.ReconciliationId = ard.reconciliationId;

            CardDataBlock cdb = CardDataBlockFromAuthorizeResponseData(ard);
            if (cdb != null)
            {
                // The card type written into the block prefers the type Freeway reported. When
                // that is null or whitespace, defaultCardType is used, which may itself be null.
                // Nothing is written when there is no block.
                cdb[CardDataField.cardType] = !string.IsNullOrWhiteSpace(ard.CardTypeFromFreeway) ? ard.CardTypeFromFreeway : defaultCardType;
            }
            tr.SetResponseCardData(cdb);
            // In this file ard.Track2 is set only in the ValueLink branch of
            // MakeAuthorizeResponseData, and only when the unencrypted-PAN flag is on and the
            // request had track2.
            tr.Track2 = ard.Track2;

            return tr;
        }

        /// <summary>
        /// Builds a request for the non-swiped path. Card details are sent only when there is no
        /// earlier RequestId; otherwise that ID is referenced. Refunds get a credit or void
        /// service, and other requests get auth and/or capture according to the TransactionMode
        /// flags. The send uses the internal method, and the reply is mapped with the original
        /// request so that tip, cash back, donation, scanned and gift-card handling apply.
        /// </summary>
        public TransactionResponse AuthorizePayment(TransactionRequest treq, bool alwaysGoOnline)
        {
            RequestMessage rm = new RequestMessage();
            rm.clientId = treq.ClientId;
            rm.storeId = treq.StoreId;
            rm.terminalId = treq.TerminalId;
            rm.merchantReferenceCode = treq.MerchantReferenceCode;
            rm.clientMetadata = new ClientMetadata
            {
                applicationName = treq.ClientApplication,
                applicationVersion = treq.ClientApplicationVersion,
                environment = treq.ClientVersion,
                sellingSystemName = treq.SellingSystemName,
                sellingSystemVersion = treq.SellingSystemVersion,
                sellingMiddlewareName = treq.SellingSystemMiddlewareName,
                sellingMiddlewareVersion = treq.SellingSystemMiddlewareVersion
            };
            rm.comments = treq.ClientEnvironment;
            rm.dcc = treq.DccOptions;
            // GetHotelData also sets clerkId and billTo from the request. SAFSetOfflineField fills
            // offlineControl, which RunFreewayRequestInternal then inspects for a SAF request ID.
            GetHotelData(rm, treq);
            SAFSetOfflineField(treq, rm);

            rm.items = treq.Items;

            rm.card = new Card();
            // Without an earlier RequestId the raw card is sent and orderRequestID is set to
            // empty. With one, the Card object stays empty and the gateway works from the
            // referenced order.
            if (string.IsNullOrEmpty(treq.RequestId))
            {
                rm.card.issuer = treq.IssuerCode;
                rm.card.accountNumber = treq.CardNumber;
                // ExpiryDate is treated as MMYY: "0411" gives month "04" and year "11".
                rm.card.expirationMonth = treq.ExpiryDate != null ? treq.ExpiryDate.Substring(0, 2) : null;
                rm.card.expirationYear = treq.ExpiryDate != null ? treq.ExpiryDate.Substring(2, 2) : null;
                rm.card.cvNumber = treq.CvNumber;
                rm.card.pass = treq.CardPassword;
                rm.card.cardType = CardNumber.IsMlToken(treq) ? "mltoken" : treq.CardType; // ML Cardtype ovverrided
                rm.orderRequestID = "";
            }
            else
                rm.orderRequestID = treq.RequestId;

            // Optional amounts are formatted only when present, using the same invariant culture
            // with the current culture's currency digits. With two digits, a tax of 1.5 is sent as
            // "1.50", and a missing tip stays null.
            rm.purchaseTotals = new PurchaseTotals
            {
                chargeAmount = treq.TransactionAmount.ToString(string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture),
                taxTotal = treq.TaxAmount?.ToString(string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture),
                tipAmount = treq.TipAmount?.ToString(string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture),
                cashBackAmount = treq.CashBackAmount?.ToString(string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture),
                currency = treq.Currency?.ToString(),
            };

            // A donation block is added only for a positive amount. When no prompt method is
            // given, it defaults to DonationPromptMethod.other.
            if (treq.DonationAmount.HasValue && treq.DonationAmount > 0)
            {
                rm.purchaseTotals.donationTotal = treq.DonationAmount?.ToString(string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
                rm.purchaseTotals.donationDetail = new DonationDetail
                {
                    providerId = treq.DonationProvider,
                    promptMethod = string.IsNullOrEmpty(treq.DonationPromptMethod) ? DonationPromptMethod.other.ToString() : treq.DonationPromptMethod,
                    charityMerchantNumber = treq.DonationCharityMerchantNumber
                };
            }

            // Refunds go only to MakeRefund and never get auth or capture services. Other requests
            // can get both when TransactionMode carries both flags.
            if (treq.IsRefund)
                MakeRefund(rm, treq);
            else
            {
                SetupAuthService(treq, rm);
                if (EnableCaptureService(treq))
                {
                    rm.ccCaptureService = new CCCaptureService
                    {
                        run = "true",
                        industryDatatype = treq.IndustryDataType,
                        businessDate = treq.BusinessDate
                    };
                }
            }
            // Runs for refunds as well, so a refund with a TokenType also requests a token.
            CreateToken(treq, rm);
            // When no invoice date is supplied, the current UTC time in "u" format is sent.
            rm.invoiceHeader = new InvoiceHeader
            {
                invoiceNumber = treq.InvoiceNumber,
                invoiceDate = treq.InvoiceDate ?? DateTime.UtcNow.ToString("u"),
                customerPO = treq.CustomerPONumber,
                purchaserOrderDate = treq.CustomerPODate,
                purchaserCode = treq.CustomerCode                
            };

            // Check payments are recognised by a case-insensitive "check" card type. This
            // overwrites any card type set above, including "mltoken", and fills the check block
            // from the request's check fields.
            if (treq.CardType != null && treq.CardType.ToLower() == "check")
            {
                rm.card.cardType = treq.CardType;

                rm.check = rm.check ?? new Check();

                // "Y" only when CheckAch is true; null or false both send "N". An unmapped
                // CheckType leaves checkType null.
                rm.check.achAccepted = treq.CheckAch == true ? "Y" : "N";
                rm.check.readerStatus = treq.CheckReaderStatus;
                rm.check.checkType = GetCheckTypeCode(treq.CheckType);
                rm.check.fullMicr = treq.CheckMicr;
                rm.check.bankTransitNumber = treq.CheckBankTransitNumber;
                rm.check.accountNumber = treq.CheckAccountNumber;
                rm.check.checkNumber = treq.CheckNumber;
            }

            // pos is always created fresh here with cardPresent "N" and no entry mode. On this
            // path RunFreewayRequestInternal's scanned timeout can therefore only be selected by
            // the card-type test.
            rm.pos = new Pos
            {
                cardPresent = "N",
                chipData = treq.ChipData,
                paymentDate = treq.PaymentDate,
                registerNumber = treq.RegisterNumber,
                sigData = treq.SigData
            };

            // Null when PaymentMethod is empty; otherwise PaymentMethod is carried in field1.
            rm.merchantDefinedData = MakeMerchantDefinedData(treq);

            return ReplyMessageToTransactionResponse(RunFreewayRequestInternal(rm, alwaysGoOnline), treq);
        }

        /// <summary>
        /// Maps each listed CheckType to the single-letter code sent as checkType. Any other value,
        /// including an unset enum default not in the list, returns null.
        /// </summary>
        private string GetCheckTypeCode(CheckType checkType)
        {
            switch (checkType)
            {
                case CheckType.Cash: return "M";
                case CheckType.Company: return "C";
                case CheckType.Government: return "G";
                case CheckType.Payroll: return "S";
                case CheckType.Personal: return "P";
                case CheckType.Travelers: return "X";
                default: return null;
            }
        }

        private MerchantDefinedData MakeMerchantDefinedData(TransactionRequest treq)
        {
            if (string.IsNullOrEmpty(treq.PaymentMethod))
            {
                return null;
            }

            return new MerchantDefinedData
            {
                field1 = treq.PaymentMethod
            };
        }

        /// <summary>
        /// A Void refund gets a void service and drops purchaseTotals. Every other type gets a
        /// credit service whose offline flag mirrors treq.Offline. Stored-value types set
        /// transType, FullVoid sets neither transType nor industry data, and all remaining types
        /// pass IndustryDataType.
        /// </summary>
        private void MakeRefund(RequestMessage req, TransactionRequest treq)
        {
            if (treq.TransactionType == TransactionType.Void)
            {
                req.voidService = new VoidService
                {
                    run = "true",
                    offline = treq.Offline ? "Y" : "N"
                };
                // In AuthorizePayment this runs after the totals are built, so the void carries
                // none. AuthorizePaymentSwiped builds purchaseTotals after calling MakeRefund, so
                // on that path the totals are assigned again.
                req.purchaseTotals = null;
            }
            else
            {
                req.ccCreditService = new CCCreditService
                {
                    run = "true",
                    offline = treq.Offline ? "Y" : "N",
                    commerceIndicator = GetCommerceTypeCode(treq.CommerceIndicator),
                    businessDate = treq.BusinessDate
                };
                // Activate, Reload, Issue and Payment map to the matching lower-case transType.
                // The default branch covers Return and any other type that reaches here.
                switch (treq.TransactionType)
                {
                    case TransactionType.Activate:
                        req.ccCreditService.transType = "activate";
                        break;
                    case TransactionType.Reload:
                        req.ccCreditService.transType = "reload";
                        break;
                    case TransactionType.Issue:
                        req.ccCreditService.transType = "issue";
                        break;
                    case TransactionType.Payment:
                        req.ccCreditService.transType = "payment";
                        break;
                    case TransactionType.FullVoid:
                        break;
                    default:
                        req.ccCreditService.industryDatatype = treq.IndustryDataType;
                        break;
                }
            }
        }

        /// <summary>
        /// Adds an auth service only when TransactionMode contains the AuthOnly flag. The verbal
        /// authType set in the initializer is replaced later by GetAuthMode, so GetAuthMode alone
        /// decides the final authType on this path.
        /// </summary>
        private void SetupAuthService(TransactionRequest treq, RequestMessage req)
        {
            if (EnableAuthService(treq))
            {
                req.ccAuthService = new CCAuthService
                {
                    run = "true",
                    recurring = treq.Recurring != null ? (treq.Recurring.Value ? "Y" : "N") : null,
                    commerceIndicator = GetCommerceTypeCode(treq.CommerceIndicator),
                    industryDatatype = treq.IndustryDataType,
                    allowPartial = treq.AllowPartial,
                    verbalAuthCode = treq.VerbalAuthCode,
                    enableAVS = treq.EnableAVS,
                    offline = treq.Offline ? "Y" : "N",
                    authType = !string.IsNullOrEmpty(treq.VerbalAuthCode) ? AuthTypeVerbal : null
                };

                if (treq.InstallmentCount != null)
                {
                    req.ccAuthService.installmentCount = treq.InstallmentCount.Value.ToString();
                }

                if (treq.InstallmentNumber != null)
                {
                    req.ccAuthService.installmentNumber = treq.InstallmentNumber.Value.ToString();
                }

                // DelayedCharges forces commerceIndicator "delayed". Cashout, Inquiry and
                // Deactivate set transType instead, and at most one of these branches runs.
                if (treq.TransactionType == TransactionType.DelayedCharges)
                {
                    req.ccAuthService.commerceIndicator = "delayed";
                }
                else if (treq.TransactionType == TransactionType.Cashout)
                {
                    req.ccAuthService.transType = "cashout";
                }
                else if (treq.TransactionType == TransactionType.Inquiry)
                {
                    req.ccAuthService.transType = "inquiry";
                }
                else if (treq.TransactionType == TransactionType.Deactivate)
                {
                    req.ccAuthService.transType = "deactivate";
                }

                // Overwrites the initializer's authType. A verbal code still ends up as "verbal"
                // unless one of GetAuthMode's "link" cases applies first.
                req.ccAuthService.authType = GetAuthMode(treq);

                // Fills "reauthorize" only when no commerce indicator was mapped. Example: an
                // AuthOnly request with an earlier RequestId and incrementalAuthType "reauthorize"
                // gets commerceIndicator "reauthorize" here and authType "link" from GetAuthMode.
                // TransactionMode must equal AuthOnly exactly; a combined auth+capture mode does
                // not match.
                if (string.IsNullOrEmpty(req.ccAuthService.commerceIndicator) && treq.RequestId != null && treq.TransactionMode == TransactionMode.AuthOnly && _incrementalAuthMode == AuthTypeCommerceReauthorize)
                {
                    req.ccAuthService.commerceIndicator = "reauthorize";
                }
            }
        }

        /// <summary>
        /// Tests the cases in a fixed order and returns the first match, or null. The "link" cases
        /// come first, so a NoShow with a verbal code still returns "link". A verbal code beats the
        /// incremental modes, and chip TC is checked last. Example with mode "reauth": an earlier
        /// RequestId, TransactionMode exactly AuthOnly and IndustryDataType "hotel" returns
        /// "adjustment", while the same request without "hotel" returns "reauth".
        /// </summary>
        public string GetAuthMode(TransactionRequest treq)
        {
            if (treq == null)
            {
                throw new ArgumentNullException("treq");
            }

            if (treq.TransactionType == TransactionType.NoShow)
                return "link";
            if (treq.TransactionType == TransactionType.DelayedCharges)
                return "link";
            if (treq.CommerceIndicator == CommerceType.Reauthorize)
                return "link";
            if (treq.RequestId != null && treq.TransactionMode == TransactionMode.AuthOnly && _incrementalAuthMode == AuthTypeCommerceReauthorize)
                return "link";
            if (!String.IsNullOrEmpty(treq.VerbalAuthCode))
                return AuthTypeVerbal;
            // The hotel check compares case-sensitively, so "Hotel" takes the configured
            // incremental mode instead of "adjustment".
            if (treq.RequestId != null && treq.TransactionMode == TransactionMode.AuthOnly)
            {
                if (treq.IndustryDataType == "hotel")
                    return AuthTypeAdjustment;
                else
                    return _incrementalAuthMode;
            }

            // Chip data is decoded only when chip TC is enabled and data is present. Text that is
            // not valid Base64 makes Convert.FromBase64String throw a FormatException out of this
            // method.
            if (_allowChipTc && treq.ChipData != null && MsrUtil.IsChipTC(new ChipData(Convert.FromBase64String(treq.ChipData))))
                return "chiptc";

            return null;
        }

        /// <summary>
        /// Maps the enum to the lower-case commerce strings sent to the gateway. Reauthorize reuses
        /// the "reauthorize" constant, and unmapped values return null, which SetupAuthService
        /// treats as no indicator set.
        /// </summary>
        private string GetCommerceTypeCode(CommerceType commerceIndicator)
        {
            switch (commerceIndicator)
            {
                case CommerceType.Retail: return "retail";
                case CommerceType.Recurring: return "recurring";
                case CommerceType.Reauthorize: return AuthTypeCommerceReauthorize;
                case CommerceType.Internet: return "internet";
                case CommerceType.Unscheduled: return "unscheduled";
                case CommerceType.MOTO: return "moto";
                case CommerceType.VerifiedByVisa: return "verifiedbyvisa";
                case CommerceType.VerifiedByVisaAttempted: return "verifiedbyvisaattempted";
                case CommerceType.JSecure: return "jsecure";
                case CommerceType.JSecureAttempted: return "jsecureattempted";
                case CommerceType.SecureCode: return "securecode";
                default: return null;
            }
        }

        /// <summary>
        /// Requests token creation only when TokenType is non-empty. dynExp is "Y" only when
        /// TokenDynExp is true; null or false gives "N".
        /// </summary>
        private void CreateToken(TransactionRequest treq, RequestMessage req)
        {
            if (!string.IsNullOrEmpty(treq.TokenType))
            {
                req.tokenCreateService = new TokenCreateService
                {
                    run = "true",
                    type = treq.TokenType,
                    dynExp = treq.TokenDynExp == true ? "Y" : "N"
                };
            }
        }

        /// <summary>
        /// Maps a gateway reply onto a TransactionResponse for the keyed and follow-up paths. At
        /// most one of the auth, capture, credit and void replies is read, in that priority, so an
        /// auth-plus-capture reply takes its amount and processor data from the auth reply.
        /// PerformFollowupRequest passes a null request, which skips every request-derived field
        /// and the scanned and gift-card handling.
        /// </summary>
        private TransactionResponse ReplyMessageToTransactionResponse(ReplyMessage rsp, TransactionRequest tranRequest)
        {
            TransactionResponse tr = new TransactionResponse();
            // Keeps the first character only: "ACCEPT" becomes "A", and both the shared failure
            // reply and the forced-offline reply give "F".
            tr.Decision = rsp.decision.Substring(0, 1);
            tr.ErrorCode = rsp.reasonCode;
            tr.RequestId = rsp.requestID;
            tr.PrevRequestId = rsp.voidReply?.prevRequestID;

            // Token fields are used when tokenInformation exists and there is either no token
            // create reply or one whose reason code is "100". EntryMode becomes "keyed" only if it
            // is still empty.
            if (rsp.tokenInformation != null)
            {
                if (rsp.tokenCreateReply == null || rsp.tokenCreateReply.reasonCode == "100")
                {
                    tr.ExpiryDate = UtilityFuncs.MakeExpiryDate(rsp.tokenInformation.cardExpirationYear, rsp.tokenInformation.cardExpirationMonth);
                    tr.Token = rsp.tokenInformation.token;
                    tr.MaskedCardNumber = rsp.tokenInformation.accountNumberMasked;
                    tr.TokenExpiration = rsp.tokenInformation.tokenExpiration;
                    tr.Brand = rsp.tokenInformation.brand;
                    if (string.IsNullOrEmpty(tr.EntryMode))
                    {
                        tr.EntryMode = "keyed";
                    }

                }
            }

            string processorResponseCode = null;
            string processorResponseMessage = null;

            if (rsp.ccAuthReply != null)
            {
                tr.ChipData = rsp.ccAuthReply.chipData;
                tr.ApprovalCode = rsp.ccAuthReply.authorizationCode;
                tr.ApprovalDate = rsp.ccAuthReply.requestDateTime;
                if (rsp.ccAuthReply.amount != null)
                {
                    // Amounts are parsed with invariant culture and NumberStyles.Any, so "12.50"
                    // parses as 12.50 whatever the machine's culture.
                    tr.ApprovedAmount = decimal.Parse(rsp.ccAuthReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }

                processorResponseCode = rsp.ccAuthReply.processorResponseCode;

                if (rsp.ccAuthReply.amountDelta != null)
                {
                    tr.AmountDelta = decimal.Parse(rsp.ccAuthReply.amountDelta, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                
                processorResponseMessage = rsp.ccAuthReply.processorResponseMessage;
                if (rsp.ccAuthReply.accountBalance != null)
                {
                    tr.AccountBalance = decimal.Parse(rsp.ccAuthReply.accountBalance, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                tr.AvsCode = rsp.ccAuthReply.avsCode;
                tr.CvCode = rsp.ccAuthReply.cvCode;
                tr.AvsCodeRaw = rsp.ccAuthReply.avsCodeRaw;

                // With overrideCardType on, the card type from the auth reply is written into
                // tr.CardData. A new block is started when the current card data cannot be parsed.
                if (_syscfg.GetBoolSetting("overrideCardType", false) && rsp.ccAuthReply.cardType != null)
                {
                    tr.CardData = UpdateCardData(tr.CardData, rsp.ccAuthReply);
                }

                tr.CvCodeRaw = rsp.ccAuthReply.cvCodeRaw;

                if (rsp.ccAuthReply.partialAmount.Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                {
                    tr.PartialAmount = "Y";
                }

                // Which of the two IDs is kept depends on reconciliationIDMode. The scanned PayPal
                // and Venmo handling below can replace it.
                tr.ReconciliationId = PickPreferreconciliationID(rsp.ccAuthReply.reconciliationID, rsp.ccAuthReply.processorTransactionID);
            }
            else if (rsp.ccCaptureReply != null)
            {
                if (rsp.ccCaptureReply.amount != null)
                {
                    tr.ApprovedAmount = decimal.Parse(rsp.ccCaptureReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }

                processorResponseCode = rsp.ccCaptureReply.processorResponseCode;
                processorResponseMessage = rsp.ccCaptureReply.processorResponseMessage;
                if (rsp.ccCaptureReply.partialAmount.Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                {
                    tr.PartialAmount = "Y";
                }
                tr.ReconciliationId = PickPreferreconciliationID(rsp.ccCaptureReply.reconciliationID, rsp.ccCaptureReply.processorTransactionID);
            }
            else if (rsp.ccCreditReply != null)
            {
                tr.ChipData = rsp.ccCreditReply.chipData;
                tr.ApprovalCode = rsp.ccCreditReply.authorizationCode;
                if (rsp.ccCreditReply.amount != null)
                {
                    tr.ApprovedAmount = decimal.Parse(rsp.ccCreditReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }

                processorResponseCode = rsp.ccCreditReply.processorResponseCode;
                processorResponseMessage = rsp.ccCreditReply.processorResponseMessage;
                if (rsp.ccCreditReply.accountBalance != null)
                {
                    tr.AccountBalance = decimal.Parse(rsp.ccCreditReply.accountBalance, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                tr.ReconciliationId = PickPreferreconciliationID(rsp.ccCreditReply.reconciliationID, rsp.ccCreditReply.processorTransactionID);
            }
            else if (rsp.voidReply != null)
            {
                tr.ApprovalDate = rsp.voidReply.requestDateTime;
                if (!string.IsNullOrWhiteSpace(rsp.voidReply.amount))
                {
                    tr.ApprovedAmount = decimal.Parse(rsp.voidReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }

                processorResponseCode = rsp.voidReply.processorResponseCode;
                processorResponseMessage = rsp.voidReply.processorResponseMessage;
                if (rsp.voidReply.partialAmount.Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                {
                    tr.PartialAmount = "Y";
                }

                tr.ReconciliationId = PickPreferreconciliationID(rsp.voidReply.reconciliationID, rsp.voidReply.processorTransactionID);
            }

            tr.ProcessorCode = processorResponseCode;
            // When no processor message came back, the raw decision text is used instead, so the
            // shared failure reply shows "FAILURE".
            tr.Message = (processorResponseMessage ?? rsp.decision);

            // Everything in this block depends on the original request. Follow-ups skip it, so
            // their responses carry no tip, cash back, donation or request-based masked number.
            if (tranRequest != null)
            {
                tr.TipAmount = tranRequest.TipAmount;
                // Tip is echoed as-is, including null. Cash back and donation are echoed only when
                // positive, and the donation also brings its provider, merchant number and
                // configured disclaimer.
                if (tranRequest.CashBackAmount > 0)
                {
                    tr.CashBackAmount = tranRequest.CashBackAmount;
                }
                if (tranRequest.DonationAmount > 0)
                {
                    tr.DonationAmount = tranRequest.DonationAmount;
                    tr.DonationProvider = tranRequest.DonationProvider;
                    tr.DonationCharityMerchantNumber = tranRequest.DonationCharityMerchantNumber;
                    tr.DonationDisclaimer = TransFlow.MsrLibPaymentFlowEngine.GetDonationDisclaimer(_syscfg);
                }
                // Scanned payments take the reply's network as card type and mark entry mode
                // "scanned" in CardData; EntryMode then takes the request's value. For "paypal" or
                // "venmo" networks, in any letter case, the reconciliation ID becomes the raw
                // capture reconciliationID (or the auth one when there is no capture), regardless
                // of reconciliationIDMode.
                if (tranRequest.EntryMode == "scanned" || CardType.IsScannedCardType(rsp.ccAuthReply?.cardType, ConfigurationManager.AppSettings))
                {
                    tr.Network = rsp.networkData?.network;

                    CardDataBlock cdb = CardDataBlock.Parse(tr.CardData) ?? new CardDataBlock();

                    cdb[CardDataField.cardType] = rsp.networkData?.network;
                    cdb[CardDataField.entryMode] = "scanned";

                    tr.CardData = cdb.Serialize();
                    tr.EntryMode = tranRequest.EntryMode;

                    if (tr.Network != null)
                    {
                        string network = tr.Network.ToLower();
                        if (network.Equals("paypal") || network.Equals("venmo"))
                        {
                            tr.ReconciliationId = rsp.ccCaptureReply?.reconciliationID ?? rsp.ccAuthReply?.reconciliationID;
                        }
                    }

                }
                // For gift-card networks, the network's masker decides the masking. A masked
                // number also clears SignatureRequired; otherwise the request number goes through
                // Scrubber.MaskTrack2. Receipt messages are joined with "|".
                if (GiftCardUtilities.GiftCardTools.IsGiftCardNetwork(rsp.networkData?.network))
                {
                    var masker = GiftCardUtilities.GiftCardTools.GetMaskerForNetwork(rsp.networkData?.network);
                    if (masker.ShouldMaskCardNumber(_logger, tr.Decision, rsp))
                    {
                        tr.MaskedCardNumber = masker.MaskCardNumber(tranRequest.CardNumber);
                        tr.SignatureRequired = false;
                    }
                    else
                    {
                        tr.MaskedCardNumber = Scrubber.MaskTrack2(tranRequest.CardNumber);
                    }
                    if (rsp.receiptData?.receiptMessages != null)
                        tr.ReceiptMessage = string.Join("|", rsp.receiptData.receiptMessages);
                }
                else if (string.IsNullOrEmpty(tr.MaskedCardNumber) && !string.IsNullOrEmpty(tranRequest.CardNumber))
                {
                    // Only for non-gift networks where nothing earlier supplied a masked number.
                    // The request card number goes through MaskUtil.GetMaskedPan with 'x', 6 and
                    // 4, and EntryMode defaults to "keyed".
                    tr.MaskedCardNumber = MaskUtil.GetMaskedPan(tranRequest.CardNumber,'x',6,4);

                    if (string.IsNullOrEmpty(tr.EntryMode))
                    {
                        tr.EntryMode = "keyed";
                    }
                }
            }
            // Runs even without a request. Outside ValueLink, a receipt PAN overrides every masked
            // number set above, including the gift-card masker's result.
            if (!GiftCardUtilities.ValueLink.ValueLinkUtilities.IsValueLinkNetwork(rsp.networkData?.network))
            {
                //gift cards, at the moment only Givex gift cards have a real PAN returned, which needs to be propagated to the UI
                //for this reason, only use the masked PAN
                if (rsp.receiptData?.pan != null)
                {
                    tr.MaskedCardNumber = rsp.receiptData.pan;
                }
            }

            tr.NetworkProgramId = rsp.networkData?.programId;

            // A DCC reply on its own marks DccElected true. The disclaimer uses the masked number
            // settled above, so this block has to stay after the masking steps.
            if (rsp.dccReply != null)
            {
                tr.ForeignAmount = rsp.dccReply.foreignAmount;
                tr.ForeignCurrency = rsp.dccReply.foreignCurrency;
                tr.ForeignCurrencyAlpha = rsp.dccReply.foreignCurrencyAlpha;
                tr.ForeignCurrencyScale = rsp.dccReply.foreignCurrencyScale;
                tr.ExchangeRate = rsp.dccReply.rate;
                tr.Margin = rsp.dccReply.margin;
                tr.DCCDisclaimer = TransFlow.MsrLibPaymentFlowEngine.GetDccDisclaimer(false, tr.MaskedCardNumber, null, rsp.dccReply.foreignCurrencyAlpha, rsp.dccReply.margin);
                tr.DccElected = true;
            }
            if (rsp.checkReceiptData != null)
            {
                tr.CheckTransactionStatus = rsp.checkReceiptData.achTransactionStatus;
                tr.CheckCheckNumber = rsp.checkReceiptData.responseCheckNumber;
                tr.CheckMerchantId = rsp.checkReceiptData.merchantId;
                tr.CheckTerminalId = rsp.checkReceiptData.terminalId;
                tr.CheckApprovalCode = rsp.checkReceiptData.approvalCode;
                // The reply's return fee wins; the configured check.returnFee is used only when
                // the reply's value is null.
                tr.CheckReturnFee = rsp.checkReceiptData.returnCheckFee ?? _defaultCheckReturnFee;
                tr.CheckReturnNote = rsp.checkReceiptData.returnCheckNote;
                tr.CheckTraceId = rsp.checkReceiptData.traceId;
                tr.CheckDenialRecordNumber = rsp.checkReceiptData.denialRecordNumber;
            }

            return tr;
        }

        /// <summary>
        /// Parses the existing card data or starts a new block, sets only the card type from the
        /// auth reply, and serialises it again.
        /// </summary>
        private string UpdateCardData(string cardData, CCAuthReply ccAuthReply)
        {
            CardDataBlock cdb = CardDataBlock.Parse(cardData) ?? new CardDataBlock();

            cdb[CardDataField.cardType] = ccAuthReply.cardType;

            return cdb.Serialize();
        }

        /// <summary>
        /// The swiped overload; all of its work happens in AuthorizePaymentSwiped.
        /// </summary>
        public FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest treq, PaymentStateData psd, CardSwipeEvents e, bool alwaysGoOnline)
        {
            return AuthorizePaymentSwiped(treq, psd, e, alwaysGoOnline);
        }

        /// <summary>
        /// Sends an already-built request through the internal method, bypassing
        /// RunFreewayRequest's void check. The reply is then mapped into authorize data, including
        /// the synthetic failure, force-offline and MPC error replies.
        /// </summary>
        public FigaroAuthorizeResponseData MakeAuthorizeResponseData(RequestMessage req, TransactionRequest treq, bool alwaysGoOnline)
        {
            ReplyMessage rsp = RunFreewayRequestInternal(req, alwaysGoOnline);
            return MakeAuthorizeResponseData(rsp, req, treq);
        }

        /// <summary>
        /// A flag test, so a TransactionMode that combines auth and capture enables both services.
        /// GetAuthMode and the reauthorize test in SetupAuthService instead compare for exactly
        /// AuthOnly.
        /// </summary>
        private static bool EnableAuthService(TransactionRequest treq)
        {
            var transactionMode = treq.TransactionMode;
            return (transactionMode & TransactionMode.AuthOnly) != 0 ;
        }

        private static bool EnableCaptureService(TransactionRequest treq)
        {
            var transactionMode = treq.TransactionMode;
            return (transactionMode & TransactionMode.CaptureOnly) != 0;
        }

        /// <summary>
        /// Returns null unless the swipe carries at least one of host control data, MAC, MAC key or
        /// debit sequence number, so swipes without any of these send no networkData block.
        /// </summary>
        private static NetworkData GetNetworkData(CardSwipeEvents e)
        {
            bool hasValueOnAtLeastOneProperty = false;
            NetworkData networkData = new NetworkData();
            if (e.HostControlData != null)
            {
                networkData.hostControlData = e.HostControlData;
                hasValueOnAtLeastOneProperty = true;
            }
            if (e.MacValue != null)
            {
                networkData.mac = e.MacValue;
                hasValueOnAtLeastOneProperty = true;
            }
            if (e.MacKey != null)
            {
                networkData.macKey = e.MacKey;
                hasValueOnAtLeastOneProperty = true;
            }
            if (e.DebitSequenceNumber != null)
            {
                networkData.posSeqNum = e.DebitSequenceNumber;
                hasValueOnAtLeastOneProperty = true;
            }

            return hasValueOnAtLeastOneProperty ? networkData : null;
        }

        /// <summary>
        /// Builds a request from swipe events for the device path. When the payment mode is
        /// unspecified, it is derived from the transaction type and written back into psd, which
        /// the caller also sees. Return mode goes to MakeRefund; otherwise auth and capture follow
        /// the TransactionMode flags. Card, pos and AVS data come from the swipe unless
        /// PaymentDataSource is RequestId.
        /// </summary>
        private FigaroAuthorizeResponseData AuthorizePaymentSwiped(TransactionRequest treq, PaymentStateData psd, CardSwipeEvents e, bool alwaysGoOnline)
        {
            bool authTransaction = false;

            int regNo;
            // The register number is sent only if it parses as an int: "12" is kept, while "R12"
            // and null both give null.
            string regNoStr = int.TryParse(treq.RegisterNumber, out regNo) ? treq.RegisterNumber : null;

            var req = new RequestMessage();
            req.clientId = treq.ClientId;
            req.storeId = treq.StoreId;
            req.terminalId = treq.TerminalId;
            req.merchantReferenceCode = treq.MerchantReferenceCode;
            req.EnsureClientMetadata();
            req.clientMetadata.applicationName = treq.ClientApplication;
            req.clientMetadata.applicationVersion = treq.ClientApplicationVersion;
            req.clientMetadata.poiDeviceIdentifier = e.SerialNumber;
            req.clientMetadata.environment = treq.ClientVersion;
            req.clientMetadata.sellingSystemName = treq.SellingSystemName;
            req.clientMetadata.sellingSystemVersion = treq.SellingSystemVersion;
            req.clientMetadata.sellingMiddlewareName = treq.SellingSystemMiddlewareName;
            req.clientMetadata.sellingMiddlewareVersion = treq.SellingSystemMiddlewareVersion;
            req.comments = treq.ClientEnvironment;
            req.networkData = GetNetworkData(e);
            GetHotelData(req, treq);
            SAFSetOfflineField(treq, req);

            // Figure out the payment mode if not explicitly parsed
            if (psd.PaymentMode == MsrLib.PaymentMode.Unspecified)
            {
                // Purchase and Cashout map to Purchase; Return and the stored-value types map to
                // Return. Void, Inquiry, Deactivate and every other type stay Unspecified and so
                // take the non-refund branch below, meaning a swiped Void reaches MakeRefund only
                // if the caller preset Return.
                switch (treq.TransactionType)
                {
                    case TransactionType.Purchase:
                    case TransactionType.Cashout:
                        psd.PaymentMode = MsrLib.PaymentMode.Purchase;
                        break;
                    case TransactionType.Return:
                    case TransactionType.Activate:
                    case TransactionType.Reload:
                    case TransactionType.Issue:
                    case TransactionType.Payment:
                        psd.PaymentMode = MsrLib.PaymentMode.Return;
                        break;
                    case TransactionType.Void:
                        psd.PaymentMode = MsrLib.PaymentMode.Unspecified;
                        break;
                    case TransactionType.Inquiry:
                    case TransactionType.Deactivate:
                        psd.PaymentMode = MsrLib.PaymentMode.Unspecified;
                        break;
                    default:
                        psd.PaymentMode = MsrLib.PaymentMode.Unspecified;
                        break;
                }
            }

            // Only Return mode produces a refund. Purchase and Unspecified both go to the auth and
            // capture branch.
            if (psd.PaymentMode == MsrLib.PaymentMode.Return)
            {
                MakeRefund(req, treq);
            }
            else
            {
                if (EnableAuthService(treq))
                {
                    authTransaction = true;
                    // Unlike the keyed path, a swiped auth always asks for the balance, passes the
                    // swipe's scaUpgrade, and does not call GetAuthMode, so no "link" or
                    // incremental authType is ever set here.
                    req.ccAuthService = new CCAuthService
                    {
                        run = "true",
                        recurring = treq.Recurring != null ? (treq.Recurring.Value ? "Y" : "N") : null,
                        commerceIndicator = GetCommerceTypeCode(treq.CommerceIndicator),
                        allowPartial = treq.AllowPartial,
                        returnBalance = "Y",
                        industryDatatype = treq.IndustryDataType,
                        verbalAuthCode = treq.VerbalAuthCode,
                        offline = treq.Offline ? "Y" : "N",
                        authType = !string.IsNullOrEmpty(treq.VerbalAuthCode) ? AuthTypeVerbal : null,
                        scaUpgrade = e.ScaUpgrade,
                    };

                    // Chip TC uses the request's chip data when present, otherwise the EMV field
                    // of the swipe's card data block. When it matches, it overrides a verbal
                    // authType set in the initializer, which is the reverse of GetAuthMode's
                    // priority.
                    if (_allowChipTc)
                    {
                        if (
                            (treq.ChipData != null ||
                             (e?.CardDataBlock != null && !string.IsNullOrEmpty(e.CardDataBlock[CardDataField.emvData]))) &&
                            MsrUtil.IsChipTC(
                                new ChipData(Convert.FromBase64String(treq.ChipData ?? e.CardDataBlock[CardDataField.emvData])))
                            )
                        {
                            req.ccAuthService.authType = "chiptc";
                        }
                    }

                    if (treq.InstallmentCount != null)
                    {
                        req.ccAuthService.installmentCount = treq.InstallmentCount.Value.ToString();
                    }

                    if (treq.InstallmentNumber != null)
                    {
                        req.ccAuthService.installmentNumber = treq.InstallmentNumber.Value.ToString();
                    }

                    // A missing EnableAVS is set to "N" on the caller's request object as well as
                    // in the message.
                    if (treq.EnableAVS == null) 
                    {
                        treq.EnableAVS = "N";
                    }

                    req.ccAuthService.enableAVS = treq.EnableAVS;
                }

                if (EnableCaptureService(treq))
                {
                    req.ccCaptureService = new CCCaptureService
                    {
                        run = "true",
                        industryDatatype = treq.IndustryDataType,
                        businessDate = treq.BusinessDate
                    };
                }
            }

            req.invoiceHeader = new InvoiceHeader
            {
                invoiceNumber = treq.InvoiceNumber,
                invoiceDate = treq.InvoiceDate ?? DateTime.UtcNow.ToString("u"),
                customerPO = treq.CustomerPONumber,
                purchaserOrderDate = treq.CustomerPODate,
                purchaserCode = treq.CustomerCode
            };

            // The request's DCC options take precedence. The swipe's DCC values are used only when
            // the request has none and the swipe carries a DCC option.
            if (treq.DccOptions != null)
            {
                req.dcc = treq.DccOptions;
            }
            else if (e.DccOption != null)
            {
                req.dcc = new DccInfo
                {
                    foreignAmount = e.DccAmount,
                    foreignCurrency = e.DccCurrency,
                    exchangeRate = e.DccRate,
                    enabled = e.DccOption,
                    hostData = e.DccHostData
                };
            }

            // Referencing an earlier request sends only orderRequestID: no card, no pos and no
            // swipe AVS data. req.pos then stays null, which RunFreewayRequestInternal's ?. access
            // allows for.
            if (treq.PaymentDataSource == PaymentDataSource.RequestId)
            {
                req.orderRequestID = treq.RequestId;
            }
            else
            {
                if (authTransaction)
                {
                    // When the swipe supplies an AVS street or zip, this billTo replaces the one
                    // GetHotelData built, dropping its name, address and license fields.
                    if (e.AvsStreet != null || e.AvsZip != null)
                    {
                        req.billTo = new BillTo
                        {
                            street1 = e.AvsStreet,
                            postalCode = e.AvsZip
                        };
                    }
                }

                // Card type priority: first the swipe's token type; then, when no track2, track2e
                // or tracke data is present, the request's card type; otherwise the swipe's card
                // type.
                req.card = new Card
                {
                    cardType = e.TokenType ??
                        (
                            (string.IsNullOrEmpty(e.pos?.track2) && string.IsNullOrEmpty(e.pos?.track2e) && string.IsNullOrEmpty(e.pos?.tracke)) ?
                            treq.CardType :
                            e.CardType
                        ),
                    pinBlock = e.PinBlock,
                    issuer = treq.IssuerCode,
                    pinKsn = e.PinKsn,
                    nameOnCard = treq.NameOnCard,
                    cvNumber = treq.CvNumber,
                    pass = treq.CardPassword,
                    accountType = e.AccountType
                };

                // For scanned or keycard entry the account number is taken from Track2e first,
                // then Track2; when both are empty it stays unset.
                if (e.EntryMode == "scanned" || e.EntryMode == "keycard")
                {
                    if (!string.IsNullOrEmpty(e.Track2e))
                    {
                        req.card.accountNumber = e.Track2e;
                    }
                    else if (!string.IsNullOrEmpty(e.Track2))
                    {
                        req.card.accountNumber = e.Track2;
                    }
                }

                req.pos = e.pos;
                req.pos.paymentDate = treq.PaymentDate;
                req.pos.registerNumber = regNoStr;
                req.pos.sigData = treq.SigData;

                // cardPresent is "N" only for keyed entry with no MSR type; every other
                // combination sends "Y".
                if (e.MsrType == null && e.pos.entryMode == "keyed")
                    req.pos.cardPresent = "N";
                else
                    req.pos.cardPresent = "Y";

                if (!string.IsNullOrEmpty(treq.PosSequenceNumber))
                {
                    req.pos.sequenceNumber = treq.PosSequenceNumber;
                }
            }

            // Totals are built here after MakeRefund, and cash back is included only when
            // positive. With two currency digits, a charge of 7 is sent as "7.00".
            req.purchaseTotals = new PurchaseTotals
            {
                chargeAmount = treq.TransactionAmount.ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture)
            };
            if (treq.TaxAmount != null)
            {
                req.purchaseTotals.taxTotal = treq.TaxAmount.Value.ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
            }
            if (treq.TipAmount != null)
            {
                req.purchaseTotals.tipAmount = treq.TipAmount.Value.ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
            }
            if (treq.CashBackAmount != null && treq.CashBackAmount > 0)
            {
                req.purchaseTotals.cashBackAmount = treq.CashBackAmount.Value.ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
            }

            if (e != null)
            {
                // The swipe's magic cookie is passed through unchanged.
                req.magicCookie = e.MagicCookie;
            }

            req.items = treq.Items;

            if (treq.DonationAmount.HasValue && treq.DonationAmount > 0)
            {
                req.purchaseTotals.donationTotal = treq.DonationAmount?.ToString(String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture);
                req.purchaseTotals.donationDetail = new DonationDetail
                {
                    providerId = treq.DonationProvider,
                    promptMethod = string.IsNullOrEmpty(treq.DonationPromptMethod) ? DonationPromptMethod.other.ToString() : treq.DonationPromptMethod,
                    charityMerchantNumber = treq.DonationCharityMerchantNumber
                };
            }

            CreateToken(treq, req);

            req.merchantDefinedData = MakeMerchantDefinedData(treq);

            return MakeAuthorizeResponseData(req, treq, alwaysGoOnline);
        }

        /// <summary>
        /// Always creates both hotelData and billTo, even for non-hotel requests, copying fields
        /// as-is so that absent values stay null. Both builders call this before the swiped AVS
        /// step, which is why that step's billTo wins.
        /// </summary>
        private void GetHotelData(RequestMessage req, TransactionRequest treq)
        {
            req.hotelData = new HotelData();
            req.hotelData.renterName = treq.RenterName;
            req.hotelData.folioNumber = treq.FolioNumber;
            req.hotelData.checkinDate = treq.CheckinDate;
            req.hotelData.checkoutDate = treq.CheckoutDate;
            req.hotelData.roomRate = treq.RoomRate;
            req.hotelData.roomTax = treq.RoomTax;
            req.hotelData.expectedDuration = treq.ExpectedDuration;
            req.clerkId = treq.ClerkId;

            req.billTo = new BillTo
            {
                firstName = treq.FirstName,
                lastName = treq.LastName,
                street1 = treq.Street1,
                street2 = treq.Street2,
                city = treq.City,
                state = treq.State,
                postalCode = treq.PostalCode,
                customerID = treq.CustomerId,
                phoneNumber = treq.PhoneNumber,
                driversLicenseNumber = treq.DriversLicenseNumber,
                driversLicenseState = treq.DriversLicenseIssuer
            };

            // NoShow is marked here as well as turned into authType "link" by GetAuthMode on the
            // keyed path.
            if (treq.TransactionType == TransactionType.NoShow)
            {
                req.hotelData.noShow = "Y";
            }
        }

        private void CreateOfflineControl(RequestMessage req, TransactionRequest treq)
        {
            if (!treq.ForcedKeyed && !treq.DeclineReplayCount.HasValue)
            {
                return;
            }

            if (treq.ForcedKeyed)
            {
                req.offlineControl.dtk = "true";
            }

            if (treq.DeclineReplayCount.HasValue)
            {
                req.offlineControl.retryCount = treq.DeclineReplayCount.Value.ToString();
            }
        }

        /// <summary>
        /// When OriginalSubmitDate cannot be parsed, the current time is used, and that value is
        /// what gets sent.
        /// </summary>
        private void SAFSetOfflineField(TransactionRequest tranreq, RequestMessage freewayreq)
        {
            // DateTime.TryParse uses the current culture; on failure date is set to the current
            // local time, which is what gets sent.
            DateTime date = DateTime.Now;
            if (!DateTime.TryParse(tranreq.OriginalSubmitDate, out date))
            {
                date = DateTime.Now;
            }

            // Offline requests get their offline fields from SetOfflineFields, with a missing
            // decline replay count sent as 0, and return early.
            if (tranreq.Offline)
            {
                freewayreq.SetOfflineFields(tranreq.ForcedKeyed, tranreq.DeclineReplayCount ?? 0, tranreq.PaymentKey, date, tranreq.SafRequestId);
                return;
            }

            // Online requests still get an offlineControl carrying system W, cao Y, the submit
            // date in round-trip "o" format and the payment key. This branch never sets
            // safRequestId.
            if (freewayreq.offlineControl == null)
            {
                freewayreq.offlineControl = new OfflineControl();
            }

            freewayreq.offlineControl.safSystemId = OfflineControlSafSystemIdValue.W;
            freewayreq.offlineControl.cao = OfflineControlCaoValue.Y;
            freewayreq.offlineControl.originalSubmitDate = date.ToString("o");
            freewayreq.offlineControl.paymentKey = tranreq.PaymentKey;
        }

        /// <summary>
        /// Maps a reply onto authorize data and its HostResponseData for the swiped path.
        /// HostResponseData is always created, so later readers need no null check for it. Reply
        /// sections are read in auth, capture, credit, void priority, and after that come the
        /// scanned-network, DCC, receipt-PAN and host-error-code steps.
        /// </summary>
        private FigaroAuthorizeResponseData MakeAuthorizeResponseData(ReplyMessage rsp, RequestMessage req, TransactionRequest treq)
        {
            FigaroAuthorizeResponseData ard = new FigaroAuthorizeResponseData();

            MsrLib.HostResponseData hrd = new MsrLib.HostResponseData();
            ard.HostResponseData = hrd;
            ard.Decision = rsp.decision;
            ard.ReasonCode = rsp.reasonCode;
            // Receives requestID == null as its first argument. That holds for every reply
            // RunFreewayRequestInternal builds itself (forced offline, MPC error and the shared
            // failure), because none of them sets requestID.
            hrd.SetAuthorizationResultFromFreewayData(rsp.requestID == null, ard.Decision, ard.ReasonCode, true);

            if (rsp.networkData != null)
            {
                hrd.LoadNetworkData(rsp.networkData);
                ard.networkProgramId = rsp.networkData.programId;                
                ard.network = rsp.networkData.network;
            }

            if (GiftCardUtilities.ValueLink.ValueLinkUtilities.IsValueLinkNetwork(rsp.networkData?.network))
            {
                //VL's requirements say we need to send a PAN that's readable by store.cashier for returns
                //the rest of the components return PAN in Track1, which renders this unreadable by store.cashier
                //this returns the PAN in Track2 based on a config flag
                if (GiftCardUtilities.ValueLink.ValueLinkMasker.ReturnUnencryptedPAN)
                {
                    if (req != null)
                    {
                        //this is a bit counterintuitive, but the way this should work is - no track2 means the PAN is in Track1 which should be removed
                        if (req.pos?.track2 != null)
                        {
                            //if Track2 exists, it's the PAN that should be returned
                            ard.Track2 = req.pos.track2;
                        }
                    }
                }
            }

            ard.RequestId = rsp.requestID;
            if (rsp.receiptData?.receiptMessages != null)
                ard.receiptMessage = string.Join("|", rsp.receiptData.receiptMessages);

            string processorResponseMessage = null;
            if (rsp.tokenInformation != null)
            {
                if (rsp.tokenCreateReply == null || rsp.tokenCreateReply.reasonCode == "100")
                {
                    ard.accountNumberMasked = rsp.tokenInformation.accountNumberMasked;

                    // A missing month becomes a single space; otherwise the month is left-padded
                    // and the year appended as-is, so month "4" with year "27" gives "0427".
                    if (rsp.tokenInformation.cardExpirationMonth == null)
                    {
                        ard.expiryDate = " ";
                    }
                    else
                    {
                        ard.expiryDate = rsp.tokenInformation.cardExpirationMonth.PadLeft(2, '0') + rsp.tokenInformation.cardExpirationYear;
                    }

                    ard.token = rsp.tokenInformation.token;
                    ard.tokenExpirationDate = rsp.tokenInformation.tokenExpiration;
                    ard.CardBrand = rsp.tokenInformation.brand;
                }
            }

            if (rsp.ccAuthReply != null)
            {
                ard.reconciliationId = PickPreferreconciliationID(rsp.ccAuthReply.reconciliationID, rsp.ccAuthReply.processorTransactionID);
                // When RequestChecker.IsTransactionRequestOfflineAndNotNull holds for treq, the
                // chip data sent in the request is kept. Otherwise the chip data comes from the
                // auth reply. Both the authorize data and HostResponseData get the same value.
                if (RequestChecker.IsTransactionRequestOfflineAndNotNull(treq))
                {
                    ard.chipData = treq.ChipData;
                    hrd.SetChipData(treq.ChipData);
                }
                else
                {
                    ard.chipData = rsp.ccAuthReply.chipData;
                    hrd.SetChipData(rsp.ccAuthReply.chipData);
                }
                ard.CardTypeFromFreeway = rsp.ccAuthReply.cardType;
                // Scanned requests take the network name as card type. Otherwise overrideCardType
                // copies the auth reply's card type, and without either cardType stays unset. For
                // one-time-use token requests, CardTypeFromFreeway is then replaced by the
                // token-aware override.
                if (treq?.EntryMode == "scanned" || CardType.IsScannedCardType(treq?.CardType, ConfigurationManager.AppSettings))
                {
                    ard.cardType = rsp.networkData?.network;
                }
                else if (_syscfg.GetBoolSetting("overrideCardType", false))
                {
                    ard.cardType = rsp.ccAuthReply.cardType;
                }
                if (req?.card?.cardType == CardType.OtuToken)
                {
                    ard.CardTypeFromFreeway = GetOverrideOtuTokenCardType(rsp, rsp.ccAuthReply);
                }

                hrd.ProcessorResponseCode = rsp.ccAuthReply.processorResponseCode;
                if (rsp.ccAuthReply.authorizedDateTime != null)
                {
                    // Parsed with DateTime.Parse in the current culture. When it is absent,
                    // TransactionDateTime keeps whatever HostResponseData started with.
                    hrd.TransactionDateTime = DateTime.Parse(rsp.ccAuthReply.authorizedDateTime);
                }
                hrd.ApprovalCode = rsp.ccAuthReply.authorizationCode;
                if (rsp.ccAuthReply.amount != null)
                {
                    hrd.ApprovedAmount = decimal.Parse(rsp.ccAuthReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseMessage = rsp.ccAuthReply.processorResponseMessage;
                if (rsp.ccAuthReply.accountBalance != null)
                {
                    ard.AccountBalance = decimal.Parse(rsp.ccAuthReply.accountBalance, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                ard.AvsCode = rsp.ccAuthReply.avsCode;
                ard.CvCode = rsp.ccAuthReply.cvCode;
                ard.AvsCodeRaw = rsp.ccAuthReply.avsCodeRaw;
                ard.CvCodeRaw = rsp.ccAuthReply.cvCodeRaw;
            }
            else if (rsp.ccCaptureReply != null)
            {
                // In case of capture-only referenced to an already authorized order a capture reply can be succesful without any ccAuthReply message
                hrd.ProcessorResponseCode = rsp.ccCaptureReply.processorResponseCode;
                if (rsp.ccCaptureReply.amount != null)
                {
                    hrd.ApprovedAmount = decimal.Parse(rsp.ccCaptureReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseMessage = rsp.ccCaptureReply.processorResponseMessage;
                ard.reconciliationId = PickPreferreconciliationID(rsp.ccCaptureReply.reconciliationID, rsp.ccCaptureReply.processorTransactionID);
            }
            else if (rsp.ccCreditReply != null)
            {
                ard.chipData = rsp.ccCreditReply.chipData;
                hrd.ProcessorResponseCode = rsp.ccCreditReply.processorResponseCode;
                if (rsp.ccCreditReply.amount != null)
                {
                    hrd.ApprovedAmount = decimal.Parse(rsp.ccCreditReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseMessage = rsp.ccCreditReply.processorResponseMessage;
                if (rsp.ccCreditReply.accountBalance != null)
                {
                    ard.AccountBalance = decimal.Parse(rsp.ccCreditReply.accountBalance, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                hrd.ApprovalCode = rsp.ccCreditReply.authorizationCode;
                if (req?.card?.cardType == CardType.OtuToken)
                {
                    ard.CardTypeFromFreeway = GetOverrideOtuTokenCardType(rsp, rsp.ccCreditReply);
                }

                ard.reconciliationId = PickPreferreconciliationID(rsp.ccCreditReply.reconciliationID, rsp.ccCreditReply.processorTransactionID);
            }
            else if (rsp.voidReply != null)
            {
                // The void reply's requestDateTime is parsed into a DateTime here, whereas the
                // keyed mapper copies it as text.
                hrd.TransactionDateTime = DateTime.Parse(rsp.voidReply.requestDateTime);
                if (!string.IsNullOrWhiteSpace(rsp.voidReply.amount))
                {
                    hrd.ApprovedAmount = decimal.Parse(rsp.voidReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                hrd.ProcessorResponseCode = rsp.voidReply.processorResponseCode;
                processorResponseMessage = rsp.voidReply.processorResponseMessage;
                ard.reconciliationId = PickPreferreconciliationID(rsp.voidReply.reconciliationID, rsp.voidReply.processorTransactionID);
            }
                       
            // Runs after the reply-section branches, so it applies even when there is no auth
            // reply. It overwrites cardType and network with the reply's network, which may be
            // null. PayPal and Venmo reconciliation follows the same raw capture-then-auth rule as
            // the keyed mapper.
            if (treq?.EntryMode == "scanned" || CardType.IsScannedCardType(treq?.CardType, ConfigurationManager.AppSettings))
            {
                ard.cardType = rsp.networkData?.network;
                ard.network = rsp.networkData?.network;
                if (ard.network != null)
                {
                    string network = ard.network.ToLower();
                    if (network.Equals("paypal")|| network.Equals("venmo"))
                    {
                        ard.reconciliationId = rsp.ccCaptureReply?.reconciliationID ?? rsp.ccAuthReply?.reconciliationID;
                    }
                }
            }
            
            // A DCC reply alone sets useDCC to true and copies the rate, currencies, foreign
            // amount and margin.
            if (rsp.dccReply != null)
            {
                ard.exchangeRate = rsp.dccReply.rate;
                ard.foreignCurrency = rsp.dccReply.foreignCurrency;
                ard.foreignCurrencyAlpha = rsp.dccReply.foreignCurrencyAlpha;
                ard.foreignCurrencyScale = rsp.dccReply.foreignCurrencyScale;
                ard.foreignAmount = rsp.dccReply.foreignAmount;
                ard.margin = rsp.dccReply.margin;
                ard.useDCC = true;
            }

            // A receipt PAN overrides the token's masked number here for every network, with no
            // ValueLink exclusion, unlike ReplyMessageToTransactionResponse.
            ard.accountNumberMasked = rsp.receiptData?.pan ?? ard.accountNumberMasked;
            hrd.Message = (processorResponseMessage ?? ard.Decision);

            // Set the HostErrorCode field of the FigaroAuthorizeResponse object.
            // The value is from reasonCode if set; or from processorResponseCode if set.
            if (!string.IsNullOrEmpty(ard.ReasonCode))
            {
                ard.HostErrorCode = ard.ReasonCode;
            }
            else if (!string.IsNullOrEmpty(hrd.ProcessorResponseCode))
            {
                ard.HostErrorCode = hrd.ProcessorResponseCode;
            }

            return ard;
        }

        /// <summary>
        /// Both overloads only choose the card type field of the typed reply and delegate to the
        /// string version.
        /// </summary>
        public string GetOverrideOtuTokenCardType(ReplyMessage reply, CCAuthReply authReply)
        {
            return GetOverrideOtuTokenCardType(reply, authReply.cardType);
        }
        public string GetOverrideOtuTokenCardType(ReplyMessage reply, CCCreditReply creditReply)
        {
            return GetOverrideOtuTokenCardType(reply, creditReply.cardType);
        }
        /// <summary>
        /// The token information card type wins whenever it is non-null. The fallback applies only
        /// when the reply card type is empty, the token type is null or empty, and
        /// otuCardTypeFallback is set. With a null token type, an empty reply type and no fallback,
        /// the result is the empty reply type.
        /// </summary>
        protected string GetOverrideOtuTokenCardType(ReplyMessage reply, string freewayCardType)
        {
            // Runtime evalation. This can't be done as a static property or the config file will not have loaded yet.
            string otuCardTypeFallback = ConfigurationManagerEx.GetStringSetting("otuCardTypeFallback", "");
            if (string.IsNullOrEmpty(freewayCardType))
            {
                if (string.IsNullOrEmpty(reply.tokenInformation?.cardType) && !string.IsNullOrEmpty(otuCardTypeFallback))
                {
                    return otuCardTypeFallback;
                }
            }
            return reply.tokenInformation?.cardType ?? freewayCardType;
        }

        /// <summary>
        /// Because the mode is stored lower-cased, only text that lowers to
        /// "processortransactionid" selects the processor ID. Any other setting, including a
        /// misspelling, falls through to the reconciliation ID.
        /// </summary>
        private string PickPreferreconciliationID(string reconciliationID, string processorTransactionID)
        {
            string value = "";
            switch (reconciliationIDMode)
            {
                case "processortransactionid":
                    value = processorTransactionID;
                    break;
                case "reconciliationid":
                default:
                    value = reconciliationID;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Sends a follow-up service that references an earlier request, with only signature and
        /// chip data in pos. No merchant reference, totals, card, hotel data or billTo are sent.
        /// The reply is mapped without a TransactionRequest, so request-derived response fields
        /// stay unset.
        /// </summary>
        public TransactionResponse PerformFollowupRequest(TransactionRequest treq, bool alwaysGoOnline)
        {
            RequestMessage req = new RequestMessage();
            Pos pos = new Pos();
            req.orderRequestID = treq.RequestId;
            req.clientId = treq.ClientId;
            req.terminalId = treq.TerminalId;
            req.storeId = treq.StoreId;
            pos.sigData = treq.SigData;
            pos.chipData = treq.ChipData;
            req.pos = pos;
            req.ccFollowupService = new CCFollowupService
            {
                run = "true"
            };

            // Runs before the send, so offline follow-ups go out with SetOfflineFields data and
            // online ones with the default offlineControl values.
            SAFSetOfflineField(treq, req);

            // Goes through the guarded public entry. The void check cannot trip here because this
            // request never has a voidService.
            ReplyMessage rsp = RunFreewayRequest(req, alwaysGoOnline);
            return ReplyMessageToTransactionResponse(rsp, null);
        }
    }
}
