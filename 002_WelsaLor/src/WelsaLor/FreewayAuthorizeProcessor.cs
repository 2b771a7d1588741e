/*
 * Builds Freeway SOAP request messages for card authorizations, captures, refunds, voids, DCC
 * lookups, follow-ups and key exchanges, sends them, and maps the replies back to the caller's
 * response types. Every outbound message goes through RunFreewayRequestInternal. That method stops
 * forced-offline requests early, can remap store and terminal ids through the MPC mapper, and
 * raises the timeout for scanned cards. On a send failure it hands the message to the TOR queue
 * and returns an offline-decline failure reply. Each reply that comes back records the sent
 * message, its request id and whether it was accepted on the instance, and the later follow-up and
 * void calls read that state. Configuration switches are read once into static fields when the
 * class is first used.
 */
using Atlas.MsrLibPal;
using PellaRen.Components.OfflineTracker;
using PellaRen.Components.Tor;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using MsrLib;
using MsrLib.Bluetooth;
using MsrLib.Logging;
using WelsaLor.GiftCardUtilities;
using WelsaLor.GiftCardUtilities.ValueLink;
using WelsaLor.Logging;
using WelsaLor.MPCMapping;
using WelsaLor.TOR;
using WelsaLor.Util;
using WelsaLor.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Web.Hosting;
using PellaRen.StoreAndForwardComponent;

namespace WelsaLor
{
    /// <summary>
    /// Instance fields carry state from one call to the next, so follow-up, reversal and void calls
    /// act on the most recent request this same instance sent to Freeway. Static fields hold
    /// configuration and the AMA client, and these are shared by every instance.
    /// </summary>
    public class FreewayAuthorizeProcessor : IAuthorizeProcessor
    {
        /// <summary>
        /// Terminal id written over the request's TerminalId when the device driver is "simple" and
        /// MPC lookup is off. An empty string, the default, turns the substitution off entirely.
        /// </summary>
        private static string _idTechOverrideTerminalId = ConfigurationManagerEx.GetStringSetting("simpleTerminalOverride", string.Empty);
        /// <summary>
        /// Lower-cased once so PickPreferreconciliationID can compare against lower-case literals;
        /// the default "reconciliationID" becomes "reconciliationid". Any value other than
        /// "processortransactionid" ends up selecting the reconciliationID field.
        /// </summary>
        private static string reconciliationIDMode = ConfigurationManagerEx.GetStringSetting("reconciliationIDMode","reconciliationID").ToLower();
        /// <summary>
        /// When true, each request not sent with bypassSiteCodeLookup has its store and terminal
        /// ids replaced from the MPC mapping. In that case the AMA activation check after an
        /// accepted reply is skipped, and the simple-device terminal override is not applied.
        /// </summary>
        private static bool _enableMpcLookup = ConfigurationManagerEx.GetBooleanSetting("EnableMpcLookup", false);
        /// <summary>
        /// Static, so one mapper serves every instance, both for the lookup before sending and for
        /// HandleResponse afterwards.
        /// </summary>
        private static MPCMapper _mpcMapper = new MPCMapper();
        /// <summary>
        /// Fallback return fee for check replies whose checkReceiptData carries no returnCheckFee;
        /// it is an empty string when the setting is absent.
        /// </summary>
        private static string _defaultCheckReturnFee = ConfigurationManagerEx.GetStringSetting("check.returnFee", "");
        private LogEntry _entry
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// Reads _didAuth. It becomes true only after a Freeway reply with decision "ACCEPT", and
        /// becomes false again when a later void on this instance is accepted. Forced-offline and
        /// failure replies never set it.
        /// </summary>
        public bool DidAuthorize
        {
            get
            {
                return _didAuth;
            }
        }

        private const string SETTING_CHECK_RETURNFEE = "check.returnFee";
        /// <summary>
        /// Static, so every constructor call replaces the client used by all instances. It may be
        /// null; the only call through it is null-conditional.
        /// </summary>
        static SusannaDmpClient _amaClient;

        /// <summary>
        /// Stores the collaborators for later calls. deviceId is only passed on to the MPC mapping
        /// lookup and may be left null.
        /// </summary>
        public FreewayAuthorizeProcessor(ConfigHelper syscfg, SusannaDmpClient amaClient, IMsrLogger logger, string deviceId = null)
        {
            _syscfg = syscfg;
            _logger = logger;
            _amaClient = amaClient;
            _deviceId = deviceId;
        }

        private ConfigHelper _syscfg;
        IMsrLogger _logger;
        string _deviceId;
        /// <summary>
        /// Network data taken from the card swipe in AuthorizePaymentSwiped. VoidFailedTransaction
        /// reuses it, so the void carries the same host control data, MAC values and sequence
        /// number as the authorization. It stays null when no swipe authorization ran or the swipe
        /// had none of those fields.
        /// </summary>
        private NetworkData authorizationNetworkData;
        const string MASKEDFORSECURITY = "MaskedForSecurity";

        /// <summary>
        /// Request id of the last reply received; follow-ups and voids send it as orderRequestID.
        /// It is null if no reply has come back yet, or if the last reply had no id.
        /// </summary>
        string _requestId;
        /// <summary>
        /// Last message whose SOAP call returned without an exception, of any request type.
        /// Follow-ups and voids copy client, store and terminal ids and the client metadata from
        /// it.
        /// </summary>
        RequestMessage _authRequest;
        bool _didAuth; // Did we get an actual bank-approved auth, as opposed to offline or failsafe? Used for reversal logic

        /// <summary>
        /// A new reply object is built on each access, so a caller that changes the returned object
        /// does not affect later failures. It is returned for send failures and for any other
        /// exception thrown while sending.
        /// </summary>
        ReplyMessage OfflineDeclineFailureReply => new ReplyMessage
        {
            decision = "FAILURE",
            reasonCode = ErrorCode.OfflineDecline,
        };

        /// <summary>
        /// Public entry point with the same behaviour as the internal runner. The follow-up path
        /// uses it with bypassSiteCodeLookup set to true.
        /// </summary>
        public ReplyMessage RunFreewayRequest(RequestMessage rm, bool forceOffline, bool bypassSiteCodeLookup = false, bool disableTOR = false)
        {
            return RunFreewayRequestInternal(rm, forceOffline, bypassSiteCodeLookup, disableTOR);
        }

