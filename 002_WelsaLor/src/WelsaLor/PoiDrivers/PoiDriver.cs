/*
 * Defines the operations every POI driver implements, with capability flags that default to false
 * and virtual prompt steps that default to finishing with zero. Tip prompting is a small state
 * machine that moves between preset and other-amount steps. It stops when a step reports Done or
 * cancellation is requested, and a Timeout state throws. Donation prompting runs one step chosen
 * by the request's prompt method. Static helpers build the standard no-device and not-supported
 * error responses, and GetTimeout clamps form timeouts.
 */
using System;
using System.Threading;
using MsrLib;
using MsrLib.Logging;

namespace WelsaLor.PoiDrivers
{
    // Base class for our different drivers: RBA, and APOS
    // This class doesn't talk to the POI device directly.
    // (Except through the MSR .NET API, of course.)
    internal abstract class PoiDriver
    {
        public abstract IMsrLogger Logger { get; }

        public virtual bool SupportsDonation { get { return false; } }
        public virtual bool SupportsOfflineChipApproval { get { return false; } }

        // Set true if DccPrompt() is supported/required.
        public virtual bool CanDccPrompt { get { return false; } }

        /// <summary>
        /// RbaPoiDriver overrides this with a value read from device configuration.
        /// </summary>
        protected virtual bool HasLabelBasedForms { get { return false; } }

        public abstract void SetMerchantAndTerminalIds(string merchantId, string terminalId);

        // All of the main functionality is done via this method:
        public abstract ResponseBase FormEntry(FormEntryRequest req);

        public abstract ResponseBase LineDisplay(LineDisplayRequest req);

        public abstract ResponseBase DevInfo(DevInfoRequest req);

        public abstract ResponseBase SigCap(SigCapRequest req);

        /// <summary>
        /// Both helpers build the error from the request itself, so it has that request's response
        /// type; no-device uses class E code 3120, not-supported uses class R code 3140.
        /// </summary>
        public static ResponseBase NoDevice(IRequestBase<ResponseBase> req)
        {
            return req.CreateErrorResponse("E", "3120", ResourceStrings.ResourceStrings.No_Device_Attached);
        }

        public static ResponseBase NotSupported(IRequestBase<ResponseBase> req)
        {
            return req.CreateErrorResponse("R", "3140", ResourceStrings.ResourceStrings.Not_Supported);
        }

        /// <summary>
        /// Clamped to 1..600000 ms, with 0 or negative meaning 120000: -1 becomes 120000 and 700000
        /// becomes 600000.
        /// </summary>
        protected int GetTimeout<T>(FormEntryCommon<T> req) where T : ResponseBase, new()
        {
            var timeout = req.timeout;
            if (timeout <= 0)
                timeout = 120000;
            else if (timeout > 600000)
                timeout = 600000;
            return timeout;
        }

        protected enum TipPromptState
        {
            PresetValues,
            Other,
            Done,
            Timeout,
        }

        /// <summary>
        /// Each step sets tipAmount and returns the next state. For example, the preset step
        /// returns Other, then the other-amount step returns Done with 5.00, and 5.00 is returned.
        /// If cancellation is requested, the loop stops and the last step's amount is returned, not
        /// zero. With the default steps the first call returns Done, giving 0.
        /// </summary>
        public virtual decimal PromptForTip(PromptForTipRequest req)
        {
            var state = TipPromptState.PresetValues;
            var tipAmount = 0.00m;
            while (state != TipPromptState.Done && !req.CancellationToken.IsCancellationRequested)
            {
                switch (state)
                {
                    case TipPromptState.PresetValues:
                        state = GetTipPresetAmount(req, out tipAmount);
                        break;
                    case TipPromptState.Other:
                        state = GetTipOtherAmount(req, out tipAmount);
                        break;
                    case TipPromptState.Timeout:
                        throw new TimeoutException();
                    // Any state not handled above ends the prompt with zero.
                    default:
                        return 0.00m;
                }
            }
            return tipAmount;
        }

        protected enum DonationPromptState
        {
            PresetValues,
            Other,
            RoundUp,
            Flat,
            Done,
            Timeout,
        }

