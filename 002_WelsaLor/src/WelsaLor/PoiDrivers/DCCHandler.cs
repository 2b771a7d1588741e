/*
 * Chooses and runs the currency-conversion offer logic for a card read. DCCHandlers.Get picks a
 * handler subclass from the dcc.PromptLogic setting. ShouldDoDccLookup applies filters common to
 * every subclass before deferring to the subclass's own rule. ShowDCC then fetches a rate through
 * one of two processor paths, stores it in RateDetails and reports whether it is usable.
 * ShowDccPrompt must run after that, because it reads and updates RateDetails: it asks the
 * customer on the device, mirrors the offer to the agent's client, and on acceptance rewrites the
 * payment options into the foreign currency. Two contactless settings are static, so every handler
 * shares them.
 */
using System;
using System.Configuration;
using Freeway.Clients.SoapWebReference;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Logging;
using WelsaLor.Transactions.PaymentFlow;
using WelsaLor.Utilities;

namespace WelsaLor.PoiDrivers
{
    public static class DCCHandlers
    {
        /// <summary>
        /// Matching ignores case, so "EntryMode" and "entrymode" both give the entry-mode handler.
        /// An empty or unrecognised value gives the BIN-include handler rather than failing.
        /// </summary>
        public static DCCHandler Get(IMsrDeviceInstance device, bool allowRefunds, bool allowNonCreditCardTypes)
        {
            var logger = device.GetLogger();
            string promptMode = ConfigurationManager.AppSettings["dcc.PromptLogic"];

            if (string.IsNullOrEmpty(promptMode))
            {
                logger.LogMessage(MsrLogLevel.Info, "Configuration setting dcc.PromptLogic is missing or not set. Default to BIN Include");
                return new DCCBinInclude(device, allowRefunds, allowNonCreditCardTypes);
            }

            logger.LogMessage(MsrLogLevel.Info, "DCC prompt logic: {0}", promptMode);

            switch (promptMode.ToLower())
            {
                case "entrymode":
                    return new DCCEntryMode(device, allowRefunds, allowNonCreditCardTypes);
                case "bininclude":
                    return new DCCBinInclude(device, allowRefunds, allowNonCreditCardTypes);
                case "binexclude":
                    return new DCCBinExclude(device, allowRefunds, allowNonCreditCardTypes);
                default:
                    logger.LogMessage(MsrLogLevel.Info, "Unsupported dcc.PromptLogic value. Default to BIN Include");
                    return new DCCBinInclude(device, allowRefunds, allowNonCreditCardTypes);
            }
        }
    }

    public class DCCHandler
    {
        /// <summary>
        /// Protected so subclasses can log through the device's logger.
        /// </summary>
        protected readonly IMsrLogger _logger;
        private IMsrDeviceInstance _device;
        private readonly bool _allowRefunds;
        private readonly bool _allowNonCreditCardTypes;
        
        /// <summary>
        /// Both static settings are read once, when the type is first used, and are shared by every
        /// handler instance. A later configuration change is not seen until the process restarts.
        /// </summary>
        internal static bool dccContactlessOnlyAllowedWhenCvmRequired = ConfigurationManagerEx.GetBooleanSetting("dcc.contactlessOnlyAllowedWhenCvmRequired", false);
        internal static bool _dccAllowForContactlessDevices = ConfigurationManagerEx.GetBooleanSetting("dcc.allowForContactlessDevices", false);

        public DCCHandler(IMsrDeviceInstance device, bool allowRefunds, bool allowNonCreditCardTypes)
        {
            _device = device;
            _allowRefunds = allowRefunds;
            _allowNonCreditCardTypes = allowNonCreditCardTypes;
            _logger = device.GetLogger();
        }
        
        /// <summary>
        /// Set by ShowDCC. ShowDccPrompt then reads it and writes the customer's decision back into
        /// it.
        /// </summary>
        public DccRateResponseData RateDetails { get; set; }
        public DccElectionStatus ElectionStatus { get; set; }

        /// <summary>
        /// Filters run in order, and the first match returns false without calling the subclass.
        /// Only when every filter passes does ShouldDoDccLookup_Internal decide.
        /// </summary>
        public bool ShouldDoDccLookup(MsrOperationEventArgs e, bool isRefund)
        {
            // Should DCC return any support if it is not a credit card?
            if (!_allowNonCreditCardTypes && !string.IsNullOrEmpty(e.CardType) && e.CardType != "credit")
            {
                _logger.LogMessage(MsrLogLevel.Debug, "DCC disabled for non-credit card types ({0}).", e.CardType);
                return false;
            }
            // Should DCC return any support if it is a refund?
            if (!_allowRefunds && isRefund)
            {
                _logger.LogMessage(MsrLogLevel.Debug, "DCC disabled for Refunds.");
                return false;
            }

            // Should DCC return support from the Entry Mode?
            if (e.EntryMode == "scanned")
            {
                _logger.LogMessage(MsrLogLevel.Debug, "DCC disabled for entryMode 'Scanned'.");
                return false;
            }
            if (e.EntryMode == "keycard")
            {
                _logger.LogMessage(MsrLogLevel.Debug, "DCC disabled for entryMode 'Keycard'.");
                return false;
            }
            if (e.EntryMode == "ricc")
            {
                // With the CVM-only setting on, a "ricc" read offers DCC only when CVM is
                // required. With the setting off, CVM has no effect here.
                bool reqCvm = (e.CvmOption == CvmRequiredSetting.Required);
                if (dccContactlessOnlyAllowedWhenCvmRequired && !reqCvm)
                {
                    return false;
                }

                // DCC is not supported for any device that isn't a contactless card
                if (e.FormFactor != FormFactor.Card && !_dccAllowForContactlessDevices)
                {
                    _logger.LogMessage(MsrLogLevel.Debug, "DCC disabled for contactless payment method that is not a card.");
                    return false;
                }
            }
            
            return ShouldDoDccLookup_Internal(e);
        }