        /// <summary>
        /// Steps run in this order: forced-offline check, configuration, MPC remap, TOR keys,
        /// scanned-card timeout, send, state capture, mapper and AMA notifications. No exception
        /// from the SOAP call escapes; every exception becomes OfflineDeclineFailureReply. An MPC
        /// mapping error becomes a reply with decision "E".
        /// </summary>
        private ReplyMessage RunFreewayRequestInternal(RequestMessage rm, bool forceOffline, bool bypassSiteCodeLookup = false, bool disableTOR = false)
        {
            // Checks the caller's flag before the TOR queue's own forced-offline state. Either one
            // returns decision "F" with reason ForceOffline without contacting the server, and
            // leaves _authRequest, _requestId and _didAuth unchanged.
            if (forceOffline || TORQueue.Instance.IsForceOffline(false, false))
            {
                _logger?.LogMessage(MsrLogLevel.Info, "FreeWay request forced offline");
                return new ReplyMessage
                {
                    decision = "F",
                    reasonCode = ErrorCode.ForceOffline,
                };
            }

            // Built per request from the message's ids before MPC remapping, so the ids in the
            // configuration are the unmapped ones even when rm is changed below. The timeout is 35
            // when freewayTimeout is not configured.
            FreewayConfiguration offlineConfig = new FreewayConfiguration
            {
                ServerUrl = _syscfg.GetStringSetting("freewayUrl"),
                ClientId = rm.clientId,
                StoreId = rm.storeId,
                TerminalId = rm.terminalId,
                MixCredentials = CredentialMixMode.UseConsistentCredentials,
                Timeout = _syscfg.GetIntSetting("freewayTimeout", 35)
            };

            // Stays null when MPC lookup is off or bypassed. HandleResponse is guarded by the same
            // condition, so it never receives this null.
            IMarshaStateInfo stateInfo = null;
            if (_enableMpcLookup && !bypassSiteCodeLookup)
            {
                try
                {
                    // Writes the mapped ids into rm itself. The caller's message object, any TOR
                    // entry and _authRequest therefore all carry the mapped ids from here on.
                    stateInfo = _mpcMapper.GetMPCMapping(_logger, null, rm.storeId, _deviceId, SusannaDaemon.GetThisWorkstationId(_syscfg));
                    rm.storeId = stateInfo.StoreId;
                    rm.terminalId = stateInfo.TerminalId;
                }
                catch (MPCMapping.MPCException mpce) // Consistent with Susanna behavior of not throwing exceptions to higher layers
                {
                    // Mapping failures are not rethrown. They become decision "E" with the
                    // mapper's error code, and nothing is sent to Freeway.
                    return new ReplyMessage
                    {
                        decision = "E",
                        reasonCode = (string)mpce.errorCode
                    };
                }
            }

            // Set Tor flags for scanned cards and Alipay codes
            rm.SetTorKeys(true);
            // give a longer timeout for freeway request for scanned cards and Alipay codes
            // uses general logic which determined the card type by its serial number
            if (rm.pos?.entryMode == "scanned"
                || CardType.IsScannedCardType(rm?.card?.cardType, ConfigurationManager.AppSettings))
            {
                // Replaces the primary timeout rather than adding to it, with a floor of 35.
                // Example: a secondary setting of 20 gives Max(20, 35) = 35, and the default of 60
                // gives 60.
                int timeoutSecs = _syscfg.GetIntSetting("freewaySecondaryTimeout", 60);
                offlineConfig.Timeout = Math.Max(timeoutSecs, 35);
            }

            // Serialized with the scrubbing serializer, so the one-line trace goes through its
            // masking rather than raw ToString output.
            _logger?.LogMessage(MsrLogLevel.Trace, "FW Q: " + ScrubbingSerializer.SerializeToXml(rm, ObjectLogMode.OneLine));
            _entry?.LogMessage("FreewayRequest", ScrubbingSerializer.SerializeToXml(rm, ObjectLogMode.PrettyPrint));
            try
            {
                // A new SoapClient is created for every request, and the configuration object
                // built above is passed with the message.
                ReplyMessage result = new SoapClient().RunTransaction(offlineConfig, rm);
                // These fields change only when RunTransaction returns without throwing. An
                // exception leaves the values from the previous request in place. Follow-up and
                // void messages also pass through here, so they replace the stored message and id
                // with their own.
                _authRequest = rm;
                _requestId = result?.requestID;
                // _didAuth is only ever raised here. A non-ACCEPT reply leaves an earlier true
                // value untouched, and only an accepted void resets it.
                if (result != null && result.decision == "ACCEPT") _didAuth = true;
                _logger?.LogMessage(MsrLogLevel.Trace, "FW A: " + ScrubbingSerializer.SerializeToXml(result, ObjectLogMode.OneLine)); // Crypto fields will be undefined and unused for ReplyMessages
                _entry?.LogMessage("FreewayResponse", ScrubbingSerializer.SerializeToXml(result, ObjectLogMode.PrettyPrint));

                if (_enableMpcLookup && !bypassSiteCodeLookup)
                {
                    // Passes the reply's reason code back to the mapper together with the state
                    // info from the lookup, so the mapper can react to the outcome for that site.
                    _mpcMapper.HandleResponse(result.reasonCode, stateInfo);
                }

                // If we're not using MPC, make sure the site's activated with AMA
                if (!_enableMpcLookup && _didAuth)
                {
                    // The returned task is not awaited, so the reply is returned without waiting
                    // for the activation check. An empty clientId is sent as null.
                    _amaClient?.CheckAmaActivationAsync(rm.storeId, rm.terminalId, string.IsNullOrEmpty(rm.clientId) ? null : rm.clientId);
                }

                return result;
            }
            catch (WebException wex)
            {
                // Communication failures log the WebException status and message, not the full
                // stack trace.
                _logger?.LogMessage(MsrLogLevel.Error, String.Format("FreewayCommFailure - {0}: {1}", wex.Status, wex.Message));
                _entry?.LogMessage("FreewayCommFailure", String.Format("{0}: {1}", wex.Status, wex.Message));
                // When disableTOR is false the request is offered to the TOR queue. The caller
                // gets the offline-decline failure either way, whether or not the queue accepts
                // it.
                if (!disableTOR) DoTor(wex, rm, offlineConfig);
                return OfflineDeclineFailureReply;
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(MsrLogLevel.Error, "FW F: " + ex.ToString());
                _entry?.LogMessage(ex);
                // For non-web exceptions the "as" cast yields null, so TryEnqueue receives no
                // exception object and decides eligibility from the message and configuration
                // alone.
                if (!disableTOR) DoTor(ex as WebException, rm, offlineConfig); // Will get set to null if non-WebException
                return OfflineDeclineFailureReply;
            }
        }

        /// <summary>
        /// Enqueue errors are caught and logged, so the failure reply in the runner is still
        /// returned. A false result from TryEnqueue means the request was not eligible, and that is
        /// only traced.
        /// </summary>
        private void DoTor(WebException webex, RequestMessage rm, FreewayConfiguration cfg)
        {
            try
            {
                if (!TORQueue.Instance.TryEnqueue(webex, rm, cfg))
                {
                    _logger?.LogMessage(MsrLogLevel.Trace, "Request ineligible for TOR");
                }
            }
            catch (Exception tex)
            {
                _logger?.LogMessage(MsrLogLevel.Error, "Failed to enqueue a TOR request: " + tex.ToString());
                _entry?.LogMessage(tex);
            }
        }
        /// <summary>
        /// Copies device event fields into a CardSwipeEvents object that the request builders
        /// share. dev may be null, which leaves SerialNumber unset. psd must be non-null because
        /// its Language is read.
        /// </summary>
        public static CardSwipeEvents CreateCardSwipeEventsFromOperationEvent(PaymentStateData psd, IMsrDeviceInstance dev, MsrOperationEventArgs operationEvent)
        {
            CardSwipeEvents ev = new CardSwipeEvents();
            if (dev != null) ev.SerialNumber = MsrLibPalDeviceAdapterFactory.GetPoiDeviceIdentifier(dev);
            ev.AccountType = operationEvent.GetAccountTypeString();
            ev.AvsStreet = operationEvent.AvsStreet;
            ev.AvsZip = operationEvent.AvsZip;
            // Example: an event with an empty CardType and EntryMode "scanned" gets the configured
            // scanned card type. Any other event keeps the driver's CardType, even when it is
            // empty.
            if (String.IsNullOrEmpty(operationEvent.CardType) && operationEvent.EntryMode == "scanned")
            {
                ev.CardType = CardType.GetScannedCardType(ConfigurationManager.AppSettings);
            }
            else
            {
                ev.CardType = operationEvent.CardType;
            }

            ev.TokenType = operationEvent.TokenType;
            ev.DebitSequenceNumber = operationEvent.PosSeqNum;
            ev.EmvData = operationEvent.GetChipDataString();
            ev.EncMode = operationEvent.GetEncryptionModeString();
            ev.EntryMode = operationEvent.GetEntryModeString();
            ev.FallbackReason = operationEvent.GetFallbackReasonString();
            ev.HostControlData = operationEvent.HostControlData;
            ev.IssuerScriptResults = operationEvent.IssuerScriptResults;
            ev.LanguageCode = psd.Language;
            ev.MacValue = operationEvent.Mac;
            ev.MacKey = operationEvent.MacKey;
            ev.MagicCookie = operationEvent.MagicCookie;
            ev.MsrControlData = operationEvent.GetMsrDeviceDataString();
            ev.MsrType = operationEvent.MsrType;
            ev.PinBlock = operationEvent.PinBlock;
            ev.PinKsn = operationEvent.PinKsn;
            ev.Track1 = operationEvent.GetTrack1String();
            ev.Track1e = operationEvent.Track1Encrypted;
            ev.Track1len = operationEvent.GetTrack1PlaintextLengthString();
            ev.Track1Masked = operationEvent.Track1Masked;
            ev.Track2 = operationEvent.GetTrack2String();
            ev.Track2e = operationEvent.Track2Encrypted;
            ev.Track2len = operationEvent.GetTrack2PlaintextLengthString();
            ev.Track2Masked = operationEvent.Track2Masked;
            ev.Track3 = operationEvent.Track3;
            ev.Tracke = operationEvent.TrackBothEncrypted;
            ev.TrackKsn = operationEvent.TrackKsn;
            ev.NameOnCard = operationEvent.NameOnCard;
            // Only two values are produced: "Y" when the event is an SCA upgrade response,
            // otherwise an empty string.
            ev.ScaUpgrade = operationEvent.IsScaUpgradeResponse ? "Y" : string.Empty;
            ev.TransactionAmount = operationEvent.TransactionAmount;
            ev.TipAmount = operationEvent.TipAmount;
            ev.CashBackAmount = operationEvent.CashBackAmount;

            return ev;
        }
        /// <summary>
        /// The terminal override is applied to treq before AuthorizePaymentSwiped copies TerminalId
        /// into the message; calling them in the other order would send the unmodified id.
        /// </summary>
        public FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest treq, PaymentStateData psd, IMsrPaymentOperation op, MsrOperationEventArgs operationEvent, bool allowGen1ChipTc)
        {
            CardSwipeEvents ev = CreateCardSwipeEventsFromOperationEvent(psd, op.DeviceInstance, operationEvent);
            ApplySimpleMsrOverrideTerminalIdIfNecessary(op.DeviceInstance, treq);
            return AuthorizePaymentSwiped(treq, psd, ev, operationEvent, allowGen1ChipTc);
        }

