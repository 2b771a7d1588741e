/*
 * Handles card-read events in the payment flow. For each card it decides the card type to force
 * and whether cashback is allowed, may run a dynamic currency conversion (DCC) prompt, and may
 * collect a gift card security code before the payment options go back to the event callbacks.
 * OnPaymentEvent drives this path. It calls GetCardType, which combines GetForcedCardType, a Givex
 * check and a BIN map lookup, then HandleDccRequest and GetCardPassword. HandleBinmapLookupRequest
 * reuses GetCardType to answer a separate BIN lookup event. State is shared through the
 * transaction context: DccShown, Response, Request.DccOptions and Request.CardPassword are all
 * written here.
 */
using System;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Events;
using MsrLib.Logging;
using WelsaLor.GiftCardUtilities.GiveX;
using WelsaLor.PoiDrivers;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace WelsaLor.Transactions.PaymentFlow
{
    internal static class CardReadEventHandler
    {
        /// <summary>
        /// Every abort returns early, so UpdatePaymentOptions is reached only when the card type
        /// check and the security code step both pass. A debit abort goes through the event
        /// callbacks, while a failed security code aborts the payment operation.
        /// </summary>
        internal static void OnPaymentEvent(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e) {
            if(transactionContext == null)
                throw new ArgumentNullException("transactionContext");
            if(e == null)
                throw new ArgumentNullException("e");

            ICardReadEventCallbacks eventCb = (ICardReadEventCallbacks)e.GetEventCallbacks(); 
            // Cashback stays enabled only if the request prompts for it or already carries an
            // amount. For example, PromptForCashback false with a null CashBackAmount gives
            // DisableCashback true.
            PaymentOptions options = new PaymentOptions
            {
                DisableCashback = !transactionContext.Request.PromptForCashback && !transactionContext.Request.CashBackAmount.HasValue
            };
            // A verbal authorization code overrides only a cashback prompt. A preset
            // CashBackAmount without a prompt leaves cashback as set above.
            if(!string.IsNullOrWhiteSpace(transactionContext.Request.VerbalAuthCode)
               && transactionContext.Request.PromptForCashback) {
                options.DisableCashback = true;
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Warning, ResourceStrings.ResourceStrings.Cashback_Prompt_Disabled_With_Verbal_Authorization);
            }
            CardBrand brand;
            // Only the returned type is used here, and it is null for token cards and when nothing
            // forces a type.
            string forcedCardType = GetCardType(transactionContext, e, out brand);
            // This checks the card type reported by the event, not the forced type. A debit card
            // outside sale mode marks the transaction invalid and stops before any options are
            // sent.
            if(e.CardType == "debit" && transactionContext.Request.TransactionMode != TransactionMode.SaleMode) {
                transactionContext.InvalidTransaction = true;
                eventCb.Abort("Invalid card for this transaction type");
                return;
            }
            else {
                // A type forced by GetCardType wins; otherwise the event's own card type is passed
                // through unchanged.
                if(forcedCardType != null)
                    options.ForceCardType = forcedCardType;
                else
                    options.ForceCardType = e.CardType;
            }
            transactionContext.Response.EntryMode = e.EntryMode;
            options.ValidationMode = transactionContext.Lane.ValidationMode;
            ValidationModeHelper.FillRequestSupplementalData(options, transactionContext.Request);
            // DCC is tried at most once per transaction, because HandleDccRequest sets DccShown.
            // It also needs the request to ask for DCC, an online transaction, and an entry mode
            // other than swiped.
            if (transactionContext.Request.PromptForDcc && !transactionContext.Request.Offline && !transactionContext.DccShown && e.EntryMode != "swiped")
            {
                if (string.IsNullOrWhiteSpace(transactionContext.Request.VerbalAuthCode))
                {
                    // Refunds get DCC only when the dcc.AllowRefunds setting is true, and that
                    // setting defaults to false.
                    DCCHandler handler = DCCHandlers.Get(transactionContext.Device, transactionContext.Lane.Config.GetBoolSetting("dcc.AllowRefunds", false), false);

                    if (handler.ShouldDoDccLookup(e, transactionContext.Request.TransactionType == TransactionType.Return))
                    {
                        // Store the masked PAN here, as it is considered out-of-scope to undo our mask once
                        // the card is swiped.
                        string maskedPan = e.GetMaskedPan(6, 4, '0');
                        transactionContext.TransactionState.MaskedCardNumber = maskedPan;
                        HandleDccRequest(transactionContext, handler, e, options);
                    }
                }
                else
                {
                    transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Warning, ResourceStrings.ResourceStrings.DCC_Disabled_With_Verbal_Authorization);
                }
            }
            // The security code is collected after DCC. On failure GetCardPassword has already
            // filled the error Response, so this only aborts and leaves the options unsent.
            if (!GetCardPassword(transactionContext, forcedCardType, e))
            {
                transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.Security_Code_Entry_Cancelled);
                return;
            }
            eventCb.UpdatePaymentOptions(options);
        }

        /// <summary>
        /// Gives the BIN lookup event the same card type and brand that the card-read path would
        /// compute for this card.
        /// </summary>
        internal static void HandleBinmapLookupRequest(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e) {
            IBinmapLookupEventCallbacks binmapEventCallbacks = (IBinmapLookupEventCallbacks)e.GetEventCallbacks();
            CardBrand brand;
            string forcedCardType = GetCardType(transactionContext, e, out brand);
            binmapEventCallbacks.ProcessBinmapLookupResponse(forcedCardType, brand);
        }

        /// <summary>
        /// DccShown is set before anything can fail, so an error here still prevents a second
        /// prompt. The finally block copies RateDetails into Request.DccOptions whether the prompt
        /// succeeded, was declined or threw.
        /// </summary>
        internal static void HandleDccRequest(PaymentFlowTransactionContext transactionContext, DCCHandler dccHandler, MsrOperationEventArgs e, PaymentOptions options)
        {
            if (transactionContext == null) throw new ArgumentNullException(nameof(transactionContext));
            if (dccHandler == null) throw new ArgumentNullException(nameof(dccHandler));
            if (e == null) throw new ArgumentNullException(nameof(e));

            transactionContext.DccShown = true;
            try
            {
                // When ShowDCC returns false the customer is never prompted, and control goes
                // straight to the finally block.
                if (dccHandler.ShowDCC(transactionContext.Processor, transactionContext.Request, transactionContext.TransactionState, transactionContext.PaymentOperation.DeviceInstance, e))
                {
                    #region set dccRateResponseData
   
                    // These locals are read only by the lane UI path below; the device prompt path
                    // passes RateDetails whole.
                    string foreignAmount = dccHandler.RateDetails.foreignAmount;

                    string rate = dccHandler.RateDetails.rate;

                    string margin = dccHandler.RateDetails.margin;

                    string foreignCurrency = dccHandler.RateDetails.foreignCurrency;

                    string foreignCurrencyAlpha = dccHandler.RateDetails.foreignCurrencyAlpha;

                    string hostData = dccHandler.RateDetails.hostData;

                    #endregion

                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.DCCNotify);
                    System.Threading.Thread.Sleep(1000);//aesthetic UI delay

                    // The POI driver shows its own DCC form when it can; otherwise the lane UI
                    // shows the rate text and the code polls for the customer's choice.
                    if (transactionContext.Lane.CurrentPoiDriver.CanDccPrompt)
                    {
                        // need to know which UI message prompt should appear in
                        // default to generic retail
                        DccPromptStyle promptStyle = DccPromptStyle.Retail;
                        // Any value that lowercases to "hotel" selects the lodging wording; an
                        // empty or different value keeps retail.
                        if (!string.IsNullOrEmpty(transactionContext.Request.IndustryDataType) &&
                            transactionContext.Request.IndustryDataType.ToLower().Equals("hotel"))
                        {
                            promptStyle = DccPromptStyle.Lodging;
                        }
                        // A null transaction amount is sent to the prompt as 0.
                        var request = new DccPromptRequest(e.TransactionAmount ?? 0, promptStyle, dccHandler.RateDetails);

                        //start supporting transaction timeout for DCC prompt
                        request.CancellationToken = transactionContext.Request.CancellationToken;
                        // laneTimeout is configured in seconds; the default 90 becomes 90000 ms.
                        request.Timeout = (transactionContext.Lane.Config.GetIntSetting("laneTimeout", 90) * 1000); //timeout value is in seconds but msdefault is in ms

                        // When the caller passed no options, a new object is built just for the
                        // prompt; it stays local to this method.
                        if (options == null)
                        {
                            options = new PaymentOptions
                            {
                                Amount = e.TransactionAmount
                            };
                        }
                        else
                        {
                            // Existing options keep their amount when the event carries none.
                            if (e.TransactionAmount.HasValue)
                            {
                                options.Amount = e.TransactionAmount;
                            }
                        }

                        dccHandler.ShowDccPrompt(options, request);

                        // An Error election aborts the payment and moves the UI to InternalError,
                        // then Closed. Any other status falls through to the optedIn check.
                        if (dccHandler.ElectionStatus == DccElectionStatus.Error)
                        {
                            transactionContext.PaymentOperation.Abort(ResourceStrings.ResourceStrings.DCC_Device_Form_Error);
                            transactionContext.Lane.UpdateUIDeviceState(DeviceState.InternalError);
                            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Closed);
                        }
                    }
                    else
                    {
                        //PROPRIETARY LOGIC
                        transactionContext.Lane.UpdateUIDCC(GetDccUiMessage(
                            e.TransactionAmount ?? default(decimal),
                            rate,
                            margin,
                            foreignCurrencyAlpha,
                            foreignAmount,
                            System.Globalization.RegionInfo.CurrentRegion.ISOCurrencySymbol));

                        // Polling happens only when the UI log entry write returns true; otherwise
                        // optedIn keeps whatever ShowDCC left in it.
                        if (transactionContext.Lane.WriteUILogEntry(LogLevel.Information, "Awaiting user input on DCC decision"))
                        {
                            transactionContext.Lane.Logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug,
                                "Requesting DCC response from the WeldeFen");
                            // The button flag is cleared first so that a press left over from
                            // earlier does not end the wait at once.
                            SusannaAgent.setUiButtonPressed(false);

                            // Set consumer timeout
                            var consumerWaitStart = DateTime.UtcNow.AddSeconds(30);

                            // The loop checks every 500 ms for up to 30 seconds. After a timeout
                            // the use-DCC flag is still read and decides optedIn.
                            while (!SusannaAgent.getUiButtonPressed() && DateTime.UtcNow < consumerWaitStart)
                            {
                                System.Threading.Thread.Sleep(500);
                            }
                            dccHandler.RateDetails.optedIn = SusannaAgent.getUseDCC();
                        }
                    }


                    // Rate data is kept as response data only when the customer opted in.
                    if (dccHandler.RateDetails.optedIn)
                        transactionContext.DccRateResponseData = dccHandler.RateDetails;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a prompt, is logged and swallowed, so the
                // card-read flow carries on with deviceErrored set.
                dccHandler.RateDetails.deviceErrored = true;
                transactionContext.Lane.Logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error,
                    "Unable to perform DCC  " + ex.Message);
            }
            finally
            {
                transactionContext.Request.DccOptions = dccHandler.RateDetails.GetDccInfo();
            }
        }

        /// <summary>
        /// Returns six entries: four display lines, then the local and foreign currency codes. For
        /// example, an amount of 10.00 with local code USD gives a first line made of the Amount
        /// label, then "10.00 USD".
        /// </summary>
        internal static string[] GetDccUiMessage(decimal transactionAmount, string exchangeRate, string margin, string foreignCurrencyAlpha, string foreignAmount, string localCurrencyAlpha)
        {
            return new[] {
                $"{ResourceStrings.ResourceStrings.Amount}: {transactionAmount} {localCurrencyAlpha}",
                $"{ResourceStrings.ResourceStrings.Exchange_Rate}: {exchangeRate}",
                $"{ResourceStrings.ResourceStrings.Rate_includes} {margin} {ResourceStrings.ResourceStrings.Margin}",
                $"{foreignCurrencyAlpha} {ResourceStrings.ResourceStrings.Amount}: {foreignCurrencyAlpha} {foreignAmount}",
                localCurrencyAlpha,
                foreignCurrencyAlpha
            };
        }

        /// <summary>
        /// Rules are checked in order. A token request forces nothing, and a verbal authorization
        /// forces credit. Outside inquiries, AuthOnly forces credit for a debit request and nothing
        /// otherwise, and CaptureOnly forces credit. All other cases force credit only when the
        /// forceCredit setting is on.
        /// </summary>
        internal static string GetForcedCardType(PaymentFlowTransactionContext transactionContext) {
            if(transactionContext == null)
                throw new ArgumentNullException("transactionContext");
            if(transactionContext.Request.CardType == "token") {
                return null;
            }
            if (!string.IsNullOrEmpty(transactionContext.Request.VerbalAuthCode)) // verbal authorization is credit only
                return "credit";
            // Inquiries skip the transaction mode rules and go straight to the forceCredit
            // setting.
            if(transactionContext.Request.TransactionType != TransactionType.Inquiry) {
                switch(transactionContext.Request.TransactionMode) {
                    case TransactionMode.AuthOnly:
                        if(transactionContext.Request.CardType == "debit")
                            return "credit";
                        // AuthOnly returns here, so forceCredit never applies to it.
                        return null;
                    case TransactionMode.CaptureOnly:
                        return "credit";
                }
            }
            // inquiry and other tran types
            if(transactionContext.Lane.Config.GetBoolSetting("forceCredit", false))
                return "credit";
            return null;
        }

        // The returned cardType corresponds to the forcedCardType field of PaymentOptions; we also use it to decide
        // whether to prompt for an EAN.
        private static string GetCardType(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e, out CardBrand cardBrand) {
            // Token events get brand Unknown and no forced type, before any gift card check or BIN
            // lookup.
            if (e.CardType == "token") {
                cardBrand = CardBrand.Unknown;
                return null;
            }

            string forcedCardType = GetForcedCardType(transactionContext);

            // Givex cards return "gc" with the GiftCard brand, whatever the BIN map or the forced
            // type would say.
            if(GiveXUtilities.IsGivex(e)) {
                cardBrand = CardBrand.GiftCard;
                return "gc";
            }

            BinMapEntry binMapEntry = GetBinMapEntry(transactionContext, e);
            cardBrand = BinMapManager.GetCardBrand(binMapEntry);

            // A BIN entry whose type is present and not debit wins, e.g. an entry of "credit"
            // returns "credit". A debit or empty entry falls back to the forced type, then to the
            // entry's own type (possibly "debit" or empty), then null.
            if(binMapEntry != null && !string.IsNullOrEmpty(binMapEntry?.CardType) && binMapEntry.CardType?.ToLower() != "debit")
                return binMapEntry?.CardType;
            else {
                forcedCardType = GetForcedCardType(transactionContext);

                if(forcedCardType != null)
                    return forcedCardType;

                if (binMapEntry != null)
                    return binMapEntry.CardType;

                return null;
            }
        }

        private static BinMapEntry GetBinMapEntry(PaymentFlowTransactionContext transactionContext, MsrOperationEventArgs e) {
            try {
                // Only the first six digits are kept. A thrown lookup is logged as a warning and
                // returns null, the same result as a missing BIN map or no matching prefix.
                string firstSix = e.GetMaskedPan(6, 0, 'X');
                return BinMapManager.GetBinMap(transactionContext.Lane.Logger)?.LookupPrefix(firstSix);
            }
            catch(Exception ex) {
                transactionContext.Lane.Logger.LogMessage(MsrLogLevel.Warning, "Exception performing binmap lookup: {0}", ex);
                return null;
            }
        }

        /// <summary>
        /// Only gift cards whose entry mode appears in GcEanEntry are prompted; every other card,
        /// or an empty or null list, passes with true.
        /// </summary>
        private static bool GetCardPassword(PaymentFlowTransactionContext transactionContext, string cardType, MsrOperationEventArgs e) {
            if(cardType != "gc")
                return true;
            if(transactionContext.GcEanEntry == null || transactionContext.GcEanEntry.Length == 0
               || !Array.Exists(transactionContext.GcEanEntry, arg => arg == e.EntryMode))
                return true;
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.EanEntryPrompt);

            // The prompt uses the context's prompt id and length limits and can be cancelled
            // through the request's token.
            FormEntryResponse gcEanResponse = transactionContext.PoiDriver.GetCardSecurityCode(
                                     transactionContext.GcEanPromptId,
                                     transactionContext.GcEanMin,
                                     transactionContext.GcEanMax,
                                     Int32.MaxValue,
                    transactionContext.Request.CancellationToken);

            // A null response is reported as error 3121 with the security code resource message.
            if (gcEanResponse == null)
            {
                transactionContext.Lane.UpdateUIDeviceState(DeviceState.Error);
                transactionContext.Response = transactionContext.Lane.FillErrorResponse("E", "3121", ResourceStrings.ResourceStrings.Error_Obtaining_Security_Code);
                return false;
            }
            // Any decision other than "A" fails. Error code 3133 shows user cancel, 3030 shows
            // lane timeout, and anything else shows a generic error. The response carries the
            // driver's own decision, code and message.
            if(gcEanResponse != null && gcEanResponse.Decision != "A") {
                if(gcEanResponse.ErrorCode == "3133")
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.UserCancel);
                else if (gcEanResponse.ErrorCode == "3030")
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.LaneTimeout);
                else
                    transactionContext.Lane.UpdateUIDeviceState(DeviceState.Error);
                transactionContext.Response = transactionContext.Lane.FillErrorResponse(gcEanResponse.Decision, gcEanResponse.ErrorCode, gcEanResponse.Message);
                return false;
            }
            // On success the UI returns to Processing, and the entered code becomes the request's
            // CardPassword.
            transactionContext.Lane.UpdateUIDeviceState(DeviceState.Processing);
            transactionContext.Request.CardPassword = gcEanResponse.data;
            return true;
        }
    }
}