        /// <summary>
        /// The base rule never offers DCC. Subclasses override it with their own rule.
        /// </summary>
        internal virtual bool ShouldDoDccLookup_Internal(MsrOperationEventArgs e)
        {
            return false;
        }

        public bool ShowDCC(AlsaNiaProcessor gateway, PaymentStateData psd, MsrLib.MsrOperationEventArgs e, decimal? transactionAmount = null)
        {
            // This creates the bin info and also calls the processor
            // to retreive the rate data
            CardSwipeEvents ev = FreewayAuthorizeProcessor.CreateCardSwipeEventsFromOperationEvent(psd, _device, e);

            // An existing masked number is kept. Otherwise the PAN is masked to its first 6 and
            // last 4 digits, with '0' as the mask character.
            if (psd.MaskedCardNumber == null)
            {
                psd.MaskedCardNumber = e.GetMaskedPan(6, 4, '0');
            }

            // A null or negative amount leaves whatever amount the swipe events were built with.
            // Zero counts as a valid override.
            if (transactionAmount.HasValue && transactionAmount >= 0)
            {
                ev.TransactionAmount = transactionAmount;
            }

            RateDetails = gateway.GetDccRate(psd, ev);

            return ShouldShowDcc();
        }

        public bool ShowDCC(IAuthorizeProcessor proc, TransactionRequest transReq, PaymentStateData psd, IMsrDeviceInstance device, MsrLib.MsrOperationEventArgs e)
        {
            // This creates the bin info and also calls the processor
            // to retreive the rate data
            ReplyMessage reply = proc.GetDCCInformation(transReq, psd, device, e);
            // This path builds the rate data from the processor reply and the event's own amount.
            // It has no separate amount override.
            RateDetails = new DccRateResponseData(e.TransactionAmount, reply);
            return ShouldShowDcc();
        }

        /// <summary>
        /// Returns true only when the rate response has supported equal to "Y". Every other outcome
        /// logs an error and returns false.
        /// </summary>
        private bool ShouldShowDcc()
        {
            if (RateDetails == null)
            {
                // A missing response is replaced with a placeholder marked as failed. As a result,
                // RateDetails is never null after either ShowDCC overload returns.
                RateDetails = new DccRateResponseData { rateRequestFailed = true };
                _logger.LogMessage(MsrLogLevel.Error, "DCC rate look failed to receive a response from Freeway");
            }
            else
            {
                if (RateDetails.supported == "Y")
                {
                    _logger.LogMessage(MsrLogLevel.Trace, "DCC rate supported: {0}, foreignAmount: {1}, foreignCurrency: {2}", RateDetails.supported, RateDetails.foreignAmount, RateDetails.foreignCurrencyAlpha);
                    return true;
                }
                // Reason code "702" is the one unsupported outcome that is not flagged as a failed
                // request. Every other code sets rateRequestFailed.
                if (RateDetails.reasonCode != "702")
                {
                    RateDetails.rateRequestFailed = true;
                }

                _logger.LogMessage(MsrLogLevel.Error, "DCC rate lookup failed with decision {0}, response code {1}", RateDetails.decision, RateDetails.reasonCode);
            }
            return false;
        }