        /// <summary>
        /// Path for callers that already hold swipe data. There is no operation event, so chip TC
        /// detection, event amounts and the token override in AuthorizePaymentSwiped do not apply,
        /// and the simple-device terminal override is not run.
        /// </summary>
        public FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest treq, PaymentStateData psd, CardSwipeEvents cse, bool allowGen1ChipTc)
        {
            return AuthorizePaymentSwiped(treq, psd, cse, null, allowGen1ChipTc);
        }

        /// <summary>
        /// Used instead of the auth and capture services when the payment mode is Return. A Void
        /// transaction gets a voidService and its purchaseTotals is cleared. Every other type gets
        /// a ccCreditService carrying the commerce indicator and business date.
        /// </summary>
        private void MakeRefund(RequestMessage req, TransactionRequest treq)
        {
            if (treq.TransactionType == TransactionType.Void)
            {
                req.voidService = new VoidService
                {
                    run = "true",
                    offline = (treq.Offline ? "Y" : "N"),
                };
                req.purchaseTotals = null;
            }
            else
            {
                req.ccCreditService = new CCCreditService()
                {
                    run = "true",
                    offline = (treq.Offline ? "Y" : "N"),
                    commerceIndicator = GetCommerceTypeCode(treq.CommerceIndicator),
                    businessDate = treq.BusinessDate,
                };
                // Activate, Reload, Issue and Payment send an explicit transType. FullVoid sends
                // neither a transType nor industry data. Any other type sends the request's
                // industry data type instead of a transType.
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
        /// Adds a token-create service only when TokenType is non-empty. dynExp is "Y" only when
        /// the nullable TokenDynExp is exactly true; null and false both give "N".
        /// </summary>
        private void CreateToken(TransactionRequest treq, RequestMessage req)
        {
            if (!String.IsNullOrEmpty(treq.TokenType))
            {
                req.tokenCreateService = new TokenCreateService()
                {
                    run = "true",
                    type = treq.TokenType,
                    dynExp = treq.TokenDynExp == true ? "Y" : "N",
                };
            }
        }

        /// <summary>
        /// Only the first reply block present is read, in the order auth, capture, credit, void;
        /// later blocks are ignored. Decision is cut to its first character, so "ACCEPT" becomes
        /// "A".
        /// </summary>
        private TransactionResponse ReplyMessageToTransactionResponse(ReplyMessage rsp, FigaroAuthorizeResponseData dccInfo)
        {
            TransactionResponse resp = new TransactionResponse
            {
                Decision = rsp.decision.Substring(0, 1),
                ErrorCode = rsp.reasonCode,
                RequestId = rsp.requestID,
                PrevRequestId = rsp.voidReply?.prevRequestID,
            };

            if (rsp.tokenInformation != null)
            {
                // Token fields are copied when there was no token-create reply or it reported
                // "100". Token information that arrives alongside a failed token create is
                // dropped.
                if (rsp.tokenCreateReply == null || rsp.tokenCreateReply.reasonCode == "100") // no TCEN || TCEN success
                {
                    resp.ExpiryDate = UtilityFuncs.MakeExpiryDate(rsp.tokenInformation.cardExpirationYear, rsp.tokenInformation.cardExpirationMonth);
                    resp.Token = rsp.tokenInformation.token;
                    resp.MaskedCardNumber = rsp.tokenInformation.accountNumberMasked;
                    resp.TokenExpiration = rsp.tokenInformation.tokenExpiration;
                }
            }

            string processorResponseCode = null;
            string processorResponseMessage = null;

            // not interested in ccFollowupReplyData (we don't do two-message failsafe)
            // nor ccBalanceReplyData
            if (rsp.ccAuthReply != null)
            {
                resp.ChipData = rsp.ccAuthReply.chipData;
                resp.ApprovalCode = rsp.ccAuthReply.authorizationCode;
                resp.ApprovalDate = rsp.ccAuthReply.requestDateTime;
                if (rsp.ccAuthReply.amount != null)
                {
                    // Amounts are parsed with the invariant culture and NumberStyles.Any, so a
                    // reply amount of "1,234.50" becomes 1234.50 on any machine culture.
                    resp.ApprovedAmount = Decimal.Parse(rsp.ccAuthReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseCode = rsp.ccAuthReply.processorResponseCode;
                if (rsp.ccAuthReply.amountDelta != null)
                {
                    resp.AmountDelta = Decimal.Parse(rsp.ccAuthReply.amountDelta, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseMessage = rsp.ccAuthReply.processorResponseMessage;
                if (rsp.ccAuthReply.accountBalance != null)
                {
                    resp.AccountBalance = Decimal.Parse(rsp.ccAuthReply.accountBalance, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                resp.AvsCode = rsp.ccAuthReply.avsCode;
                resp.CvCode = rsp.ccAuthReply.cvCode;
                resp.AvsCodeRaw = rsp.ccAuthReply.avsCodeRaw;
                resp.CvCodeRaw = rsp.ccAuthReply.cvCodeRaw;
                // Compared case-insensitively, so "y" also sets PartialAmount to "Y". Any other
                // value leaves PartialAmount unset.
                if (rsp.ccAuthReply.partialAmount.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    resp.PartialAmount = "Y";
                }
                // Whether the reconciliation id or the processor transaction id is kept depends on
                // the configured reconciliationIDMode.
                resp.ReconciliationId = PickPreferreconciliationID(rsp.ccAuthReply.reconciliationID, rsp.ccAuthReply.processorTransactionID);
            }
            else if (rsp.ccCaptureReply != null)
            {
                if (rsp.ccCaptureReply.amount != null)
                {
                    resp.ApprovedAmount = Decimal.Parse(rsp.ccCaptureReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseCode = rsp.ccCaptureReply.processorResponseCode;
                processorResponseMessage = rsp.ccCaptureReply.processorResponseMessage;
                if (rsp.ccCaptureReply.partialAmount.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    resp.PartialAmount = "Y";
                }
                resp.ReconciliationId = PickPreferreconciliationID(rsp.ccCaptureReply.reconciliationID, rsp.ccCaptureReply.processorTransactionID);
            }
            else if (rsp.ccCreditReply != null)
            {
                resp.ChipData = rsp.ccCreditReply.chipData;
                resp.ApprovalCode = rsp.ccCreditReply.authorizationCode;
                if (rsp.ccCreditReply.amount != null)
                {
                    resp.ApprovedAmount = Decimal.Parse(rsp.ccCreditReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseCode = rsp.ccCreditReply.processorResponseCode;
                processorResponseMessage = rsp.ccCreditReply.processorResponseMessage;
                if (rsp.ccCreditReply.accountBalance != null)
                {
                    resp.AccountBalance = Decimal.Parse(rsp.ccCreditReply.accountBalance, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                resp.ReconciliationId = PickPreferreconciliationID(rsp.ccCreditReply.reconciliationID, rsp.ccCreditReply.processorTransactionID);
            }
            else if (rsp.voidReply != null)
            {
                resp.ApprovalDate = rsp.voidReply.requestDateTime;
                // The void amount is skipped when empty or whitespace, not only when null, unlike
                // the other reply blocks.
                if (!string.IsNullOrWhiteSpace(rsp.voidReply.amount))
                {
                    resp.ApprovedAmount = Decimal.Parse(rsp.voidReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseCode = rsp.voidReply.processorResponseCode;
                processorResponseMessage = rsp.voidReply.processorResponseMessage;
                if (rsp.voidReply.partialAmount.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    resp.PartialAmount = "Y";
                }
                resp.ReconciliationId = PickPreferreconciliationID(rsp.voidReply.reconciliationID, rsp.voidReply.processorTransactionID);
            }

            // If there are DCC data in the original response, propagate them to the end
            if (dccInfo != null)
            {
                // DCC fields come from the supplied response data, not from this reply, so a
                // caller that passes null gets no foreign-currency fields.
                resp.ForeignAmount = dccInfo.foreignAmount;
                resp.ForeignCurrency = dccInfo.foreignCurrency;
                resp.ForeignCurrencyAlpha = dccInfo.foreignCurrencyAlpha;
                resp.ForeignCurrencyScale = dccInfo.foreignCurrencyScale;
                resp.ExchangeRate = dccInfo.exchangeRate;
                resp.Margin = dccInfo.margin;
                resp.DccElected = dccInfo.useDCC;
            }

            resp.ProcessorCode = processorResponseCode;
            // Falls back to the raw decision, for example "ACCEPT", when no reply block supplied a
            // processor message.
            resp.Message = processorResponseMessage ?? rsp.decision;
            return resp;
        }

        /// <summary>
        /// Sends through the internal runner honouring the request's ForceOffline flag, with MPC
        /// lookup and TOR both active, then maps the reply together with the sent message.
        /// </summary>
        private FigaroAuthorizeResponseData MakeAuthorizeResponseData(RequestMessage req, TransactionRequest request)
        {
            return MakeAuthorizeResponseData(
                RunFreewayRequestInternal(req, request.ForceOffline), 
                request, 
                req);
        }

        /// <summary>
        /// Bit test on the mode flags. A mode holding both AuthOnly and CaptureOnly bits enables
        /// both the auth and the capture services on one message.
        /// </summary>
        static bool EnableAuthService(TransactionRequest treq)
        {
            return 0 != (treq.TransactionMode & TransactionMode.AuthOnly);
        }

        /// <summary>
        /// Independent of the auth test, so a capture service can be added with or without an auth
        /// service.
        /// </summary>
        static bool EnableCaptureService(TransactionRequest treq)
        {
            return 0 != (treq.TransactionMode & TransactionMode.CaptureOnly);
        }

        /// <summary>
        /// The amount is formatted with the current culture's number of currency decimal places but
        /// invariant separators. Example: 7.5 with two currency digits becomes "7.50". The request
        /// is not forced offline, and MPC and TOR stay active.
        /// </summary>
        public ReplyMessage GetDccRate(DccRateRequest rateRequest)
        {
            RequestMessage req = new RequestMessage
            {
                dccService = new DccService()
                {
                    run = "true",
                    amount = rateRequest.amount.ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture),
                    bin = rateRequest.bin,
                },
                pos = new Pos
                {
                    encMode = rateRequest.pos_encMode,
                    trackKsn = rateRequest.pos_trackKsn,
                    msrType = rateRequest.pos_msrType,
                    track2e = rateRequest.pos_track2e
                },
                clientId = rateRequest.clientId,
                storeId = rateRequest.storeId,
                terminalId = rateRequest.terminalId
            };

            return RunFreewayRequestInternal(req, false);
        }

        /// <summary>
        /// Sends a DCC request built from live device data. The BIN is the first six characters of
        /// the masked card number, so that number must have at least six characters. The
        /// simple-device terminal override is applied first, so the message carries the overridden
        /// id.
        /// </summary>
        public ReplyMessage GetDCCInformation(TransactionRequest treq, PaymentStateData psd, IMsrDeviceInstance dev, MsrOperationEventArgs ev)
        {
            ApplySimpleMsrOverrideTerminalIdIfNecessary(dev, treq);
            CardSwipeEvents cse = CreateCardSwipeEventsFromOperationEvent(psd, dev, ev);
            RequestMessage req = new RequestMessage
            {
                // dcc has to be requested as its own message
                dccService = new DccService()
                {
                    run = "true",
                    amount = treq.TransactionAmount.ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture),
                    bin = psd.MaskedCardNumber.Substring(0, 6) // first six pan numbers
                },

                clientId = treq.ClientId,
                storeId = treq.StoreId,
                terminalId = treq.TerminalId,

                pos = new Pos
                {
                    encMode = cse.EncMode,
                    trackKsn = cse.TrackKsn,
                    msrType = cse.MsrType,
                    track2e = cse.Track2e,
                },
                card = new Card()
                {
                    cardType = (!string.IsNullOrEmpty(treq.CardType) && treq.CardType != "token" && treq.CardType != "atoken" ? treq.CardType : cse.CardType),
                    pinBlock = cse.PinBlock,
                    pinKsn = cse.PinKsn,
                    issuer = treq.IssuerCode,
                },
                purchaseTotals = new PurchaseTotals
                {
                    // External amounts if exist else apply standard logic
                    // Send in all amounts for currency purposes
                    chargeAmount = (ev?.TransactionAmount ?? treq.TransactionAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture),
                },
            };

            // Tax and tip are sent whenever present, including zero. Cash back and donation below
            // are sent only when greater than zero.
            if (treq.TaxAmount != null)
            {
                req.purchaseTotals.taxTotal = ((decimal)treq.TaxAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            if (treq.TipAmount != null)
            {
                req.purchaseTotals.tipAmount = ((decimal)treq.TipAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            // Here the request's cash-back amount takes precedence and the event's amount is the
            // fallback, the opposite order to AuthorizePaymentSwiped.
            if (treq.CashBackAmount != null && treq.CashBackAmount > 0)
            {
                req.purchaseTotals.cashBackAmount = ((decimal)treq.CashBackAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            else if (ev?.CashBackAmount > 0)
            {
                req.purchaseTotals.cashBackAmount = ((decimal)ev?.CashBackAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            if (cse != null) req.magicCookie = cse.MagicCookie;

            // Donation details go out only for a positive amount. An empty prompt method is sent
            // as the string form of DonationPromptMethod.other.
            if (treq.DonationAmount != null && treq.DonationAmount > 0)
            {
                req.purchaseTotals.donationTotal = treq.DonationAmount?.ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
                req.purchaseTotals.donationDetail = new DonationDetail()
                {
                    providerId = treq.DonationProvider,
                    promptMethod = String.IsNullOrEmpty(treq.DonationPromptMethod) ? DonationPromptMethod.other.ToString() : treq.DonationPromptMethod,
                    charityMerchantNumber = treq.DonationCharityMerchantNumber

                };
            }

            // Honours the request's ForceOffline flag; a forced request returns decision "F"
            // without being sent.
            return RunFreewayRequestInternal(req, treq.ForceOffline);
        }

        /// <summary>
        /// Changes treq in place, and only when MPC lookup is off, the override setting is
        /// non-empty and the device driver is "simple". In every other case the request's
        /// TerminalId is left as it was.
        /// </summary>
        private void ApplySimpleMsrOverrideTerminalIdIfNecessary(IMsrDeviceInstance dev, TransactionRequest req)
        {
            if (!_enableMpcLookup)
            {
                if (!string.IsNullOrEmpty(_idTechOverrideTerminalId))
                {
                    if (dev?.Properties?.Driver == "simple")
                    {
                        _logger.LogMessage(MsrLogLevel.Info, "Simple Msr Device detected and simpleTerminalOverride is configured, updating TerminalId.");
                        req.TerminalId = _idTechOverrideTerminalId;
                    }
                }
            }
        }

        /// <summary>
        /// DCC request without device data. Only the exact card type "token" takes the token
        /// branch; "atoken" and everything else need a masked card number of at least six
        /// characters for the BIN.
        /// </summary>
        public ReplyMessage GetDCCInformation(TransactionRequest treq)
        {
            RequestMessage req = new RequestMessage
            {
                // dcc has to be requested as its own message
                dccService = new DccService()
                {
                    run = "true",
                    amount = treq.TransactionAmount.ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture),
                },

                clientId = treq.ClientId,
                storeId = treq.StoreId,
                terminalId = treq.TerminalId,
            };
            if (treq.CardType == "token")
            {
                req.dccService.bin = "000000"; // if token are there errors with the bins expected by Freeway SVA
                req.card = new Card
                {
                    accountNumber = treq.CardNumber,
                    cardType = "token",
                };
            }
            else
            {
                req.dccService.bin = treq.MaskedCardNumber.Substring(0, 6); // first six pan numbers
            }

            return RunFreewayRequestInternal(req, treq.ForceOffline);
        }

        /// <summary>
        /// Returns null when none of the four fields is set, so the message omits networkData.
        /// Example: a swipe with only a sequence number gives an object holding just posSeqNum.
        /// </summary>
        private static NetworkData GetNetworkData(CardSwipeEvents e)
        {
            bool gotOne = false;
            NetworkData nd = new NetworkData();
            if (e.HostControlData != null)
            {
                nd.hostControlData = e.HostControlData;
                gotOne = true;
            }

            if (e.MacValue != null)
            {
                nd.mac = e.MacValue;
                gotOne = true;
            }
            if (e.MacKey != null)
            {
                nd.macKey = e.MacKey;
                gotOne = true;
            }

            if (e.DebitSequenceNumber != null)
            {
                nd.posSeqNum = e.DebitSequenceNumber;
                gotOne = true;
            }

            if (gotOne)
            {
                return nd;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds an authorization, capture or refund message from the request, the swipe events
        /// and the optional device event, sends it, and maps the reply. Later steps deliberately
        /// overwrite earlier ones: card type, account number, entry mode and track data are each
        /// set in several places, and the last matching block wins.
        /// </summary>
        private FigaroAuthorizeResponseData AuthorizePaymentSwiped(TransactionRequest treq, PaymentStateData psd, CardSwipeEvents e, MsrOperationEventArgs operationEvent, bool allowGen1ChipTc)
        {
            // Set only when an auth service is added. It then lets swipe AVS data replace the
            // billing block below.
            bool forceAuth = false;
            RequestMessage req = new RequestMessage
            {
                clientId = treq.ClientId,
                storeId = treq.StoreId,
                terminalId = treq.TerminalId,
                merchantReferenceCode = treq.MerchantReferenceCode
            };

            //PinPad Information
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
            if (psd != null && psd.Language != null) req.language = psd.Language;

            // Also kept on the instance, so a later VoidFailedTransaction sends the same network
            // data.
            req.networkData = authorizationNetworkData = GetNetworkData(e);

            // Also sets clerkId and a full billTo from the request. The AVS block further down can
            // replace that billTo with one holding only street and postal code.
            GetHotelData(req, treq);

            // If OriginalSubmitDate does not parse, the current time is sent.
            DateTime originalSubmitDate;
            if (!DateTime.TryParse(treq.OriginalSubmitDate, out originalSubmitDate))
            {
                originalSubmitDate = DateTime.Now;
            }
            // Keeps any offline control object that an earlier step may have created rather than
            // replacing it.
            if (req.offlineControl == null)
                req.offlineControl = new OfflineControl();
            req.offlineControl.safSystemId = "W";
            req.offlineControl.cao = "Y";
            // The "o" round-trip format keeps the time zone offset when the value is local, as it
            // is for the DateTime.Now fallback.
            req.offlineControl.originalSubmitDate = originalSubmitDate.ToString("o");
            req.offlineControl.paymentKey = treq.PaymentKey;

            // The Return payment mode takes the refund or void path and skips both the auth and
            // capture services. psd may be null, and then the message is built as a sale.
            if (psd != null && psd.PaymentMode == PaymentMode.Return)
            {
                    this.MakeRefund(req, treq);
            }
            else
            {
                if (EnableAuthService(treq))
                {
                    forceAuth = true;
                    req.ccAuthService = new CCAuthService()
                    {
                        run = "true",
                        recurring = treq.Recurring.HasValue ?
                                        (treq.Recurring.GetValueOrDefault() ? "Y" : "N") : null,
                        commerceIndicator = GetCommerceTypeCode(treq.CommerceIndicator),
                        allowPartial = treq.AllowPartial,
                        returnBalance = "Y",
                        industryDatatype = treq.IndustryDataType,
                        verbalAuthCode = treq.VerbalAuthCode,
                        offline = (treq.Offline ? "Y" : "N"),
                        authType = String.IsNullOrEmpty(treq.VerbalAuthCode) ? null : "verbal",
                        scaUpgrade = e.ScaUpgrade,
                    };

                    // Replaces the verbal auth type set above when gen-1 chip TC is allowed and
                    // the chip data is a TC. The event check below can also set "chiptc" even when
                    // allowGen1ChipTc is false.
                    if (allowGen1ChipTc && operationEvent?.ChipData != null && MsrUtil.IsChipTC(operationEvent.ChipData))
                    {
                        req.ccAuthService.authType = "chiptc";
                    }

                    if (treq.InstallmentCount.HasValue)
                    {
                        req.ccAuthService.installmentCount = treq.InstallmentCount.Value.ToString();
                    }

                    if (treq.InstallmentNumber.HasValue)
                    {
                        req.ccAuthService.installmentNumber = treq.InstallmentNumber.Value.ToString();
                    }

                    // Only Cashout, Inquiry and Deactivate set a transType on the auth service;
                    // other types leave it null.
                    if (treq.TransactionType == TransactionType.Cashout)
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

                    if (operationEvent != null)
                    {
                        // A successful ChipTransactionComplete event marks the auth as "chiptc"
                        // whatever allowGen1ChipTc says.
                        if (operationEvent.Result != null
                            && operationEvent.EventType == MsrEventType.ChipTransactionComplete
                            && operationEvent.Result == MsrOperationResult.Success)
                        {
                            req.ccAuthService.authType = "chiptc";
                        }
                    }

                    // The default "N" is written back into treq, so the caller sees it after the
                    // call.
                    if (treq.EnableAVS == null) treq.EnableAVS = "N";
                    req.ccAuthService.enableAVS = treq.EnableAVS;
                }
                // Added whenever the CaptureOnly bit is set, alongside an auth service if the
                // AuthOnly bit is also set.
                if (EnableCaptureService(treq))
                {
                    req.ccCaptureService = new CCCaptureService
                    {
                        run = "true",
                        industryDatatype = treq.IndustryDataType,
                        businessDate = treq.BusinessDate,
                    };
                }
            }

            InvoiceHeader invHeader = new InvoiceHeader
            {
                invoiceNumber = treq.InvoiceNumber,
                invoiceDate = treq.InvoiceDate ?? DateTime.UtcNow.ToString("u"),
                customerPO = treq.CustomerPONumber,
                purchaserOrderDate = treq.CustomerPODate,
                purchaserCode = treq.CustomerCode
            };
            req.invoiceHeader = invHeader;

            req.dcc = treq.DccOptions;

            if (forceAuth)
            {
                // Replaces the billTo built by GetHotelData with one holding only the swipe's
                // street and postal code, but only when an auth service was added and the swipe
                // carries AVS data.
                if (e.AvsStreet != null || e.AvsZip != null)
                {
                    req.billTo = new BillTo();
                    req.billTo.street1 = e.AvsStreet;
                    req.billTo.postalCode = e.AvsZip;
                }
            }

            // Card type is compared case-insensitively. The entry mode is written to the swipe's
            // pos object, and that same object becomes req.pos below, so "keyed" or "scanned" is
            // what gets sent.
            if (treq?.CardType?.ToLower() == "check")
            {
                req.card = req.card ?? new Card();
                req.card.cardType = treq.CardType;

                req.check = req.check ?? new Check();
                req.check.achAccepted = (treq.CheckAch == true) ? "Y" : "N";
                req.check.readerStatus = treq.CheckReaderStatus;
                req.check.checkType = GetCheckTypeCode(treq.CheckType);
                req.check.fullMicr = treq.CheckMicr;
                req.check.bankTransitNumber = treq.CheckBankTransitNumber;
                req.check.accountNumber = treq.CheckAccountNumber;
                req.check.checkNumber = treq.CheckNumber;
                // set entry mode to keyed when there is no micr data
                if (String.IsNullOrEmpty(req.check.fullMicr))
                {
                    e.pos.entryMode = "keyed";
                }
                else
                {
                    e.pos.entryMode = "scanned";
                }
            }

            // now have to be careful which ones are available from the cse
            req.card = new Card();

            // use the original cardType of the incoming request
            // if it's not a token or otutoken.
            if (!string.IsNullOrEmpty(treq.CardType) && treq.CardType != "token" && treq.CardType != "atoken"
                && _syscfg.GetBoolSetting("UsePOSRequestCardType", true))
            {
                // The POS card type is preferred unless it is empty, "token" or "atoken", or
                // UsePOSRequestCardType is false; the setting defaults to true.
                req.card.cardType = treq.CardType;                
            }
            else if(e != null) // else use whatever's determined at the driver
            {
                req.card.cardType = e.CardType;
            }

            // For scanned entry the account number is the event's encrypted track 2 when present,
            // otherwise the swipe's plain Track2. If both are empty it stays unset.
            if (e != null && e.EntryMode == "scanned")
            {
                if (operationEvent != null && !string.IsNullOrEmpty(operationEvent.Track2Encrypted))                
                {
                    req.card.accountNumber = operationEvent.Track2Encrypted;
                }
                else if (!string.IsNullOrEmpty(e.Track2))
                {
                    req.card.accountNumber = e.Track2;
                }
            }
            
            if (e != null)
            {
                req.card.pinBlock = e.PinBlock;
                req.card.pinKsn = e.PinKsn;
                req.card.accountType = e.AccountType;
                // req.pos is the swipe's own pos object, so the later writes such as register
                // number and sequence number also show up on the CardSwipeEvents object. Keyed
                // entry without an MSR type marks the card not present.
                req.pos = e.pos;
                req.pos.cardPresent = (e.MsrType == null && e.pos.entryMode == "keyed") ? "N" : "Y";
            }
            req.card.nameOnCard = treq.NameOnCard;
            req.card.cvNumber = treq.CvNumber;
            req.card.pass = treq.CardPassword;
            req.card.issuer = treq.IssuerCode;
            // Only integer strings are sent. Example: "12" is kept, while "R12" or an empty value
            // becomes null.
            req.pos.registerNumber = int.TryParse(treq.RegisterNumber, out int dummy) ? treq.RegisterNumber : null;

            if (!String.IsNullOrEmpty(treq.PosSequenceNumber))
            {
                req.pos.sequenceNumber = treq.PosSequenceNumber;
            }

            req.pos.paymentDate = treq.PaymentDate;

            req.purchaseTotals = new PurchaseTotals();
            // With DCC off, the event's amount is preferred. With DCC on, the request amount is
            // always used, matching the amount on which the DCC rate was quoted.
            if (treq.DccOptions == null || treq.DccOptions.enabled == "N")
            {
                req.purchaseTotals.chargeAmount = (operationEvent?.TransactionAmount ?? treq.TransactionAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            else
            {
                req.purchaseTotals.chargeAmount = treq.TransactionAmount.ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            
            if (treq.TaxAmount != null)
            {
                req.purchaseTotals.taxTotal = ((decimal)treq.TaxAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            if (treq.TipAmount != null)
            {
                req.purchaseTotals.tipAmount = ((decimal)treq.TipAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            // The event's cash-back amount takes precedence here, and the request's amount is only
            // used when the event has none.
            if (operationEvent?.CashBackAmount > 0)
            {
                req.purchaseTotals.cashBackAmount = ((decimal)operationEvent?.CashBackAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }
            else if (treq.CashBackAmount != null && treq.CashBackAmount > 0)
            {
                req.purchaseTotals.cashBackAmount = ((decimal)treq.CashBackAmount).ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
            }

            if (treq.DonationAmount != null && treq.DonationAmount > 0)
            {
                req.purchaseTotals.donationTotal = treq.DonationAmount?.ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture);
                req.purchaseTotals.donationDetail = new DonationDetail()
                {
                    providerId = treq.DonationProvider,
                    promptMethod = String.IsNullOrEmpty(treq.DonationPromptMethod) ? DonationPromptMethod.other.ToString() : treq.DonationPromptMethod,
                    charityMerchantNumber = treq.DonationCharityMerchantNumber

                };
            }
            // For Gift/Pre-Paid Card requests
            if (treq.CardType == "moniker" && e?.EntryMode == "keyed")
            {
                // Keyed moniker cards send the request's number and expiry instead of track data.
                // ExpiryDate must have at least four characters: the first two go to the year and
                // the next two to the month.
                req.card.cardType = treq.CardType; // change the card type to the moniker

                if (!string.IsNullOrEmpty(treq.CardNumber) && !string.IsNullOrEmpty(treq.ExpiryDate))
                {
                    req.card.accountNumber = treq.CardNumber;
                    req.card.expirationYear = treq.ExpiryDate.Substring(0, 2);
                    req.card.expirationMonth = treq.ExpiryDate.Substring(2, 2);

                    req.pos.track1 = null;
                    req.pos.track2 = null;
                }
            }

            // Override Token variables (we don't allow a card reader to have a token)
            // Applies to OTU Tokens as well as reloadable tokens (LSM)
            if (operationEvent != null && e != null && operationEvent.CardType == "token")
            {
                // The token is read from the event's track 2 and sent as the account number. The
                // card type comes from the event's TokenType, or the swipe's card type when that
                // is null. Entry mode and track 2 are cleared so the message does not look like a
                // card read.
                req.card.accountNumber = operationEvent.GetTrack2String();
                req.card.cardType = operationEvent.TokenType ?? e.CardType;
                req.pos.entryMode = null;
                req.pos.track2 = null;
            }

            req.purchaseTotals.currency = treq.Currency;
            if (e != null)
            {
                req.magicCookie = e.MagicCookie;
            }

            // Only non-null tax components are sent. They use the default invariant format, not
            // the currency decimal places, so 1.5 goes out as "1.5".
            List<TaxDetailItem> taxDetailItemList = new List<TaxDetailItem>();

            if (treq.HSTAmount != null)
            {
                taxDetailItemList.Add(new TaxDetailItem() { type = "HST", amount = treq.HSTAmount.Value.ToString(CultureInfo.InvariantCulture) });
            }
            if (treq.GSTAmount != null)
            {
                taxDetailItemList.Add(new TaxDetailItem() { type = "GST", amount = treq.GSTAmount.Value.ToString(CultureInfo.InvariantCulture) });
            }
            if (treq.PSTAmount != null)
            {
                taxDetailItemList.Add(new TaxDetailItem() { type = "PST", amount = treq.PSTAmount.Value.ToString(CultureInfo.InvariantCulture) });
            }
            if (treq.QSTAmount != null)
            {
                taxDetailItemList.Add(new TaxDetailItem() { type = "QST", amount = treq.QSTAmount.Value.ToString(CultureInfo.InvariantCulture) });
            }

            if (taxDetailItemList.Count > 0)
            {
                req.purchaseTotals.taxDetail.tax = taxDetailItemList.ToArray();
            }

            // Line items pass through unchanged from the request.
            req.items = treq.Items;

            CreateToken(treq, req);
            // Null when the request has no payment method, which leaves merchant-defined data off
            // the message.
            req.merchantDefinedData = MakeMerchantDefinedData(treq);

            // Sends through the internal runner, which honours ForceOffline, and maps the reply
            // together with the message actually sent.
            return this.MakeAuthorizeResponseData(
                req, treq);
        }

        /// <summary>
        /// Maps each known commerce type to Freeway's lower-case code; any value not listed maps to
        /// null.
        /// </summary>
        private string GetCommerceTypeCode(CommerceType commerceIndicator)
        {
            switch (commerceIndicator)
            {
                case CommerceType.Retail:
                    return "retail";
                case CommerceType.Recurring:
                    return "recurring";
                case CommerceType.Reauthorize:
                    return "reauthorize";
                case CommerceType.Internet:
                    return "internet";
                case CommerceType.Unscheduled:
                    return "unscheduled";
                case CommerceType.MOTO:
                    return "moto";
                case CommerceType.VerifiedByVisa:
                    return "verifiedbyvisa";
                case CommerceType.VerifiedByVisaAttempted:
                    return "verifiedbyvisaattempted";
                case CommerceType.JSecure:
                    return "jsecure";
                case CommerceType.JSecureAttempted:
                    return "jsecureattempted";
                case CommerceType.SecureCode:
                    return "securecode";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps check types to single-letter codes. unspecified and any value not listed return
        /// null.
        /// </summary>
        private string GetCheckTypeCode(CheckType checkType)
        {
            switch (checkType)
            {
                case CheckType.Cash:
                    return "M";
                case CheckType.Company:
                    return "C";
                case CheckType.Government:
                    return "G";
                case CheckType.Payroll:
                    return "S";
                case CheckType.Personal:
                    return "P";
                case CheckType.Travelers:
                    return "X";
                case CheckType.unspecified:
                default:
                    return null;
            }
        }
        /// <summary>
        /// Puts the payment method into field1 only; the other merchant-defined fields are left
        /// unset.
        /// </summary>
        private MerchantDefinedData MakeMerchantDefinedData(TransactionRequest treq)
        {
            if (String.IsNullOrEmpty(treq.PaymentMethod)) return null;
            return new MerchantDefinedData
            {
                field1 = treq.PaymentMethod
            };
        }

        /// <summary>
        /// Creates hotelData and billTo on every call, even when all of the request's fields are
        /// null. Only the NoShow transaction type sets the noShow flag.
        /// </summary>
        private void GetHotelData(RequestMessage req, TransactionRequest treq)
        {
            req.hotelData = new HotelData
            {
                renterName = treq.RenterName,
                folioNumber = treq.FolioNumber,
                checkinDate = treq.CheckinDate,
                checkoutDate = treq.CheckoutDate,
                roomRate = treq.RoomRate,
                roomTax = treq.RoomTax,
                expectedDuration = treq.ExpectedDuration
            };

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

            if (treq.TransactionType == TransactionType.NoShow)
            {
                req.hotelData.noShow = "Y";
            }
        }

        /// <summary>
        /// Maps a Freeway reply into the authorization response. Only an "ACCEPT" decision attaches
        /// a reversal tracker to the request that refers to this processor and the sent message;
        /// forced-offline, failure and declined replies get none. A missing request id is passed to
        /// the host result as the first flag.
        /// </summary>
        private FigaroAuthorizeResponseData MakeAuthorizeResponseData(ReplyMessage rsp, TransactionRequest req, RequestMessage freewayRequestMessage)
        {
            if (rsp.decision == "ACCEPT")
            {
                req.ReversalTracker = new FreewayReversalTracker(
                    freewayRequestMessage,
                    rsp.requestID,
                    this,
                    "SusannaDispatcher failsafe",
                    null,
                    null);
            }
            FigaroAuthorizeResponseData result = new FigaroAuthorizeResponseData();
            HostResponseData hd = new HostResponseData();
            result.HostResponseData = hd;
            result.Decision = rsp.decision;
            result.ReasonCode = rsp.reasonCode;
            hd.SetAuthorizationResultFromFreewayData(
                rsp.requestID == null,
                result.Decision,
                result.ReasonCode,
                true /*MakeAuthorizeResponseData is only for PO::Authorize*/);

            result.RequestId = rsp.requestID;

            if (rsp.receiptData?.receiptMessages != null)
            {
                // Receipt lines are joined with "|". Example: two lines "A" and "B" become "A|B".
                result.receiptMessage = String.Join("|", rsp.receiptData.receiptMessages);
            }
            result.networkLabel = rsp.receiptData?.networkLabel;

            NetworkData nd = rsp.networkData;

            if (nd != null)
            {
                hd.LoadNetworkData(nd);
                result.networkProgramId = nd.programId;
                result.network = nd.network;
            }

            string processorResponseMessage = null;

            if (rsp.tokenInformation != null)
            {
                if (rsp.tokenCreateReply == null || rsp.tokenCreateReply.reasonCode == "100") // no TCEN || TCEN success
                {
                    result.accountNumberMasked = rsp.tokenInformation.accountNumberMasked;
                    // The month is left-padded to two digits and the year appended as returned.
                    // Example: month "3" and year "27" give "0327". A missing month gives a single
                    // space.
                    if (rsp.tokenInformation.cardExpirationMonth == null)
                        result.expiryDate = " ";
                    else
                        result.expiryDate = rsp.tokenInformation.cardExpirationMonth.PadLeft(2, '0') + rsp.tokenInformation.cardExpirationYear;
                    result.token = rsp.tokenInformation.token;
                    result.tokenExpirationDate = rsp.tokenInformation.tokenExpiration;
                    result.CardBrand = rsp.tokenInformation.brand;
                }
            }

            if (rsp.ccAuthReply != null)
            {
                result.reconciliationId = PickPreferreconciliationID(rsp.ccAuthReply.reconciliationID, rsp.ccAuthReply.processorTransactionID);

                // For offline requests the chip data comes from the original request rather than
                // the reply.
                if (RequestChecker.IsTransactionRequestOfflineAndNotNull(req))
                {
                    result.chipData = req.ChipData;
                    hd.SetChipData(req.ChipData);
                }
                else
                {
                    result.chipData = rsp.ccAuthReply.chipData;
                    hd.SetChipData(rsp.ccAuthReply.chipData);
                }

                result.CardTypeFromFreeway = rsp.ccAuthReply.cardType;

                // set the cardtype if it's a scanned card type
                // based on what it's come back as from Freeway
                if (CardType.IsScannedCardType(freewayRequestMessage.card?.cardType, _syscfg))
                {
                    result.cardType = rsp.networkData?.network;
                }
                // otherwise use the value from 'cardType'
                // if the override flag's set
                else if (_syscfg.GetBoolSetting("overrideCardType", false))
                {
                    result.cardType = rsp.ccAuthReply.cardType;
                }

                // hack for OTU cards
                // if the POS is sending an otu + token
                // select the cardType outside of what Freeway has determined
                // from the IIN (which will be the same as the token)
                // unless falling back to the otu type because it has no value
                if (freewayRequestMessage.card?.cardType == "otutoken")
                {
                    result.cardType = GetOverrideOtuTokenCardType(rsp, rsp.ccAuthReply);
                }
                                                                 
                hd.ProcessorResponseCode = rsp.ccAuthReply.processorResponseCode;

                if (rsp.ccAuthReply.authorizedDateTime != null)
                {
                    // Parsed with the current culture, and only when the reply supplies an
                    // authorized time.
                    hd.TransactionDateTime = DateTime.Parse(rsp.ccAuthReply.authorizedDateTime);
                }

                hd.ApprovalCode = rsp.ccAuthReply.authorizationCode;
                if (rsp.ccAuthReply.amount != null)
                {
                    hd.ApprovedAmount = Decimal.Parse(rsp.ccAuthReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }

                processorResponseMessage = rsp.ccAuthReply.processorResponseMessage;
                if (rsp.ccAuthReply.accountBalance != null)
                {
                    result.AccountBalance = Decimal.Parse(rsp.ccAuthReply.accountBalance, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                result.AvsCode = rsp.ccAuthReply.avsCode;
                result.CvCode = rsp.ccAuthReply.cvCode;
                result.AvsCodeRaw = rsp.ccAuthReply.avsCodeRaw;
                result.CvCodeRaw = rsp.ccAuthReply.cvCodeRaw;
            }
            else if (rsp.ccCaptureReply != null)
            {
                hd.ProcessorResponseCode = rsp.ccCaptureReply.processorResponseCode;

                if (rsp.ccCaptureReply.amount != null)
                {
                    hd.ApprovedAmount = Decimal.Parse(rsp.ccCaptureReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseMessage = rsp.ccCaptureReply.processorResponseMessage;

                result.reconciliationId = PickPreferreconciliationID(rsp.ccCaptureReply.reconciliationID, rsp.ccCaptureReply.processorTransactionID);
            }
            else if (rsp.ccCreditReply != null)
            {
                result.chipData = rsp.ccCreditReply.chipData;
                hd.SetChipData(result.chipData);
                hd.ProcessorResponseCode = rsp.ccCreditReply.processorResponseCode;
                if (rsp.ccCreditReply.amount != null)
                {
                    hd.ApprovedAmount = Decimal.Parse(rsp.ccCreditReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                processorResponseMessage = rsp.ccCreditReply.processorResponseMessage;
                if (rsp.ccCreditReply.accountBalance != null)
                {
                    result.AccountBalance = Decimal.Parse(rsp.ccCreditReply.accountBalance, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                hd.ApprovalCode = rsp.ccCreditReply.authorizationCode;

                if (freewayRequestMessage.card?.cardType == "otutoken")
                {
                    result.cardType = GetOverrideOtuTokenCardType(rsp, rsp.ccCreditReply);
                }

                result.reconciliationId = PickPreferreconciliationID(rsp.ccCreditReply.reconciliationID, rsp.ccCreditReply.processorTransactionID);
            }
            else if (rsp.voidReply != null)
            {
                // The void's request time is parsed without a null or empty check, unlike the
                // authorized time above.
                hd.TransactionDateTime = DateTime.Parse(rsp.voidReply.requestDateTime);
                if (!string.IsNullOrWhiteSpace(rsp.voidReply.amount))
                {
                    hd.ApprovedAmount = Decimal.Parse(rsp.voidReply.amount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                hd.ProcessorResponseCode = rsp.voidReply.processorResponseCode;
                processorResponseMessage = rsp.voidReply.processorResponseMessage;

                result.reconciliationId = PickPreferreconciliationID(rsp.voidReply.reconciliationID, rsp.voidReply.processorTransactionID);
            }

            // scanned card specific
            if (CardType.IsScannedCardType(freewayRequestMessage.card?.cardType, _syscfg))
            {
                // Overrides any card type set in the reply blocks above for scanned card types,
                // and also fills network from the same field.
                result.cardType = rsp.networkData?.network;
                result.network = rsp.networkData?.network;

                // Scanned Moniker (PP82) - switch to use the capture reconciliation ID whenever available.
                if (result.network != null)
                {
                    string network = result.network.ToLower();
                    // For the two networks named in this comparison, the capture reconciliation id
                    // is preferred and the auth id is the fallback. That bypasses
                    // reconciliationIDMode and replaces whatever was picked above.
                    if (network.Equals("paypal") || network.Equals("venmo"))
                        result.reconciliationId = rsp.ccCaptureReply?.reconciliationID ?? rsp.ccAuthReply?.reconciliationID;
                }
            }

            if (rsp.dccReply != null)
            {
                result.exchangeRate = rsp.dccReply.rate;
                result.foreignCurrency = rsp.dccReply.foreignCurrency;
                result.foreignCurrencyAlpha = rsp.dccReply.foreignCurrencyAlpha;
                result.foreignCurrencyScale = rsp.dccReply.foreignCurrencyScale;
                result.foreignAmount = rsp.dccReply.foreignAmount;
                result.margin = rsp.dccReply.margin;
            }

            // Read the response and override if one of the gift card networks, otherwise use the standard masking rules
            if (GiftCardTools.IsGiftCardNetwork(rsp.networkData?.network))
            {
                IGiftCardMasker masker = GiftCardTools.GetMaskerForNetwork(rsp.networkData?.network);
                // Gift card networks mask the number from the sent track 2, and only when the
                // masker approves for this decision and reply.
                if (masker.ShouldMaskCardNumber(_logger, rsp.decision, rsp))
                {
                    if (!string.IsNullOrEmpty(freewayRequestMessage.pos?.track2))
                    {
                        result.accountNumberMasked = masker.MaskCardNumber(freewayRequestMessage.pos?.track2);
                    }
                }
            }

            if (rsp.checkReceiptData != null)
            {
                result.check = result.check ?? new CheckResponse();
                result.check.transactionStatus = rsp.checkReceiptData.achTransactionStatus;
                result.check.checkNumber = rsp.checkReceiptData.responseCheckNumber;
                result.check.merchantId = rsp.checkReceiptData.merchantId;
                result.check.terminalId = rsp.checkReceiptData.terminalId;
                result.check.approvalCode = rsp.checkReceiptData.approvalCode;
                // The configured default fee is used when the reply gives none.
                result.check.returnFee = rsp.checkReceiptData.returnCheckFee ?? _defaultCheckReturnFee;
                result.check.returnNote = rsp.checkReceiptData.returnCheckNote;
                result.check.traceId = rsp.checkReceiptData.traceId;
                result.check.denialRecordNumber = rsp.checkReceiptData.denialRecordNumber;
            }

            // Mask the card except for on Value Link (which needs it for interface continuity
            if (!ValueLinkUtilities.IsValueLinkNetwork(rsp.networkData?.network))
            {
                if (rsp.receiptData?.pan != null)
                {
                    result.accountNumberMasked = rsp.receiptData.pan;
                }
            }

            // Falls back to the raw decision, for example "ACCEPT", when no reply block supplied a
            // processor message.
            hd.Message = processorResponseMessage ?? result.Decision;

            // back-compat: set technically redundant fields onto old-style "ResponseData"
            if (!string.IsNullOrEmpty(result.ReasonCode))
            {
                result.HostErrorCode = result.ReasonCode;
            }
            else if (!string.IsNullOrEmpty(hd.ProcessorResponseCode))
            {
                result.HostErrorCode = hd.ProcessorResponseCode;
            }

            return result;
        }

        /// <summary>
        /// Passes the auth reply's card type to the shared override rule.
        /// </summary>
        public string GetOverrideOtuTokenCardType(ReplyMessage reply, CCAuthReply authReply)
        {
            return GetOverrideOtuTokenCardType(reply, authReply.cardType);
        }

        /// <summary>
        /// Passes the credit reply's card type to the shared override rule.
        /// </summary>
        public string GetOverrideOtuTokenCardType(ReplyMessage reply, CCCreditReply creditReply)
        {
            return GetOverrideOtuTokenCardType(reply, creditReply.cardType);
        }

        /// <summary>
        /// The configured fallback is returned only when both the reply card type and the
        /// token-information card type are empty and a fallback is set. Otherwise the
        /// token-information type is preferred, even over a non-empty reply type. Example: reply
        /// "visa" with token type null gives "visa".
        /// </summary>
        protected string GetOverrideOtuTokenCardType(ReplyMessage reply, string freewayCardType)
        {
            string otuCardTypeFallback = _syscfg.GetStringSetting("otuCardTypeFallback", string.Empty);

            if (string.IsNullOrEmpty(freewayCardType)
                && string.IsNullOrEmpty(reply.tokenInformation?.cardType)
                && !string.IsNullOrEmpty(otuCardTypeFallback))
            {
                return otuCardTypeFallback; // GDR service-returned card type was blank
            }

            // otherwise, prefer the tokenInformation card type
            return reply.tokenInformation?.cardType ?? freewayCardType;
        }

        /// <summary>
        /// Only "processortransactionid" selects the processor transaction id; "reconciliationid"
        /// and any other mode select the reconciliation id. Either chosen value may be null.
        /// </summary>
        private String PickPreferreconciliationID(String reconciliationID, String processorTransactionID)
        {
            String reconcilationID = "";
            switch (reconciliationIDMode)
            {
                case "processortransactionid":
                    reconcilationID = processorTransactionID;
                    break;
                case "reconciliationid":
                default:
                    reconcilationID = reconciliationID;
                    break;
            }

            return reconcilationID;
        }

        /// <summary>
        /// Sends chip or signature data after an earlier request. It does nothing when no request
        /// id was recorded, followupData is null, or both data fields are null. The ids come from
        /// _authRequest, which already holds mapped values, so MPC lookup is bypassed.
        /// </summary>
        public void PerformFollowupRequest(FollowupData followupData, bool forceOffline)
        {
            if (_requestId == null) return;
            if (followupData == null) return;
            if (followupData.ChipData == null
                && followupData.SignatureData == null) return;

            RequestMessage freewayRequestMessage = new RequestMessage();
            Pos pos = new Pos();

            freewayRequestMessage.orderRequestID = _requestId;
            freewayRequestMessage.terminalId = _authRequest.terminalId;
            freewayRequestMessage.clientId = _authRequest.clientId;
            freewayRequestMessage.storeId = _authRequest.storeId;

            pos.sigData = followupData.SignatureData;
            pos.chipData = followupData.ChipData;

            freewayRequestMessage.pos = pos;

            freewayRequestMessage.ccFollowupService = new CCFollowupService()
            {
                run = "true",
            };

            // Goes through the shared runner, so a reply replaces _authRequest and _requestId with
            // the follow-up's own message and id.
            ReplyMessage rsp = RunFreewayRequest(freewayRequestMessage, forceOffline, true);

            TransactionResponse resp = ReplyMessageToTransactionResponse(rsp, null);

        }

        /// <summary>
        /// The device's reversal reason and chip data are handed to the void; a null reason becomes
        /// "error" there.
        /// </summary>
        public void ReverseAuthorization(PaymentStateData psd, MsrOperationEventArgs e)
        {
            string reasonCode = e.GetReversalReasonCodeString();
            VoidFailedTransaction(
                reasonCode,
                "MsrLib triggered",
                e.GetChipDataString());
        }

        /// <summary>
        /// An empty PaymentStateData is passed, so the swipe events carry no language; only device
        /// and network fields matter for a key exchange.
        /// </summary>
        public HostResponseData RequestKeyExchange(IFreewayCredentials credentials, IMsrOperation op, MsrOperationEventArgs e, bool forceOffline)
        {
            CardSwipeEvents ev = CreateCardSwipeEventsFromOperationEvent(new PaymentStateData(), op.DeviceInstance, e);
            return RequestKeyExchange(credentials, ev, forceOffline);
        }

        /// <summary>
        /// Sends a "keychange" admin request using the swipe's network data. Only "ACCEPT" counts
        /// as success, and it must carry networkData or an exception is thrown. Every other
        /// decision, including forced-offline "F" and send failures, reports KeychangeDeclined.
        /// </summary>
        public HostResponseData RequestKeyExchange(IFreewayCredentials credentials, CardSwipeEvents cse, bool forceOffline)
        {
            RequestMessage req = new RequestMessage
            {
                adminService = new AdminService()
            };
            req.adminService.run = "true";
            req.adminService.serviceType = "keychange";
            req.clientId = credentials.ClientId;
            req.storeId = credentials.StoreId;
            req.terminalId = credentials.TerminalId;

            req.networkData = GetNetworkData(cse);

            ReplyMessage rsp = RunFreewayRequestInternal(req, forceOffline);

            HostResponseData hostResponse = new HostResponseData();
            if (rsp.decision == "ACCEPT")
            {
                hostResponse.AuthorizationResult = AuthorizationStatus.KeychangeSucceeded;
                NetworkData nd = rsp.networkData;
                if (nd == null)
                {
                    throw new Exception("no networkData in response message?");
                }
                else
                {
                    hostResponse.LoadNetworkData(nd);
                }
            }
            else
            {
                hostResponse.AuthorizationResult = AuthorizationStatus.KeychangeDeclined;
            }

            return hostResponse;
        }

        /// <summary>
        /// Voids the most recently sent request on this instance, sending its id as orderRequestID
        /// and its network data and selling-system metadata. The void is sent online with MPC
        /// lookup bypassed and TOR left enabled. An accepted void clears _didAuth.
        /// </summary>
        public void VoidFailedTransaction(string voidReasonCode, string comment, string chipData)
        {
            // The application name and version in the metadata come from the process entry
            // assembly, not from the original request.
            AssemblyName asmname = Assembly.GetEntryAssembly().GetName();

            if (voidReasonCode == null) voidReasonCode = "error";

            RequestMessage freewayRequestMessage = new RequestMessage();
            // Nothing is sent when no request has reached Freeway on this instance.
            if (_authRequest == null) return; 
            freewayRequestMessage.clientId = _authRequest.clientId;
            freewayRequestMessage.storeId = _authRequest.storeId;
            freewayRequestMessage.terminalId = _authRequest.terminalId;
            freewayRequestMessage.voidService = new VoidService
            {
                run = "true",
                reason = voidReasonCode,
                offline = "N",
            };
            freewayRequestMessage.comments = comment;
            freewayRequestMessage.orderRequestID = _requestId;

            freewayRequestMessage.EnsureClientMetadata();
            freewayRequestMessage.clientMetadata.applicationName = asmname.Name;
            freewayRequestMessage.clientMetadata.applicationVersion = asmname.Version.ToString();

            // This is null if no swipe authorization ran on this instance, and then the void has
            // no networkData.
            freewayRequestMessage.networkData = authorizationNetworkData;

            // Only the selling-system fields are copied; the application name and version set
            // above stay those of the entry assembly.
            if(_authRequest.clientMetadata != null)
            {
                freewayRequestMessage.clientMetadata.sellingSystemName = _authRequest.clientMetadata.sellingSystemName;
                freewayRequestMessage.clientMetadata.sellingSystemVersion = _authRequest.clientMetadata.sellingSystemVersion;
                freewayRequestMessage.clientMetadata.sellingMiddlewareName = _authRequest.clientMetadata.sellingMiddlewareName;
                freewayRequestMessage.clientMetadata.sellingMiddlewareVersion = _authRequest.clientMetadata.sellingMiddlewareVersion;
            }

            if (chipData != null)
            {
                freewayRequestMessage.pos = new Pos
                {
                    chipData = chipData
                };
            }

            // forceOffline is false, so only the TOR queue's global forced-offline state can stop
            // the void from being sent.
            ReplyMessage rsp = RunFreewayRequestInternal(freewayRequestMessage, false, true);

            if (rsp.decision == "ACCEPT")
            {
                _didAuth = false;
            }
        }
    }
}
