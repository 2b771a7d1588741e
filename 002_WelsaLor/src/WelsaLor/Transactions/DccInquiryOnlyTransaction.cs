using Freeway.Clients.SoapWebReference;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Transactions.PaymentFlow;
using WelsaLor.Utilities;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace WelsaLor.Transactions
{
    /// <summary>
    /// Runs a card-not-present DCC lookup and, when the reply is complete, offers the conversion to
    /// the cardholder on the lane UI. Every path returns a response; exceptions are caught and
    /// turned into a Failure.
    /// </summary>
    internal static class DccInquiryOnlyTransaction
    {
        internal static TransactionResponse Run(TransactionRequest request, IDispatchableLane lane)
        {
            if (request == null) { throw new ArgumentNullException(nameof(request)); }
            if (lane == null) { throw new ArgumentNullException(nameof(lane)); }

            var transactionResponse = new TransactionResponse();

            try
            {
                lane.Logger.LogMessage(MsrLogLevel.Debug, "Starting a Card Not Present DCC inquiry");

                // DccElected starts false so every early return reports that no conversion was
                // chosen.
                transactionResponse.DccElected = false;

                // When DCC is switched off in the UI, this returns Approval without a lookup, so
                // the sale goes ahead in the local currency.
                if (SusannaAgent.IgnoreDCC)
                {
                    transactionResponse.Decision = TransactionDecision.Approval.ToShortString();
                    lane.Logger.LogMessage(MsrLogLevel.Debug, "Ignore DCC is set in the UI - Not performming a DCC lookup!");
                    return transactionResponse;
                }

                // A lane with no current device passes null properties to the identifier lookup
                // instead of throwing here.
                String terminalSerialNumber = MsrUtil.GetPoiDeviceIdentifier(lane.GetCurrentDevice()?.Properties);

                var ap = new FreewayAuthorizeProcessor(lane.Config, SusannaDmpClient.Instance, lane.Logger, terminalSerialNumber);
                ReplyMessage reply = ap.GetDCCInformation(request); // The Card Not Present DCC Lookup.

                // No reply from Freeway for the DCC lookup - Report it and don't offer DCC
                if (reply.dccReply == null)
                {
                    // A reply with no DCC section is reported as Failure. The UI is moved to NoDCC
                    // before Closed so the cardholder sees why no offer appears.
                    lane.Logger.LogMessage(MsrLogLevel.Debug, "Error obtaining DCC information from FreeWay");

                    lane.UpdateUIDeviceState(DeviceState.NoDCC);
                    lane.UpdateUIDeviceState(DeviceState.Closed);

                    transactionResponse.Decision = TransactionDecision.Failure.ToShortString();
                    transactionResponse.DccElected = false;
                    return transactionResponse;

                }

                // If the Freeway reply contains a complete DCC reply - Execute the DCC Flow, else report the incomplete data as an error
                if (!String.IsNullOrEmpty(reply.dccReply.foreignAmount) &&
                    !String.IsNullOrEmpty(reply.dccReply.rate) &&
                    !String.IsNullOrEmpty(reply.dccReply.margin) &&
                    !String.IsNullOrEmpty(reply.dccReply.foreignCurrencyAlpha))
                {
                    // All four fields are needed to build the prompt; if any one is null or empty,
                    // the offer is not shown.
                    return GetDccCardNotPresentResponse(request, lane, reply);
                }
                else // Not enough DCC information from Freeway
                {
                    return GetDccInformationIncompleteResponse(lane, reply);
                }
            }
            catch (Exception e)
            {
                // Any exception in the lookup or the prompt flow ends up here and gets the same UI
                // states and Failure decision as a missing DCC reply.
                lane.Logger.LogMessage(MsrLogLevel.Debug, "Error obtaining DCC information {0}", e.Message);

                lane.UpdateUIDeviceState(DeviceState.NoDCC);
                lane.UpdateUIDeviceState(DeviceState.Closed);

                transactionResponse.Decision = TransactionDecision.Failure.ToShortString();
                transactionResponse.DccElected = false;
                return transactionResponse;
            }
        }

        /// <summary>
        /// Processes the DCC Prompt Flow on pax shared lane
        /// </summary>
        /// <param name="request">Provides the transaction amount shown in the DCC prompt</param>
        /// <param name="reply">Contains Freeway's DCC Information (rate, amount, margin, currencyAlpha)</param>
        private static TransactionResponse GetDccCardNotPresentResponse(TransactionRequest request, IDispatchableLane lane, ReplyMessage reply)
        {
            // Use the lane's timeout setting (in seconds) to display the DCC prompt on the pax then wait for the user's reply
            lane.UpdateUIDeviceState(DeviceState.DCCNotify);

            // This pause gives the device time to show the DCCNotify state before the offer text
            // replaces it.
            Thread.Sleep(1000);
            lane.UpdateUIDCC(CardReadEventHandler.GetDccUiMessage(request.TransactionAmount, reply.dccReply.rate, reply.dccReply.margin, reply.dccReply.foreignCurrencyAlpha, reply.dccReply.foreignAmount, RegionInfo.CurrentRegion.ISOCurrencySymbol));

            // Set to false in case the request doesn't touch the DCC UI buttons.
            var dccElected = false;

            // Send the prompt to the pax and wait for a timeout or the user's reply
            if (lane.WriteUILogEntry(LogLevel.Information, "Awaiting user input on DCC decision"))
            {
                // The flag is cleared before polling so a button press left over from an earlier
                // prompt does not end this wait at once.
                SusannaAgent.setUiButtonPressed(false);

                // Polls every 500 ms until a button is pressed or the lane timeout runs out. For
                // example, the default 90 s gives 90000 ms, which is at most 180 polls. A timeout
                // of zero or less skips the wait.
                for (var uiTimeout = lane.Config.GetIntSetting("laneTimeout", 90) * 1000; !SusannaAgent.getUiButtonPressed() && uiTimeout > 0; uiTimeout -= 500) { Thread.Sleep(500); }

                // This is read whether or not a button was pressed, so on timeout it holds
                // whatever the agent last stored.
                dccElected = SusannaAgent.getUseDCC();
            }

            // Get a transaction response with the appropriate information filled in based on the user's reply
            var dccResponse = GetDccUserAcceptedResponse(dccElected, lane, reply);

            lane.Logger.LogMessage(MsrLogLevel.Debug, "Finished Card Not Present DCC inquiry");
            return dccResponse;
        }

        /// <summary>
        /// Always returns Approval, whether the cardholder chose the foreign currency or the local
        /// one. DccElected records which choice was made.
        /// </summary>
        private static TransactionResponse GetDccUserAcceptedResponse(bool dccElected, IDispatchableLane lane, ReplyMessage reply)
        {
            var transactionResponse = new TransactionResponse();
            // The log shows USD for a declined offer, whatever the machine's region currency is.
            lane.Logger.LogMessage(MsrLogLevel.Debug, "User accepted {0}", dccElected ? reply.dccReply.foreignCurrencyAlpha : "USD");

            transactionResponse.DccElected = dccElected;
            transactionResponse.Decision = TransactionDecision.Approval.ToShortString();

            // Populate the DCC data when the reply carries a foreign currency, else send back just an approval
            try
            {
                // The DCC fields are copied only when the numeric foreign currency is present.
                // Otherwise only the approval and the election flag are returned.
                if (!String.IsNullOrEmpty(reply.dccReply.foreignCurrency))
                {
                    transactionResponse.ExchangeRate = reply.dccReply.rate;
                    transactionResponse.ForeignAmount = reply.dccReply.foreignAmount;
                    transactionResponse.Margin = reply.dccReply.margin;
                    transactionResponse.ForeignCurrency = reply.dccReply.foreignCurrency;
                    transactionResponse.ForeignCurrencyAlpha = reply.dccReply.foreignCurrencyAlpha;
                    transactionResponse.ForeignCurrencyScale = reply.dccReply.foreignCurrencyScale;
                }
            }
            catch (Exception e)
            {
                // A failure while copying is only logged, so the approval still goes back without
                // DCC data.
                lane.Logger.LogMessage(MsrLogLevel.Debug, "Unable to find DCC information in the reply! {0}", e.Message);
            }

            lane.UpdateUIDeviceState(DeviceState.Closed);
            return transactionResponse;
        }

        /// <summary>
        /// Returns whatever partial DCC data came back, with a Failure decision so the caller does
        /// not apply a conversion.
        /// </summary>
        private static TransactionResponse GetDccInformationIncompleteResponse(IDispatchableLane lane, ReplyMessage reply)
        {
            lane.Logger.LogMessage(MsrLogLevel.Warning, "Card Not Present DCC Information is incomplete! - Not offering DCC");
            var transactionResponse = new TransactionResponse();

            transactionResponse.ExchangeRate = reply.dccReply.rate;
            transactionResponse.ForeignAmount = reply.dccReply.foreignAmount;
            transactionResponse.Margin = reply.dccReply.margin;
            transactionResponse.ForeignCurrency = reply.dccReply.foreignCurrency;
            transactionResponse.ForeignCurrencyAlpha = reply.dccReply.foreignCurrencyAlpha;
            transactionResponse.ForeignCurrencyScale = reply.dccReply.foreignCurrencyScale;
            transactionResponse.DccElected = false;
            transactionResponse.Decision = TransactionDecision.Failure.ToShortString();

            lane.UpdateUIDeviceState(DeviceState.Closed);
            return transactionResponse;
        }
    }
}
