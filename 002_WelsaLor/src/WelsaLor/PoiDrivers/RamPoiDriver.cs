/*
 * Device drivers for one terminal family: a payment driver and a point-of-interaction driver. Both
 * advertise DCC prompting and forced card swipe, and both read offline chip approval from the same
 * setting. The interaction driver turns form-entry requests into the device library's input
 * options and shows the DCC offer on a custom form. It also fills and decodes the tip-selection
 * form. Its DccPrompt is what DCCHandler calls to get the customer's decision.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using MsrLib;
using WelsaLor;
using WelsaLor.ReceiptData;
using MsrLib.Logging;
using System.Threading;
using System.Globalization;
using WelsaLor.Util;

namespace WelsaLor.PoiDrivers
{
    class RamMsrLibPaymentDriver : MsrLibPaymentDriver
    {
        private readonly IMsrDeviceInstance _device;

        protected override bool SupportsDccPrompting
        {
            get { return true; }
        }

        /// <summary>
        /// An empty or missing setting enables offline chip approval. Otherwise only "true", in any
        /// case, enables it; "False" or "yes" disables it.
        /// </summary>
        protected override bool SupportsOfflineChipApproval
        {
            get
            {
                if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["saf.useEmvChipApprovalMode"])) return true;
                return ConfigurationManager.AppSettings["saf.useEmvChipApprovalMode"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        public override bool SupportsForcedCardSwipe
        {
            get { return true; }
        }

        public RamMsrLibPaymentDriver(IMsrDeviceInstance device, AlsaNiaProcessor gateway)
            : base(device, gateway)
        {
            this._device = device;
        }
    }

    internal class RamPoiDriver : MsrLibPoiDriver
    {
        protected override string TipPromptCustomForm => "ChkTip.txt";

        protected override string TipOtherAmountPrompt => "54";

        public override bool CanDccPrompt => true;

        public override bool SupportsForcedCardSwipe => true;

        internal RamPoiDriver(IMsrDeviceInstance dev) : base(dev)
        {
        }

        public override bool SupportsOfflineChipApproval
        {
            get
            {
                if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["saf.useEmvChipApprovalMode"])) return true;
                return ConfigurationManager.AppSettings["saf.useEmvChipApprovalMode"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        public override bool SupportsFormEntry
        {
            get { return true; }
        }

        public override bool SupportsTermsAndConditions
        {
            get { return false; }
        }

        /// <summary>
        /// Only "numeric" and "alpha" choose a built-in mode. Any other formId is treated as the
        /// name of a custom form.
        /// </summary>
        protected virtual UserInputMode GetInputMode(FormEntryRequest req)
        {
            switch(req.formId)
            {
                case "numeric":
                    return UserInputMode.Numeric;
                case "alpha":
                    return UserInputMode.Alphanumeric;
                default:
                    return UserInputMode.Custom;
            }
        }

        protected override UserInputOptions CreateUserInputOptions(FormEntryRequest req)
        {
            var opts = new UserInputOptions()
            {
                Mode = GetInputMode(req)
            };
            // A custom form is named by formId. Prompt and format codes are cast straight to the
            // library's enums and apply only to the built-in modes.
            if(opts.Mode == UserInputMode.Custom)
            {
                opts.CustomForm = req.formId;
            }
            else
            {
                opts.Prompt = (UserInputPrompt)req.promptType;
                opts.CustomPrompt = req.promptId;
                opts.Format = (UserInputFormat)req.formatType;
            }
            // Custom format, placeholder parameters and scrolling display lines are set in every
            // mode.
            opts.CustomFormat = req.formatId;
            opts.CustomFormParameters = this.GetCustomFormParameters(req);
            opts.DisplayLines = req.GetDisplayData().scrollingLines;
            return opts;
        }

        /// <summary>
        /// Returns null rather than an empty dictionary when there are no placeholders. Two
        /// placeholders with the same id make Dictionary.Add throw.
        /// </summary>
        private object GetCustomFormParameters<T>(FormEntryCommon<T> req) where T : ResponseBase, new()
        {
            if (req.GetPlaceholders() == null || req.GetPlaceholders().Length == 0) return null;

            Dictionary<string, string> ret = new Dictionary<string, string>();
            FormPlaceholder[] placeholders = req.GetPlaceholders();
            if (placeholders == null) return ret;

            foreach (FormPlaceholder d in placeholders)
            {
                ret.Add(d.id, d.value);
            }
            return ret;
        }

        /// <summary>
        /// Returns only Accepted or Declined. A timeout, cancellation, empty result or any key
        /// other than Enter or F4 leaves the default Declined, and exceptions propagate to
        /// DCCHandler.
        /// </summary>
        public override DccElectionStatus DccPrompt(DccPromptRequest req)
        {
            var status = DccElectionStatus.Declined;
            // An empty merchant currency falls back to GBP, with a matching numeric code, so the
            // form's source currency fields are never blank.
            string fromAlpha = String.IsNullOrEmpty(req.MerchantLocalCurrencyAlpha) ? "GBP" : req.MerchantLocalCurrencyAlpha;
            string fromNumeric = String.IsNullOrEmpty(req.MerchantLocalCurrency) ? "826" : req.MerchantLocalCurrency;

            string foreignAmount;
            string foreignDenominated;
            string margin;

            // Formats the foreign amount, rate denomination and margin for display with the
            // invariant culture. Only the outputs are used on the form.
            ReceiptUtil.FormatDccInfo(req.RateResponseData.foreignAmount, string.Empty, req.RateResponseData.foreignCurrencyScale, req.RateResponseData.rate, req.RateResponseData.margin, out foreignAmount, out foreignDenominated, out margin, CultureInfo.InvariantCulture);

            // The keys must match the placeholders in DCCForm.txt. The local total uses the
            // current culture's currency decimal digits but an invariant separator: with 2 digits,
            // 12.5 becomes "12.50".
            var formParameters = new Dictionary<string, string>()
            {
                { "RateTitle", String.IsNullOrEmpty(req.RateResponseData.rateSource)? "DCC Conversion Rate" : req.RateResponseData.rateSource},
                { "Date", DateTime.Now.ToShortDateString() },
                { "Denominator", foreignDenominated},
                { "Margin", margin},
                { "FromIsoCode", fromAlpha },
                { "FromNumericIsoCode", fromNumeric },
                { "FromTotalAmount", req.TransactionAmount.ToString(String.Format("F{0}", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits), CultureInfo.InvariantCulture)},
                { "ToIsoCode", req.RateResponseData.foreignCurrencyAlpha },
                { "ToNumericIsoCode",req.RateResponseData.foreignCurrency },
                { "ToTotalAmount", foreignAmount }
            };
            var opts = new UserInputOptions
            {
                CustomForm = "DCCForm.txt",
                Mode = UserInputMode.Escape,
                CustomFormParameters = formParameters
            };
            // A margin type other than "1" is written back into the rate data. DCCHandler copies
            // it from there on acceptance. When the type is "1", the form gets "1" and the rate
            // data keeps its existing marginType.
            if (DccMarginTypeHandler.GetMarginType(fromAlpha, req.RateResponseData.foreignCurrencyAlpha) != "1")
            {
                req.RateResponseData.marginType = DccMarginTypeHandler.GetMarginType(fromAlpha, req.RateResponseData.foreignCurrencyAlpha);
                formParameters.Add("MarkupType", req.RateResponseData.marginType);
            }
            else
            {
                formParameters.Add("MarkupType", "1");
            }
            using (var control = _dev.OpenUserInputOperation(opts))
            {
                var result = MsrLibHelper.RunSingleEventOperation(control, req.CancellationToken, req.Timeout, Logger);
                if (result != null && result.Event != null)
                {
                    if (result.Event.Key != null)
                    {
                        // Upper-casing makes the key comparison case-insensitive.
                        var key = result.Event.Key.Value.ToString().ToUpper();
                        if (key == "ENTER" || key == "F4")
                        {
                            status = DccElectionStatus.Accepted;
                        }
                    }
                }
            }
            return status;
        }

        protected override object GetTipButtonFormParameters(PromptForTipRequest tipreq)
        {
            // Each tip value is prefixed with a space before it is placed on the form.
            return new Dictionary<string, string>() { { "TIPAMOUNT1", " " + tipreq.Value1.Text }, { "TIPAMOUNT2", " " + tipreq.Value2.Text }, { "TIPAMOUNT3", " " + tipreq.Value3.Text } };
        }

        protected override object GetTipPlaceHolders(PromptForTipRequest tipreq)
        {
            return GetTipButtonFormParameters(tipreq);
        }

        /// <summary>
        /// Decodes the two-digit code returned by the tip form. Anything other than "01" to "05",
        /// including an empty string, is treated as cancel.
        /// </summary>
        protected override MsrLibPoiDriver.TipPrompt MapTipInputToTipPrompt(string input)
        {
            switch (input)
            {
                case "01":
                    return TipPrompt.Value1;
                case "02":
                    return TipPrompt.Value2;
                case "03":
                    return TipPrompt.Value3;
                case "04":
                    return TipPrompt.Other;
                case "05":
                    return TipPrompt.None;
                default:
                    return TipPrompt.Cancel;
            }
        }
    }
}