        /// <summary>
        /// Expects RateDetails to have been filled by ShowDCC first. Both flags are reset at the
        /// start, so a handler reused for another prompt does not carry over the last outcome.
        /// </summary>
        public void ShowDccPrompt(PaymentOptions paymentOptions, DccPromptRequest promptRequest)
        {
            try
            {
                RateDetails.deviceErrored = false;
                RateDetails.optedIn = false;

                // Synchronous: waits for the customer's choice, or for None when the device cannot
                // prompt.
                ElectionStatus = DisplayDccForm(promptRequest);
                _logger.LogMessage(MsrLogLevel.Trace, "DCC election status     : {0}", ElectionStatus.ToString());
                switch (ElectionStatus)
                {
                    // A decline keeps the payment in local currency and records the local amount,
                    // or 0 when none is set, as the original amount.
                    case DccElectionStatus.Declined:
                    case DccElectionStatus.Canceled:
                        RateDetails.optedIn = false;
                        RateDetails.originalAmount = paymentOptions.Amount ?? 0M;
                        break;
                    // None also covers a driver that cannot show the DCC prompt, so that case is
                    // recorded as a device error rather than a decline.
                    case DccElectionStatus.None:
                    case DccElectionStatus.Error:
                        RateDetails.deviceErrored = true;
                        break;
                    case DccElectionStatus.Accepted:
                        // The margin type is copied from the prompt request because the device
                        // driver may have set it there while building its form.
                        RateDetails.optedIn = true;
                        RateDetails.marginType = promptRequest.RateResponseData.marginType;
                        // An accepted offer forces the transaction to be processed as credit.
                        paymentOptions.ForceCardType = "credit";
                        paymentOptions.DccCurrencyCode = RateDetails.foreignCurrency;
                        int scale = 2;
                        // A failed parse falls back to the default scale of 2, since TryParse
                        // overwrites the out value.
                        if (!int.TryParse(RateDetails.foreignCurrencyScale, out scale)) scale = 2;
                        paymentOptions.DccCurrencyScale = scale;

                        // A rate that fails to parse leaves 0 as the exchange rate, with no error
                        // logged.
                        decimal res = 0M;
                        decimal.TryParse(RateDetails.rate, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out res);
                        paymentOptions.DccExchangeRate = res;

                        // The original amount is captured before Amount is overwritten, so it
                        // keeps the local-currency value.
                        RateDetails.originalAmount = paymentOptions.Amount ?? 0M;
                        res = 0M;
                        decimal.TryParse(RateDetails.foreignAmount, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out res);
                        // Math.Round on a decimal uses banker's rounding. With scale "2", foreign
                        // amount "10.456" becomes 10.46 and "10.445" becomes 10.44. With scale
                        // "0", "10.456" becomes 10.
                        paymentOptions.Amount = Math.Round(res, scale);

                        _logger.LogMessage(MsrLogLevel.Debug, "Original Amount         : {0}", RateDetails.originalAmount);
                        _logger.LogMessage(MsrLogLevel.Debug, "New Amount              : {0}", paymentOptions.Amount);
                        _logger.LogMessage(MsrLogLevel.Debug, "Foreign Currency Code   : {0}", paymentOptions.DccCurrencyCode);
                        _logger.LogMessage(MsrLogLevel.Debug, "Exchange Rate           : {0}", paymentOptions.DccExchangeRate);
                        _logger.LogMessage(MsrLogLevel.Debug, "Currency Scale          : {0}", paymentOptions.DccCurrencyScale);

                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception during prompting, including one from the device driver, is
                // recorded as a device error. ElectionStatus keeps whatever value it last held.
                RateDetails.deviceErrored = true;
                _logger.LogMessage(MsrLogLevel.Error, "DCC Prompting failed: " + e.Message);
            }
        }

        private DccElectionStatus DisplayDccForm(DccPromptRequest promptRequest)
        {
            // Stays None when the driver cannot prompt, which the caller treats as a device error.
            DccElectionStatus retVal = DccElectionStatus.None;
            var dev = SynolixDispatcher.GetPoiDriver(this._device);
            if (dev.CanDccPrompt)
            {
                // The agent's client shows the offer while the terminal asks, and takes its
                // buttons away once the terminal's prompt is over.
                UpdateUI(ui => ui.DisplayOnDeviceSettings(CardReadEventHandler.GetDccUiMessage(promptRequest.TransactionAmount,
                    RateDetails.rate, RateDetails.margin, RateDetails.foreignCurrencyAlpha, RateDetails.foreignAmount,
                    System.Globalization.RegionInfo.CurrentRegion.ISOCurrencySymbol)));
                // The finally block clears the client's prompt even when the device prompt throws.
                // The exception still propagates to ShowDccPrompt.
                try
                {
                    retVal = dev.DccPrompt(promptRequest);
                }
                finally
                {
                    UpdateUI(ui => ui.UpdateDCCPrompt());
                }
            }
            return retVal;
        }

        /// <summary>
        /// Dropped when no UI is connected; a disposed or aborted channel is only logged.
        /// </summary>
        private void UpdateUI(Action<ISusannaCallBacks> update)
        {
            // With no UI connected, updates are silently skipped so the terminal prompt still
            // runs.
            var dispatcher = SusannaAgent.getDispatcher();
            if (dispatcher == null)
                return;

            try
            {
                update(dispatcher);
            }
            catch (ObjectDisposedException)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
            }
            catch (System.ServiceModel.CommunicationObjectAbortedException e)
            {
                // Any exception other than the two caught here propagates to the caller.
                _logger.LogMessage(MsrLogLevel.Error, "3102" + e.Message);
            }
        }

        /// <summary>
        /// Helper for subclasses whose rule depends on the configured BIN ranges.
        /// </summary>
        protected DCCBinRange GetBinRange()
        {
            return DCCBinRangeManager.GetBinRange(_logger);
        }
    }
}
