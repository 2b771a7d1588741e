/*
 * Turns a card-reader payment event into a host authorization and fills the POS response from the
 * result. OnPaymentEvent copies tip, cashback, entry mode and donation data into the response and
 * rejects gift-card type mismatches, then hands off to ProcessAuthorizeRequest. That method
 * derives a masked PAN, runs the moniker, P2PE, keyed-entry, promo and DCC checks, calls the
 * processor, and copies the host result into the response. Offline declines can then be turned
 * into approvals through AllowOfflineApproval. Last, it reports the result back to the reader
 * through the event callbacks unless the event is a deferred bankcard approval.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.PoiDrivers;
using WelsaLor.ResourceStrings;
using WelsaLor.TransFlow;
using WelsaLor.Util;
using WelsaLor.Utilities;
using MsrLibPaymentFlowEngine=WelsaLor.TransFlow.MsrLibPaymentFlowEngine;
using PellaRen.StoreAndForwardComponent;
using PellaRen.StoreAndForwardComponent.Configuration;
using WelsaLor.Offline;


namespace WelsaLor.Transactions.PaymentFlow
{
    /// <summary>
    /// Inspects a payment event to determine if it is appropriate to process it as an authorization
    /// request
    /// </summary>
    internal static class AuthorizeEventHandler
    {
        /// <summary>
        /// Filled once by the static constructor and stamped onto every authorization request as
        /// the client application version.
        /// </summary>
        private static readonly string _prodVersion;
        /// <summary>
        /// Client application name sent with every request, taken from the running process rather
        /// than from this assembly.
        /// </summary>
        private static readonly string _prodName;

        /// <summary>
        /// Runs once, before the first use of the class; a main module named "pos.exe" gives the
        /// name "pos", and the version comes from the executing assembly's version number.
        /// </summary>
        static AuthorizeEventHandler()
        {
            ProcessModule firstMod = Process.GetCurrentProcess().MainModule;
            _prodName = Path.GetFileNameWithoutExtension(firstMod.ModuleName);
            
            _prodVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Event handler for when a payment event such as ChipCardInsertedEvent is received from the card reader
        /// </summary>
        /// <param name="transactionContext"></param>
        /// <param name="e"></param>
        internal static void OnPaymentEvent(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            // These checks run on every entry, because each later step dereferences both the
            // context and the event.
            if (transactionContext == null)
            {
                throw new ArgumentNullException("transactionContext");
            }

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }
            // The lane shows the processing state before any check runs, so the reject paths below
            // leave it to their own abort handling.
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Processing);

            
            // Parameters needed in AuthorizeRequest
            transactionContext.Response.TipAmount = e.TipAmount ?? transactionContext.Request.TipAmount;
            // The event's cashback wins when it is positive, the request's is used only when the
            // event has none, and if neither is positive the response's cashback is left
            // untouched.
            if (e.CashBackAmount != null && e.CashBackAmount > 0)
            {
                transactionContext.Response.CashBackAmount = e.CashBackAmount;
            }
            else if (transactionContext.Request.CashBackAmount != null && transactionContext.Request.CashBackAmount > 0)
            {
                transactionContext.Response.CashBackAmount = transactionContext.Request.CashBackAmount;
            }
            // An empty default means the override below applies only when the lane config actually
            // sets otuEntryMode.
            String entryMode = transactionContext.Lane.Config.GetStringSetting("otuEntryMode", "");
            // Only token events whose TokenType equals "otutoken", in any letter case, take the
            // configured entry mode; every other event keeps the entry mode the reader reported.
            if ((e.CardType == "token") && !string.IsNullOrEmpty(e.TokenType) && e.TokenType.ToLower().Equals("otutoken") && !string.IsNullOrEmpty(entryMode))
            {
                transactionContext.Response.EntryMode = entryMode;
            }
            else
            {
                transactionContext.Response.EntryMode = e.EntryMode;
            }
            
            // Any fallback reason replaces whichever entry mode was chosen above with "fswipe", so
            // this check has to come after that choice.
            if (e.FallbackReason != FallbackMode.None)
            {
                transactionContext.Response.EntryMode = "fswipe";
            }
                // Donation fields are copied only for a positive donation amount, together with a
                // disclaimer read from the lane config.
                if (transactionContext.Request.DonationAmount > 0)
                {
                    transactionContext.Response.DonationAmount = transactionContext.Request.DonationAmount;
                    transactionContext.Response.DonationProvider = transactionContext.Request.DonationProvider;
                    transactionContext.Response.DonationCharityMerchantNumber = transactionContext.Request.DonationCharityMerchantNumber;
                    transactionContext.Response.DonationDisclaimer = MsrLibPaymentFlowEngine.GetDonationDisclaimer(transactionContext.Lane.Config);
                }

            // The setting is read from the global configuration and not from the lane config, and
            // it defaults to off, which turns the check below off.
            bool posSendCmdType = ConfigurationManagerEx.GetBooleanSetting("UsePOSRequestCardType", false);
            // The check rejects the event when the POS sent a card type, either side is "gc", and
            // the two differ; request "gc" with event "credit" is rejected with 3137, while "gc"
            // on both sides passes.
            if (!string.IsNullOrWhiteSpace(transactionContext.Request.CardType) &&
                (transactionContext.Request.CardType == "gc" || 
                e.CardType == "gc") && 
                posSendCmdType && 
                transactionContext.Request.CardType != e.CardType)
            {
                // The error response is filled before the abort, so the POS gets the R/3137 result
                // with the incorrect-card-type text.
                transactionContext.Lane.FillErrorResponse("R", "3137", ResourceStrings.ResourceStrings.Incorrect_Card_Type);
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Incorrect_Card_Type);
                return;
            }

            // This is reached only after every check above has passed.
            ProcessAuthorizeRequest(transactionContext, e);
        }

        /// <summary>
        /// For normal transaction flow on MSR: send authorization request to Freeway and send response back to MSR and POS
        /// </summary>
        /// <param name="transactionContext"></param>
        /// <param name="e"></param>
        internal static void ProcessAuthorizeRequest(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            // These checks are repeated because this method is internal and can also be called
            // without going through OnPaymentEvent.
            if (transactionContext == null)
            {
                throw new ArgumentNullException("transactionContext");
            }

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }
            // The client name and version come from the static fields, which are set before this
            // code can run.
            transactionContext.Request.ClientApplication = _prodName;
            transactionContext.Request.ClientApplicationVersion = _prodVersion;

            //If name on card is available, fill it in the request to send to Freeway
            transactionContext.Request.NameOnCard = e.NameOnCard;

            HostResponseData freewayResponse;
            FigaroAuthorizeResponseData authResponse;

            // A BankcardApprovedEvent already carries the reader's decision, so the flag later
            // skips signature suppression, supplemental data and the ProcessAuthResponse callback.
            Boolean deferredServiceDecision = (e.EventType == MsrEventType.BankcardApprovedEvent);

            // Contactless debit is refused before any PAN work or host call, with R/3140.
            if(e.CardType == "debit" && e.EntryMode == "rfid")
            {
                transactionContext.Lane.FillErrorResponse("R", "3140", ResourceStrings.ResourceStrings.RFID_Debit_Not_Supported);
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.RFID_Debit_Not_Supported);
                return;
            }

            // The PAN stays null for gift, scanned and keycard entries without a masked track 2,
            // and the moniker, BIN and promo checks below all receive that value.
            string pan;
            // A masked track 2 that starts with ';' is masked directly, without the length retry
            // below.
            if (e.Track2Masked != null && e.Track2Masked.StartsWith(";"))
            {
                pan = e.GetMaskedPan(6, 4, '*');
            }
            else if (e.CardType != "gc" && e.EntryMode != "scanned" && e.EntryMode != "keycard")
            {
                //The call below will throw for some read errors. Several real world issues EMVENG-9559 that required error checking added here
                pan = e.GetMaskedPan(6, 4, '*');
                // If the first masking gives fewer than 12 characters, masking is retried with the
                // smaller arguments 4 and 3.
                if (pan.Length < 12)
                {
                    pan = e.GetMaskedPan(4, 3, '*');
                }
            }
            else
            {
                pan = null;
            }

            // The moniker check runs before the P2PE test, using the PAN derived above and the
            // lane's current device.
            Moniker.VerifyMoniker(transactionContext.Request, pan, transactionContext.Lane.GetCurrentDevice(), e);

            // The failure count is held by SynolixLane, so it carries across transactions. The
            // first failure reboots the reader and rejects the payment, and any later failure
            // marks the lane as having no P2PE device.
            if (IsP2PEFailure(transactionContext.PaymentOperation.OperationType, transactionContext.Request.CardType, e))
            {
                // Check if P2PE failures have already occurred and if so, abort with an error
                int count = SynolixLane.IncrementP2PEFailureCount();
                // On the first failure the operation is aborted, the thread waits two seconds, the
                // reader is rebooted and the lane state is set to Closed, all before the decision
                // is set to R.
                if ( count == 1)
                {
                    IMsrDeviceInstance device = transactionContext.Lane.FindDevice(false);
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.DeviceBusy);
                    transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Reboot_Device_for_P2PE);
                    Thread.Sleep(2000);
                    device.Reboot();
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);

                    transactionContext.Response.Decision = "R";		
                    return;
                }
                else if (count > 1)
                {
                    // From the second failure on the reader is not rebooted; the lane shows NoP2PE
                    // and the payment is rejected. Any other count falls through to normal
                    // processing.
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.NoP2PE);
                    transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.P2PE_Device_Not_Detected);
                    Thread.Sleep(2000);
                    transactionContext.Response.Decision = "R";
                    return;
                }
            }

            // The BIN check applies only to keyed, non-gift purchases.
            if (transactionContext.Request.TransactionType == TransactionType.Purchase &&
                e.EntryMode == "keyed" &&
                e.CardType != "gc")
            {
                // return error if prefixChecks for the card are null for Maestro and VisaElectron - EMVENG-6553
                string issuerName = BinMapManager.GetBinMap()?.LookupPrefix(pan)?.IssuerName;
                // Issuer names must match these two strings exactly, letter case included; a
                // missing BIN map or an unknown prefix gives null and lets the payment continue.
                if (issuerName != null &&
                    (issuerName.Equals("MAESTRO INTERNATIONAL") ||
                     issuerName.Equals("VISA ELECTRON")))
                {
                    // The X-masked card number is put on the response before the abort, so the POS
                    // can still show which card was refused.
                    transactionContext.Response.MaskedCardNumber = new MsrPaymentUtil(transactionContext.PaymentOperation, e).GetMaskedPan('X', 6, 4);

                    transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Card_Does_Not_Support_Keyed_Entry);
                    return;
                }
            }

            // Promo codes are checked only for purchases, using the PAN derived above and the
            // request's line items.
            if (transactionContext.Request.TransactionType == TransactionType.Purchase && !PromoCardsCheckManager.PromoCardsCheck.Allow(pan, transactionContext.Request.Items))
            {
                transactionContext.Lane.FillErrorResponse("R", "3140", ResourceStrings.ResourceStrings.Card_Does_Not_Support_Promo_Codes);
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Card_Does_Not_Support_Promo_Codes);
                return;
            }

            // The handler stays null unless a DCC lookup was attempted, and its rate details are
            // read later as the first source of the DCC margin type.
            DCCHandler dccHandler = null;
            #region DCC.AUTH
            // DCC is offered only when the POS asks for it, the transaction is online and DCC has
            // not yet been shown in this context.
            if (transactionContext.Request.PromptForDcc && !transactionContext.Request.Offline && transactionContext.DccShown == false)
            {
                // A verbal authorization code turns DCC off for this payment, and only a warning
                // is logged.
                if (string.IsNullOrWhiteSpace(transactionContext.Request.VerbalAuthCode))
                {
                    // Refunds are passed to the handler only if the lane allows DCC on refunds,
                    // which it does not by default.
                    dccHandler = DCCHandlers.Get(transactionContext.PaymentOperation.DeviceInstance, transactionContext.Lane.Config.GetBoolSetting("dcc.AllowRefunds", false), false);
                    if (dccHandler.ShouldDoDccLookup(e, transactionContext.Request.TransactionType == TransactionType.Return))
                    {
                        // requestDCC. This will throw if user cancel.
                        CardReadEventHandler.HandleDccRequest(transactionContext, dccHandler, e, null);
                    }
                }
                else
                {
                    transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Warn, ResourceStrings.ResourceStrings.DCC_Disabled_With_Verbal_Authorization);
                }
            }
            #endregion

            //throws FCCTransientFailureException
            authResponse = transactionContext.Processor.AuthorizePayment(transactionContext.Request,
                transactionContext.TransactionState,
                transactionContext.PaymentOperation, e, transactionContext.PoiDriver.SupportsOfflineChipApproval);
            // The whole processor result is kept on the context, and the HostResponseData inside
            // it drives the decision fields below.
            transactionContext.FigaroAuthResponse = authResponse;

            // The host data taken here is changed further down for held and offline results before
            // it is handed to the reader.
            freewayResponse = authResponse.HostResponseData;

            // process partially approved result
            if (transactionContext.Request.TransactionAmount > freewayResponse.ApprovedAmount)
            {
                // A request for 50.00 that the host approves for 30.00 gives a partial approval of
                // 30.00, while equal amounts leave the field unset.
                transactionContext.Response.PartialApproval = freewayResponse.ApprovedAmount;
            }

            //Fill result in Response
            transactionContext.Response.RequestId = authResponse.RequestId;
            
            // The approval date is forwarded unless the lane turns it off, in the universal
            // sortable "u" format.
            if (transactionContext.Lane.Config.GetBoolSetting("forwardApprovalDate", true))
                transactionContext.Response.ApprovalDate = freewayResponse.TransactionDateTime.ToString("u");
            transactionContext.Response.ReceiptMessage = authResponse.receiptMessage;
            transactionContext.Response.NetworkLabel = authResponse.networkLabel;
            transactionContext.Response.NetworkProgramId = authResponse.networkProgramId;
            transactionContext.Response.Network = authResponse.network;
            
            // RAFLRCNRA-63 adding account balance back in
            transactionContext.Response.AccountBalance = authResponse.AccountBalance;
            
            // VSD G9 127 AVS and CV Codes
            transactionContext.Response.AvsCode = authResponse.AvsCode;
            // Both the mapped and the raw AVS and CV codes are passed through, so the POS can use
            // either one.
            transactionContext.Response.AvsCodeRaw = authResponse.AvsCodeRaw;
            transactionContext.Response.CvCode = authResponse.CvCode;
            transactionContext.Response.CvCodeRaw = authResponse.CvCodeRaw;

            transactionContext.Response.ReconciliationId = authResponse.reconciliationId;

            transactionContext.Response.ApprovedAmount = freewayResponse.ApprovedAmount;


            // For token cards the host's masked number is used, or 16 X characters when the host
            // sends none.
            if (e.CardType == "token")
            {
                transactionContext.Response.MaskedCardNumber = authResponse.accountNumberMasked ?? new string('X', 16);
            }
            else if (e.CardType != "gc" && transactionContext.Request.CardType != "moniker" && e.EntryMode != "scanned")
            {
                // For other cards read from the track, the number is masked from the event, with
                // X's replacing the hidden digits.
                transactionContext.Response.MaskedCardNumber = e.GetMaskedPan(6, 4, 'X');

                // If no masked PAN can be built from the event, 16 X characters are used as a
                // fixed placeholder length.
                if (transactionContext.Response.MaskedCardNumber == null)
                {
                    // Fill masked card with Xs to the CardNumber length
                    transactionContext.Response.MaskedCardNumber = new string('X', 16);
                }
            }
            else if (authResponse.accountNumberMasked != null)
            {
                // Gift, moniker and scanned payments use the host's masked account number when the
                // host returns one.
                transactionContext.Response.MaskedCardNumber = authResponse.accountNumberMasked;
            }
            else if(freewayResponse.IsApproved && e.EntryMode != "scanned")
            {
                // Without a host value, a masked number is built only for approved, non-scanned
                // payments; otherwise the field stays empty.
                transactionContext.Response.MaskedCardNumber =
                    new MsrPaymentUtil(transactionContext.PaymentOperation, e).GetMaskedPan('X', 6, 4);
            }

            // When the host returns no approval code, the POS's verbal authorization code is
            // reported instead.
            transactionContext.Response.ApprovalCode = freewayResponse.ApprovalCode ?? transactionContext.Request.VerbalAuthCode ;

            if (!String.IsNullOrWhiteSpace(authResponse.expiryDate))
            {
                // MSIUB-563 Use the expiry date returned from the EFT switch when present
                transactionContext.Response.ExpiryDate = authResponse.expiryDate;
            }
            else
            {
                // The expiry from the track is read only when the host did not return one.
                String expiryDateStr = null;

                // Reading the expiration can throw when the track has none, so a failure is only
                // logged and the expiry is left unset.
                try
                {
                    expiryDateStr = e.GetCardExpiration();
                }
                catch
                {
                    transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Info, "Expiry date not found in the track data");
                }

                // EMVENG-10151 Handle cards with tracks between 19 & 21 digits in length
                if (expiryDateStr != null && expiryDateStr.Length >= 4)
                {
                    // The first two characters and the next two swap places, so "1234" becomes
                    // "3412"; strings shorter than four characters are skipped.
                    transactionContext.Response.ExpiryDate = expiryDateStr.Substring(2, 2) + expiryDateStr.Substring(0, 2);
                }
            }
            // DCC counts as elected only when the options exist and enabled is exactly "Y";
            // missing options give false.
            transactionContext.Response.DccElected = transactionContext.Request.DccOptions?.enabled == "Y";

            // RAFLRCNRA-63 adding back in DCC fields
            if (transactionContext.DccRateResponseData != null)
            {
                // The DCC fields are copied only when a rate response was stored on the context
                // during the DCC step.
                transactionContext.Response.ExchangeRate = transactionContext.DccRateResponseData.rate;
                transactionContext.Response.ForeignCurrency = transactionContext.DccRateResponseData.foreignCurrency;
                transactionContext.Response.ForeignCurrencyAlpha = transactionContext.DccRateResponseData.foreignCurrencyAlpha;
                transactionContext.Response.ForeignCurrencyScale = transactionContext.DccRateResponseData.foreignCurrencyScale;
                transactionContext.Response.Margin = transactionContext.DccRateResponseData.margin;
                transactionContext.Response.ForeignAmount = transactionContext.DccRateResponseData.foreignAmount;
            }

            // EMVENG-3574 Fill NameOnCard in response
            transactionContext.Response.NameOnCard = transactionContext.Request.NameOnCard;

            // Lane id, request type and name on card are echoed from the request so the POS can
            // match the response to its request.
            transactionContext.Response.LaneId = transactionContext.Request.LaneId;

            //Return transaction type as well
            transactionContext.Response.RequestType = transactionContext.Request.TransactionType.ToString();

            // The card data uses the host's card type first, then "moniker" if the POS asked for
            // one, and otherwise null.
            var cardType = transactionContext.Request.CardType == "moniker" ? "moniker" : null;

            // The margin type comes from the DCC handler's rate details when a lookup ran here,
            // and otherwise from the context's stored rate response.
            transactionContext.Response.CardData = PaymentFlowUtilities.GetCardData(
                transactionContext, 
                e, 
                authResponse.cardType ?? cardType, 
                dccHandler?.RateDetails?.marginType ?? transactionContext.DccRateResponseData?.marginType);

            // This has to follow the masked card number and foreign currency steps above, because
            // the disclaimer is built from those values.
            if (transactionContext.Response.DccElected)
            {
                transactionContext.Response.DCCDisclaimer = MsrLibPaymentFlowEngine.GetDccDisclaimer(
                    transactionContext.Request.TransactionMode == TransactionMode.AuthOnly, 
                    transactionContext.Response.MaskedCardNumber,
                    transactionContext.Lane.Config,
                    transactionContext.Response.ForeignCurrencyAlpha,
                    transactionContext.Response.Margin
                    );
            }

            /* For approved gift card transactions with unencrypted track data, return track1 and track2 to the POS */

            if ((transactionContext.Lane.Config.GetBoolSetting("gc.returnUnencryptedTrack", false)) && (e.CardType == "gc") && (authResponse.Decision != null) && (authResponse.Decision[0] == 'A') && (!e.Encrypted))
            {
                // Raw tracks are returned only when the lane allows it and the payment is a gift
                // card with an unencrypted read and a decision starting with 'A'.
                transactionContext.Response.Track1 = e.GetTrack1String() ?? null;
                transactionContext.Response.Track2 = e.GetTrack2String() ?? null;
            }
            // A missing host decision is reported as F with error 3122 and the unable-to-reach
            // text.
            if (authResponse.Decision == null)
            {
                transactionContext.Lane.FillErrorResponse(transactionContext.Response, "F", "3122", ResourceStrings.ResourceStrings.Unable_To_Reach_Freeway);
                transactionContext.Response.Decision = "F";
            }
            else
            {
                // Only the first character of the host decision is kept, so a decision starting
                // with "A" reports "A".
                transactionContext.Response.Decision = authResponse.Decision.Substring(0, 1);
            }

            // EMVENG-6981 forward token info to POS
            transactionContext.Response.Token = authResponse.token;
            transactionContext.Response.TokenExpiration = authResponse.tokenExpirationDate;

            // The card brand is returned by default and can be turned off in the lane config.
            if (transactionContext.Lane.Config.GetBoolSetting("CompReturnCardBrand", true))
            {
                transactionContext.Response.Brand = authResponse.CardBrand;
            }
            transactionContext.Response.CardIssuerName = authResponse.cardIssuerName;
            transactionContext.Response.NameOnCard = transactionContext.Request.NameOnCard;

            //Save the original chip data for potential use by AFD
            transactionContext.Response.OriginalChipData = e.GetChipDataString();

            // The response message is copied here, before the held and offline rewrites below, so
            // those rewrites change only what the reader receives.
            transactionContext.Response.ErrorCode = authResponse.ReasonCode;
            transactionContext.Response.Message = freewayResponse.Message;

            // The host data is stored on the context before the offline and verbal-auth rewrites
            // below change it further.
            transactionContext.HostAuthResponse = freewayResponse;

            // A host message of "held", in any letter case, is shown on the reader as the
            // upper-case accepted text.
            if (freewayResponse.Message != null && freewayResponse.Message.ToLower().Equals("held"))
            {
                freewayResponse.Message = ResourceStrings.ResourceStrings.Accepted.ToUpper();
            }

            // EMVENG-8454 Decline the transaction if it's declined offline based on the offline approval rules
            if (!String.IsNullOrWhiteSpace(authResponse.Decision) &&
                freewayResponse.IsOffline &&
                authResponse.Decision.ToUpperInvariant()[0] == 'F')
            {
                if (AllowOfflineApproval(transactionContext, e))
                {
                    // The full requested amount is approved, with the approval code 000000; the
                    // response decision set above is not changed here.
                    transactionContext.Response.ApprovedAmount = transactionContext.Request.TransactionAmount;
                    freewayResponse.ApprovedAmount = transactionContext.Request.TransactionAmount;
                    freewayResponse.Message = ResourceStrings.ResourceStrings.Approved.ToUpper();
                    freewayResponse.ApprovalCode = "000000";
                    // The result is marked as accepted with reason 100, and the last flag is true
                    // only when the POI driver cannot approve chip payments offline itself.
                    freewayResponse.SetAuthorizationResultFromFreewayData(true, 
                        "ACCEPT", 					  
                        "100",
                        !transactionContext.PoiDriver.SupportsOfflineChipApproval); // can count, as long as we control this device

                }
                else
                {
                    // An offline decline that fails the rules is shown on the reader as the
                    // upper-case declined text.
                    freewayResponse.Message = ResourceStrings.ResourceStrings.Declined.ToUpper();
                }
            }


            if (!string.IsNullOrEmpty(transactionContext.Request.VerbalAuthCode))
            {
                // With a verbal code, a deferred acceptance becomes an online acceptance on
                // readers without offline chip approval.
                if (freewayResponse.AuthorizationResult == AuthorizationStatus.DeferredAccepted && !transactionContext.PoiDriver.SupportsOfflineChipApproval)
                {
                    freewayResponse.AuthorizationResult = AuthorizationStatus.OnlineAccepted;
                }

                else if (freewayResponse.AuthorizationResult == AuthorizationStatus.OnlineAccepted && transactionContext.PoiDriver.SupportsOfflineChipApproval )
                {
                    // On readers that approve chip payments offline, an online acceptance from a
                    // verbal code is reset with a false first flag, "ACCEPT", reason 100 and a
                    // true last flag.
                    freewayResponse.SetAuthorizationResultFromFreewayData(false, "ACCEPT", "100", true);
                }
            }

            try
            {
                // For deferred bankcard approvals the reader already has its decision, so nothing
                // more is sent back to it.
                if (!deferredServiceDecision)
                {
                    // Suppression sets both the POS flag and the reader flag, so neither side
                    // prompts for a signature.
                    if (SupressSignature(transactionContext,e))
                    {
                        transactionContext.Response.SignatureRequired = false;
                        freewayResponse.SuppressSignaturePrompt = true;
                    }

                    // This runs after the decision and error code are set above, because both are
                    // passed in here.
                    ValidationModeHelper.FillResponseSupplementalData(transactionContext.TransactionState.ValidationMode,
                        freewayResponse,
                        transactionContext.Response.RequestId,
                        transactionContext.Request.InvoiceNumber,
                        transactionContext.Response.Decision,
                        transactionContext.Response.ErrorCode);

                    ((IAuthorizeEventCallbacks)e.GetEventCallbacks()).ProcessAuthResponse(freewayResponse);
                    
                }
            }
            catch (MsrFailureException)
            {
                // A reader failure while the result is being sent back aborts with the card-read
                // error text and is not rethrown.
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Read_Card_Error);
                return;
            }
            catch (Exception exc)
            {
                // Any other exception from the callback is logged with its details and turned into
                // an abort instead of propagating.
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Error, "ProcessAuthResponse failed: {0}", exc);
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.ProcessAuthResponse_failed);
                return;
            }
        }

        /// <summary>
        /// Decides whether an offline-declined payment may be approved under the store-and-forward
        /// rules, using the same cashback rule as OnPaymentEvent.
        /// </summary>
        internal static Boolean AllowOfflineApproval(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            if (transactionContext == null)
            {
                throw new ArgumentNullException("transactionContext");
            }

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            Boolean hasCashback;
            string message;
            bool approved;
            SafResponse result;
            
            // Determine whether a cashback amount is present on the event or the request
            hasCashback = e.CashBackAmount != null && e.CashBackAmount > 0 ||
                          transactionContext.Request.CashBackAmount != null && transactionContext.Request.CashBackAmount > 0;

            // The rules take the transaction's validation mode and the cashback flag, and null is
            // passed as the third argument.
            SafRules safRules = new SafRules(transactionContext.TransactionState.ValidationMode,
                hasCashback,
                null
                );

            SfcApprovalRules configurationApprovalRules = new SfcApprovalRules();
            // The request, the response and the event are wrapped together so the rules can look
            // at amounts, entry data and card details.
            ClientTransactionOffline transChk = new ClientTransactionOffline(transactionContext.Request, transactionContext.Response, e);

            result = safRules.ApproveOffline(transChk, configurationApprovalRules, out message);
            // Held counts as approved as well as Approved; any other result declines, and the
            // rules' reason message is logged in both cases.
            approved = (result == SafResponse.Approved || result == SafResponse.Held);
            transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Info, "Offline Decision: " + (approved ? "Approved" : "Declined") + ", Reason: " + message);
            return approved;
        }

        /// <summary>
        /// Checks run in order and the first match returns true: gift card, return, MOTO or
        /// internet, suppressed signature format, floor limit, and scanned card.
        /// </summary>
        private static Boolean SupressSignature(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e)
        {
            if (e.CardType == "gc") // This checks gift cards
            {
                return true;
            }
            if (transactionContext.Request.TransactionType == TransactionType.Return)
            {
                return true; // This checks refund MSIUB-1791 Handle signature prompt
            }
            if (transactionContext.Request.CommerceIndicator == CommerceType.MOTO || transactionContext.Request.CommerceIndicator == CommerceType.Internet)
            {
                return true; // This handles MOTO and internet fields RAFLRCNRA-53 Handle suppress signature for motoECI requests
            }
            if (transactionContext.Request.SignatureFormat == SignatureFormatType.suppressed)
            {
                return true; // This checks signature disable field
            }
            // A floor limit on the request wins; without one the lane setting is used, which
            // defaults to 25, so 20.00 is suppressed and 25.00 is not, since the test is strictly
            // less-than.
            if (transactionContext.Request.QuickServeFloorLimit != null && transactionContext.Request.TransactionAmount < transactionContext.Request.QuickServeFloorLimit)
            {
                return true; // This checks fast line floor limit
            } else if (transactionContext.Request.QuickServeFloorLimit == null && transactionContext.Request.TransactionAmount < transactionContext.Lane.Config.GetDecimalSetting("quickServeFloorLimit", new Decimal(25)))
            {
                return true; 
            }
            if (e.CardType == "scanned")
            {
                return true; // This check scanned card RAFLRCNRA-81 No output comp and signature for scanned cards
            }
            // False means the host's own signature decision goes to the reader unchanged.
            return false;
        }
        /// <summary>
        /// Returns true only for a payment operation that has track data and is not a gift card,
        /// moniker request, token or scanned entry.
        /// </summary>
        private static Boolean IsP2PEFailure(MsrOperationType opType, string cardType, MsrOperationEventArgs e)
        {
            // This method determines if EFT was required to handle the transaction. P2PE devices should have already done this work
            // and there is no reason for EFT to perform these same operations. Failures to do so are an indication that the P2PE
            // serial device is not being addressed properly or is not attached
            if (e.Track1 == null && e.Track2 == null)
            {
                // With no track 1 or track 2 at all, the payment is never counted as a P2PE
                // failure.
                return false;
            }
            if (opType != MsrOperationType.GetPayment)
            {
                return false;
            }
            if (e.CardType == "gc")
            {
                return false;
            }
            if (cardType == "moniker")
            {
                return false;
            }
            if (e.CardType == "token")
            {
                return false;
            }
            if (e.EntryMode == "scanned")
            {
                return false;
            }

            return true;
        }
    }
}