        // Get donation asks
        public virtual decimal PromptForDonation(PromptForDonationRequest req, TransactionRequest tranreq, SynolixLane lane)
        {
            // Unlike tips there is no loop. One step runs and only a Timeout result is acted on;
            // any other returned state is ignored and the step's amount is returned. Both roundup
            // and flatamount go to GetOneFixedAmountDonation, while definedchoice and any other
            // method go to the preset step.
            var state = DonationPromptState.PresetValues;
            var donationAmount = 0.00m;

            switch (req.PromptMethod)
            {
                case DonationPromptMethod.roundup:                    
                    state = GetOneFixedAmountDonation(req, out donationAmount, tranreq, lane);
                    
                    break;
                case DonationPromptMethod.flatamount:
                    state = GetOneFixedAmountDonation(req, out donationAmount, tranreq, lane);                    
                    break;
                case DonationPromptMethod.definedchoice:
                    state = GetDonationPresetAmount(req, out donationAmount, tranreq, lane);                   
                    break;
                default:
                    state = GetDonationPresetAmount(req, out donationAmount, tranreq, lane);
                    break;
            }

            if (state == DonationPromptState.Timeout)
            {
                throw new TimeoutException();
            }

            return donationAmount;
        }

        /// <summary>
        /// These default steps report Done with zero, so a driver that overrides none of them
        /// returns 0 from both prompts.
        /// </summary>
        protected virtual DonationPromptState GetDonationPresetAmount(PromptForDonationRequest donationreq, out decimal donationAmount, TransactionRequest tranreq, SynolixLane lane)
        {
            donationAmount = 0m;
            return DonationPromptState.Done;
        }

        protected virtual DonationPromptState GetDonationOtherAmount(PromptForDonationRequest donationreq, out decimal donationAmount)
        {
            donationAmount = 0m;
            return DonationPromptState.Done;
        }

        protected virtual DonationPromptState GetOneFixedAmountDonation(PromptForDonationRequest donationreq, out decimal donationAmount, TransactionRequest tranreq, SynolixLane lane)
        {
            donationAmount = 0m;
            return DonationPromptState.Done;
        }

        protected virtual TipPromptState GetTipPresetAmount(PromptForTipRequest tipreq, out decimal tipAmount)
        {
            tipAmount = 0m;
            return TipPromptState.Done;
        }

        protected virtual TipPromptState GetTipOtherAmount(PromptForTipRequest tipreq, out decimal tipAmount)
        {
            tipAmount = 0m;
            return TipPromptState.Done;
        }

        public abstract FormEntryResponse FormEntry_AchAcceptance(string terms, int timeout, CancellationToken cancelToken);

        public abstract FormEntryResponse FormEntry_AchSignature(string terms, string returnFee, string returnNote, int timeout, CancellationToken cancelToken);

        public virtual void SetupPaymentDisplayParameters(TransactionRequest req, MsrLib.PaymentOptions payopt, SynolixLane lane) { }

        // For working with DCC file based prompts
        public virtual bool StbHackNeeded() { return false; }

        // Display a message on the POI
        public abstract FormEntryResponse DisplayMessage(TransactionStatus message, int timeout, CancellationToken cancelToken);

        /// <summary>
        /// Without an override, a DCC prompt always yields Error.
        /// </summary>
        public virtual DccElectionStatus DccPrompt(DccPromptRequest req)
        {
            return DccElectionStatus.Error;
        }

        public abstract MsrLib.PaymentOptions GetPaymentOptions(TransactionRequest req, bool clearLines, SynolixLane lane);

        public abstract FormEntryResponse GetNumericInput(string promptId, int minLength, int maxLength, int timeout, CancellationToken cancelToken);

        public abstract ResponseBase ResetDevice(ResetDeviceRequest req);
        public abstract ResponseBase ShowTerms(ShowTermsRequest req);

        public abstract FormEntryResponse GetCardSecurityCode(string promptId, int minLength, int maxLength, int timeout, CancellationToken cancelToken);

    }
}
