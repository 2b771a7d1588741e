/*
 * Adapts an MsrLib device to the PoiDriver operations: tip prompts, form entry, signature capture,
 * terms display, device info, reset, payment options and merchant and terminal setup. Each
 * interactive operation checks support and the device, builds options, opens an operation in a
 * using block and runs it to a single event with the request's cancellation token and timeout. It
 * then checks for a run timeout, then a missing event, then the event's result. Non-success
 * results become decision and error codes through OperationFailed. The virtual hooks default to
 * null or false, so FormEntry and ShowTerms answer not supported and tip forms get no content
 * until a subclass overrides them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

using MsrLib;

using WelsaLor.Extensions;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;

namespace WelsaLor.PoiDrivers
{
    internal class MsrLibPoiDriver : PoiDriver
    {
        /// <summary>
        /// Ioctl codes sent to the device by SetMerchantAndTerminalIds, merchant first and terminal
        /// second.
        /// </summary>
        private const int IOCTL_DEVICE_SET_MERCHANT_ID = 65566;
        
        private const int IOCTL_DEVICE_SET_TERMINAL_ID = 65570;

        #region Properties

        /// <summary>
        /// The constructor stores this without a check, so request handlers test it for null and
        /// answer NoDevice; Logger and SetMerchantAndTerminalIds read it directly and so need a
        /// device.
        /// </summary>
        protected readonly IMsrDeviceInstance _dev;

        /// <summary>
        /// Hook giving the tip form's placeholder values when HasLabelBasedForms is set; the
        /// default null leaves them unset.
        /// </summary>
        protected virtual object GetTipPlaceHolders(PromptForTipRequest tipreq)
        {
            return null;
        }

        protected virtual object GetTipButtonFormParameters(PromptForTipRequest tipreq)
        {
            return null;
        }

        /// <summary>
        /// Hook giving the tip form's display lines when forms are not label based; it is used
        /// together with GetTipButtonFormParameters.
        /// </summary>
        protected virtual string[] GetTipDisplayLines(PromptForTipRequest tipreq)
        {
            return null;
        }

        /// <summary>
        /// Name of the custom form that shows the tip choices; the default null is passed to the
        /// device unchanged.
        /// </summary>
        protected virtual string TipPromptCustomForm { get { return null; } }

        /// <summary>
        /// Prompt text for a typed tip amount; the default null is passed on unchanged.
        /// </summary>
        protected virtual string TipOtherAmountPrompt { get { return null; } }

        /// <summary>
        /// Hook turning the raw form input into a choice; the default None makes GetTipPresetAmount
        /// finish with a zero tip.
        /// </summary>
        protected virtual TipPrompt MapTipInputToTipPrompt(string input)
        {
            return TipPrompt.None;
        }

        protected enum DonationPrompt
        {
            Value1,
            Value2,
            Value3,
            Other,
            RoundUp,
            Flat,
            OK,
            Cancel,
        }

        /// <summary>
        /// Choices GetTipPresetAmount acts on: Value1 to Value3 pick a preset, Other asks for a
        /// typed amount, and None, Cancel or any other value end with a zero tip.
        /// </summary>
        protected enum TipPrompt
        {
            Value1,
            Value2,
            Value3,
            Other,
            None,
            Cancel,
        }

        /// <summary>
        /// A percent tip is the base times the value, rounded to the current culture's currency
        /// digits with halves away from zero; e.g. 2.50 × 0.05 = 0.125 becomes 0.13 with two
        /// digits, where banker's rounding would give 0.12. The value is a multiplier, so five
        /// percent must be given as 0.05. A fixed tip is returned unchanged.
        /// </summary>
        private decimal GetTipAmount(decimal baseAmount, decimal tipValue, bool isPercent)
        {
            if (isPercent)
            {
                int decimalDigits = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits;
                return decimal.Round(baseAmount * tipValue, decimalDigits, MidpointRounding.AwayFromZero);
            }
            else
            {
                return tipValue;
            }
        }

        /// <summary>
        /// Shows the preset tip form and turns the chosen button into a tip amount; it returns
        /// Other when the customer wants to type an amount, Timeout when the run timed out, and
        /// Done otherwise with tipAmount set.
        /// </summary>
        protected override TipPromptState GetTipPresetAmount(PromptForTipRequest tipreq, out decimal tipAmount)
        {
            // tipAmount starts at zero because it is an out parameter and only the three preset
            // cases change it.
            tipAmount = 0.00M;

            UserInputOptions UIopts = new UserInputOptions();
            UIopts.Mode = UserInputMode.CustomForm;

            UIopts.CustomForm = this.TipPromptCustomForm;
            // Label-based forms take the placeholders alone; other forms take display lines plus
            // button parameters.
            if (this.HasLabelBasedForms)
            {
                UIopts.CustomFormParameters = this.GetTipPlaceHolders(tipreq);
            }
            else
            {
                UIopts.DisplayLines = this.GetTipDisplayLines(tipreq);
                UIopts.CustomFormParameters = this.GetTipButtonFormParameters(tipreq);
            }


            MsrOperationEventArgs msrEvent = null;
            SingleEventOperationResult results = null;

            // The using block disposes the input operation before the result is examined.
            using (var userInput = this._dev.OpenUserInputOperation(UIopts))
            {
                results = MsrLibHelper.RunSingleEventOperation(userInput, tipreq.CancellationToken, tipreq.Timeout, this.Logger);
                msrEvent = results.Event;
            }

            // No event is treated as done with a zero tip, not as an error, unless the prompt timed out.
            if (msrEvent == null && !results.Timeout)
            {
                return TipPromptState.Done;
            }

            // Past this check msrEvent is always non-null, since a null event without a timeout
            // has already returned Done.
            if (results.Timeout)
            {
                return TipPromptState.Timeout;
            }

            // Null input data passes null to the mapping hook.
            TipPrompt choice = this.MapTipInputToTipPrompt(msrEvent.InputData?.GetSecuredString());
            switch (choice)
            {
                case TipPrompt.Value1:
                    // Value1, Value2 and Value3 must hold values whenever the form can return
                    // them, since .Value on an empty Nullable throws InvalidOperationException.
                    tipAmount = this.GetTipAmount(tipreq.BaseAmount, tipreq.Value1.Value, tipreq.PercentTip);
                    return TipPromptState.Done;
                case TipPrompt.Value2:
                    tipAmount = this.GetTipAmount(tipreq.BaseAmount, tipreq.Value2.Value, tipreq.PercentTip);
                    return TipPromptState.Done;
                case TipPrompt.Value3:
                    tipAmount = this.GetTipAmount(tipreq.BaseAmount, tipreq.Value3.Value, tipreq.PercentTip);
                    return TipPromptState.Done;
                case TipPrompt.Other:
                    return TipPromptState.Other;
                default:
                    tipAmount = 0.00M;
                    return TipPromptState.Done;
            }
        }

        /// <summary>
        /// Reads a typed tip amount in currency format. It returns Timeout when the run timed out,
        /// PresetValues when the device reports a Timeout result, and Done otherwise, with a zero
        /// tip for a missing event, unparsable input or any other result.
        /// </summary>
        protected override TipPromptState GetTipOtherAmount(PromptForTipRequest tipreq, out decimal tipAmount)
        {
            tipAmount = 0.00M;

            //enter amount of tip in dollars
            UserInputOptions UIopts = new UserInputOptions();
            UIopts.Prompt = UserInputPrompt.Custom;
            UIopts.CustomPrompt = this.TipOtherAmountPrompt;
            UIopts.Mode = UserInputMode.Numeric;
            UIopts.Format = UserInputFormat.Currency;

            MsrOperationEventArgs msrEvent = null;
            SingleEventOperationResult results = null;

            using (var userInput = this._dev.OpenUserInputOperation(UIopts))
            {
                results = MsrLibHelper.RunSingleEventOperation(userInput, tipreq.CancellationToken, tipreq.Timeout, this.Logger);
                msrEvent = results.Event;
            }

            if (msrEvent == null && !results.Timeout)
            {
                return TipPromptState.Done;
            }

            if (results.Timeout)
            {
                return TipPromptState.Timeout;
            }

            // results.Timeout is the run's own limit, while MsrOperationResult.Timeout is a result
            // the device reports, and it leads back to PresetValues instead of Timeout.
            switch (msrEvent.Result)
            {
                case MsrOperationResult.Timeout:
                    return TipPromptState.PresetValues;
                case MsrOperationResult.Success:
                    // decimal.TryParse uses the current culture, and null or empty input fails and
                    // gives a zero tip; if GetValue(2) returns 100, an input of "1250" becomes
                    // 12.50.
                    if (decimal.TryParse(msrEvent.InputData?.GetSecuredString(), out tipAmount))
                    {
                        tipAmount = tipAmount / CurrencySupport.GetValue(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits); //tipAmount is in cents (divide by 100 to get dollars) 
                    }
                    else
                    {
                        tipAmount = 0.00M;
                    }
                    return TipPromptState.Done;
                default:
                    tipAmount = 0.00M;
                    return TipPromptState.Done;
            }
        }
        #endregion

        #region Constructors

        public MsrLibPoiDriver(IMsrDeviceInstance dev)
            : base()
        {
            this._dev = dev;
        }

        /// <summary>
        /// The logger is fetched from the device on every access, so it needs a non-null device.
        /// </summary>
        public override MsrLib.Logging.IMsrLogger Logger
        {
            get { return this._dev.GetLogger(); }
        }
        #endregion

        #region Utility Functions

        /// <summary>
        /// All three fields are set on the given response and the same object is returned, so
        /// callers can return the call directly.
        /// </summary>
        private static T SetDecisionErrorMessage<T>(T rsp, string decisionCode, string errorCode, string errorMessage) where T : ResponseBase
        {
            rsp.Decision = decisionCode;
            rsp.ErrorCode = errorCode;
            rsp.Message = errorMessage;
            return rsp;
        }

        /// <summary>
        /// Looks up and returns the matching response MessageDecision for the specified MsrOperationResult.
        /// </summary>
        /// <param name="e"> The MSR operation results </param>
        /// <param name="rsp"> The base response object to set the decision code/error and message </param>
        /// <returns> Returns the response MessageDecision based on the http://developer.payconex.net/terminal-api/MessageCodes </returns>
        public static T OperationFailed<T>(T rsp, MsrOperationEventArgs e) where T : ResponseBase
        {
            // A null Result becomes the enum's default value and goes through the same switch, and
            // the message falls back to the result's name when the event carries none.
            var result = e.Result.GetValueOrDefault();
            var errorMessage = e.ErrorMessage ?? result.ToString();
            // Several results share a code: ICC_Failure and ICC_HostUnavail give 3121,
            // IO_DeviceError and NoTerms give 3128, and InvalidAcctName and TransNotPermitted give
            // 3127 with different decisions; unlisted results, Success among them, fall to E and
            // 3135.
            switch (result)
            {
                case MsrOperationResult.UserCancel:
                    return SetDecisionErrorMessage(rsp, "E", "3137", errorMessage);
                case MsrOperationResult.Decline:
                    return SetDecisionErrorMessage(rsp, "R", "3124", errorMessage);
                case MsrOperationResult.DeviceLocked:
                    return SetDecisionErrorMessage(rsp, "E", "3129", errorMessage);
                case MsrOperationResult.Denied:
                    return SetDecisionErrorMessage(rsp, "R", "3125", errorMessage);
                case MsrOperationResult.ForceInit:
                    return SetDecisionErrorMessage(rsp, "R", "3134", errorMessage);
                case MsrOperationResult.ForeignTransName:
                    return SetDecisionErrorMessage(rsp, "R", "3126", errorMessage);
                case MsrOperationResult.InvalidAcctName:
                    return SetDecisionErrorMessage(rsp, "R", "3127", errorMessage);
                case MsrOperationResult.InvalidSig:
                    return SetDecisionErrorMessage(rsp, "E", "3141", errorMessage);
                case MsrOperationResult.ICC_Failure:
                case MsrOperationResult.ICC_HostUnavail:
                    return SetDecisionErrorMessage(rsp, "E", "3121", errorMessage);
                case MsrOperationResult.IO_DeviceError:
                    return SetDecisionErrorMessage(rsp, "E", "3128", errorMessage);
                case MsrOperationResult.ManualInput:
                    return SetDecisionErrorMessage(rsp, "E", "3130", errorMessage);
                case MsrOperationResult.Online:
                    return SetDecisionErrorMessage(rsp, "R", "3138", errorMessage);
                case MsrOperationResult.Pick_Card:
                    return SetDecisionErrorMessage(rsp, "F", "3131", errorMessage);
                case MsrOperationResult.ServiceNotAllowed:
                    return SetDecisionErrorMessage(rsp, "E", "3143", errorMessage);
                case MsrOperationResult.SigCapNotSupported:
                    return SetDecisionErrorMessage(rsp, "E", "3145", errorMessage);
                case MsrOperationResult.TermsNotSupported:
                    return SetDecisionErrorMessage(rsp, "E", "3146", errorMessage);
                case MsrOperationResult.TerminateChip:
                case MsrOperationResult.AbortChip:
                    return SetDecisionErrorMessage(rsp, "E", "3132", errorMessage);
                case MsrOperationResult.TransNotPermitted:
                    return SetDecisionErrorMessage(rsp, "E", "3127", errorMessage);
                case MsrOperationResult.Timeout:
                    return SetDecisionErrorMessage(rsp, "E", "3133", errorMessage);
                case MsrOperationResult.NoTerms:
                    return SetDecisionErrorMessage(rsp, "E", "3128", errorMessage);
                default:
                    return SetDecisionErrorMessage(rsp, "E", "3135", errorMessage);
            }
        }
        #endregion

        #region Form Entry

        /// <summary>
        /// Executes a specified form and returns the results.
        /// </summary>
        /// <param name="req">The formEntry request.</param>
        /// <returns>The response data if successful; the error response otherwise.</returns>
        public override ResponseBase FormEntry(FormEntryRequest req)
        {
            // Support is checked before the device, so a driver without form entry answers not
            // supported even when no device is attached.
            if (!this.SupportsFormEntry)
            {
                return NotSupported(req);
            }

            var dev = this._dev;
            if (dev == null)
            {
                return NoDevice(req);
            }

            // A null from the hook means this driver cannot build the requested form, and that is
            // also answered as not supported.
            var options = this.CreateUserInputOptions(req);
            if (options == null)
            {
                return NotSupported(req);
            }

            MsrOperationEventArgs msrEvent = null;
            SingleEventOperationResult results = null;

            using (var userInput = dev.OpenUserInputOperation(options))
            {
                results = MsrLibHelper.RunSingleEventOperation(userInput, req.CancellationToken, GetTimeout(req), Logger);
                msrEvent = results.Event;
            }

            // The run's own timeout is checked first and reported as F and 3128, unlike a
            // device-reported Timeout result, which OperationFailed maps to E and 3133.
            if (results.Timeout)
            {
                return req.CreateErrorResponse("F", "3128", ResourceStrings.ResourceStrings.Timeout);
            }

            // A missing event without a run timeout gives F and 3121.
            if (msrEvent == null)
            {
                return req.CreateErrorResponse("F", "3121", ResourceStrings.ResourceStrings.No_Response);
            }

            // Only Success builds an accepted response; every other result goes to OperationFailed
            // below.
            switch (msrEvent.Result)
            {
                case MsrOperationResult.Success:
                    {
                        var response = req.CreateAcceptResponse();
                        response.data = msrEvent.InputData?.GetSecuredString();
                        // Multi-field forms add one entry per key, keeping a null value when a
                        // field's data is null.
                        if (msrEvent.MultipleInputData != null)
                        {
                            response.multidata.AddRange(msrEvent.MultipleInputData.Select(data => new FormMultidataEntry(data.Key, data.Value?.GetSecuredString())));
                        }
                        if (msrEvent.SigCapData != null)
                        {
                            // The captured signature is serialized into the format the request
                            // asked for.
                            SerializedSignatureData sigData = SerializedSignatureData.Create(msrEvent.SigCapData, req.sigFormat);
                            response.sigFormat = sigData.Format;
                            response.signature = sigData.Data;
                        }
                        return response;
                    }
            }

            return OperationFailed<FormEntryResponse>(req.CreateErrorResponseObject(), msrEvent);
        }

        /// <inheritdoc cref="PoiDriver.SupportsForcedCardSwipe"/>
        public virtual bool SupportsForcedCardSwipe
        {
            // With the default false, GetPaymentOptions never forces a swipe for a gift card that
            // arrives without an entry mode.
            get
            {
                return false;
            }
        }

        
        /// <inheritdoc cref="PoiDriver.SupportsFormEntry"/>
        public virtual bool SupportsFormEntry
        {
            // With the default false, FormEntry answers not supported; a subclass must override
            // this and CreateUserInputOptions(FormEntryRequest) to offer forms.
            get
            {
                return false;
            }
        }

        /// <inheritdoc cref="PoiDriver.SupportsTermsAndConditions"/>
        public virtual bool SupportsTermsAndConditions
        {
            // With the default false, ShowTerms answers not supported; a subclass must override
            // this and CreateUserInputOptions(ShowTermsRequest).
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the user input options for the MSR display given the FormEntryRequest
        /// </summary>
        /// <param name="req">The request with the desired form entry display parameters</param>
        /// <returns>The user input options for the MSR library, or null if the operation is unsupported</returns>
        protected virtual UserInputOptions CreateUserInputOptions(FormEntryRequest req)
        {
            return null;
        }

        /// <summary>
        /// Creates the user input options for the terms and conditions given a ShowTermsRequest
        /// </summary>
        /// <param name="req">The request with the desired terms and conditions display parameters</param>
        /// <returns>The user input options for the MSR library, or null if showing terms is unsupported</returns>
        protected virtual UserInputOptions CreateUserInputOptions(ShowTermsRequest req)
        {
            return null;
        }

        public override FormEntryResponse DisplayMessage(TransactionStatus message, int timeout, System.Threading.CancellationToken cancelToken)
        {
            return null;
        }

        public override FormEntryResponse FormEntry_AchAcceptance(string terms, int timeout, System.Threading.CancellationToken cancelToken)
        {
            return null;
        }

        public override FormEntryResponse GetNumericInput(String promptId, int minLength, int maxLength, int timeout, System.Threading.CancellationToken cancelToken)
        {
            return null;
        }

        /// <summary>
        /// Instead of null, this returns a response with decision "A" and no data, so by default no
        /// security code is collected.
        /// </summary>
        public override FormEntryResponse GetCardSecurityCode(string promptId, int minLength, int maxLength, int timeout, System.Threading.CancellationToken cancelToken)
        {
            return new FormEntryResponse() 
            {
                data = null,
                Decision = "A",
            };
        }

        public override FormEntryResponse FormEntry_AchSignature(string terms, string returnFee, string returnNote, int timeout, System.Threading.CancellationToken cancelToken)
        {
            return null;
        }
        #endregion

        #region LineDisplay

        /// <summary>
        /// Line display is always answered as not supported by this driver.
        /// </summary>
        public override ResponseBase LineDisplay(LineDisplayRequest req)
        {
            return NotSupported(req);
        }

        #endregion

        #region DevInfo

        /// <summary>
        /// Builds one list of device details: each property key with class "prop", then each
        /// attribute turned into a DevInfoAttribute by DevInfoAttribute.Convert, with attributes
        /// fetched for the current UI culture.
        /// </summary>
        public override ResponseBase DevInfo(DevInfoRequest req)
        {
            var device = this._dev;
            if (device == null)
            {
                return NoDevice(req);
            }

            DevInfoResponse rsp = req.CreateAcceptResponse();
            MsrLib.MsrDeviceProperties properties = device.Properties;
            MsrDeviceAttribute[] attributes = device.GetDeviceAttributes(CultureInfo.CurrentUICulture);
            // The capacity is the combined count, so the list does not grow while it is filled.
            List<DevInfoAttribute> list = new List<DevInfoAttribute>(properties.Count + attributes.Length);
            // Cast<string> enumerates the property keys, and each value is looked up by its key.
            list.AddRange(properties.Cast<string>().Select(key => new DevInfoAttribute()
            {
                detailClass = "prop",
                key = key,
                value = properties[key]
            }));
            list.AddRange(attributes.Select(DevInfoAttribute.Convert));
            rsp.attributes = list.ToArray();
            return rsp;
        }

        #endregion

        #region SigCap

        /// <summary>
        /// Executes the device's signature capture function, returning any signature data found.
        /// </summary>
        /// <param name="req">The signature capture request.</param>
        /// <returns>The captured signature data on success; an error response otherwise.</returns>
        public override ResponseBase SigCap(SigCapRequest req)
        {
            var dev = this._dev;
            if (dev == null)
            {
                return NoDevice(req);
            }

            // A device without the SigCap feature is answered as not supported before any
            // operation opens.
            if (!dev.IsFeatureSupported(MsrDeviceFeature.SigCap))
            {
                return NotSupported(req);
            }

            SigCapOptions options = new SigCapOptions();
            // Only the prompt is carried over from the request.
            options.Prompt = req.prompt;

            MsrOperationEventArgs msrEvent = null;
            SingleEventOperationResult results = null;

            using (var sigCapOperation = dev.OpenSigCapOperation(options))
            {
                results = MsrLibHelper.RunSingleEventOperation(sigCapOperation, req.CancellationToken, GetTimeout(req), Logger);
                msrEvent = results.Event;
            }

            if (results.Timeout)
            {
                return req.CreateErrorResponse("F", "3128", ResourceStrings.ResourceStrings.Timeout);
            }

            if (msrEvent == null)
            {
                return req.CreateErrorResponse("F", "3121", ResourceStrings.ResourceStrings.No_Response);
            }

            switch (msrEvent.Result)
            {
                // The when clause sends a Success that carries no signature to OperationFailed,
                // where Success is unlisted and maps to E and 3135.
                case MsrOperationResult.Success when msrEvent.SigCapData != null:
                    {
                        SigCapResponse response = req.CreateAcceptResponse();
                        SerializedSignatureData sigData = SerializedSignatureData.Create(msrEvent.SigCapData, req.sigFormat);
                        response.sigFormat = sigData.Format;
                        response.signature = sigData.Data;
                        return response;
                    }
            }

            return OperationFailed<SigCapResponse>(req.CreateErrorResponseObject(), msrEvent);
        }
        #endregion

        #region ResetDevice

        /// <summary>
        /// Performs a device reset.
        /// </summary>
        /// <param name="req">The reset device request.</param>
        /// <returns>A response indicating accepted on success; an error response otherwise.</returns>
        public override ResponseBase ResetDevice(ResetDeviceRequest req)
        {
            var dev = this._dev;
            if (dev == null)
            {
                return NoDevice(req);
            }

            // The accepted response is built before Reboot and returned once Reboot returns; an
            // exception from Reboot propagates instead.
            ResetDeviceResponse resp = req.CreateAcceptResponse();
            dev.Reboot();
            return resp;
        }
        #endregion

        #region ShowTerms

        /// <summary>
        /// Shows the specified terms and conditions on the device and allows the customer to respond with the device's
        /// supported terms-acceptance mechanism.
        /// </summary>
        /// <param name="req">The show terms request.</param>
        /// <returns>The acceptance decision on success; an error response otherwise.</returns>
        public override ResponseBase ShowTerms(ShowTermsRequest req)
        {
            // Checks run in the same order as FormEntry: support, then the device, then the
            // options hook.
            if (!this.SupportsTermsAndConditions)
            {
                return NotSupported(req);
            }

            var dev = this._dev;
            if (dev == null)
            {
                return NoDevice(req);
            }

            var options = this.CreateUserInputOptions(req);
            if (options == null)
            {
                return NotSupported(req);
            }

            MsrOperationEventArgs msrEvent = null;
            SingleEventOperationResult results = null;

            using (var userInput = dev.OpenUserInputOperation(options))
            {
                results = MsrLibHelper.RunSingleEventOperation(userInput, req.CancellationToken, GetTimeout(req), Logger);
                msrEvent = results.Event;
            }

            if (results.Timeout)
            {
                return req.CreateErrorResponse("F", "3128", ResourceStrings.ResourceStrings.Timeout);
            }

            if (msrEvent == null)
            {
                return req.CreateErrorResponse("F", "3121", ResourceStrings.ResourceStrings.No_Response);
            }

            switch (msrEvent.Result)
            {
                case MsrOperationResult.Success:
                    {
                        var response = req.CreateAcceptResponse();
                        // This branch runs only on Success, so termsAccepted is always true here;
                        // a refusal or cancel comes back as an error response from OperationFailed
                        // rather than as termsAccepted false.
                        response.termsAccepted = msrEvent.Result == MsrOperationResult.Success;
                        if (msrEvent.SigCapData != null)
                        {
                            SerializedSignatureData sigData = SerializedSignatureData.Create(msrEvent.SigCapData, req.sigFormat);
                            response.sigFormat = sigData.Format;
                            response.signature = sigData.Data;
                        }
                        return response;
                    }
            }

            return OperationFailed<ShowTermsResponse>(req.CreateErrorResponseObject(), msrEvent);
        }
        #endregion



        /// <inheritdoc cref="PoiDriver.GetPaymentOptions(TransactionRequest, bool, SynolixLane)"/>
        public override MsrLib.PaymentOptions GetPaymentOptions(TransactionRequest req, bool clearLines, SynolixLane lane)
        {
            // Builds the device's payment options from a transaction request: amount and mode,
            // cashback, display setup and forced entry mode.
            MsrLib.PaymentOptions payment = new MsrLib.PaymentOptions();
            // General stuff. The drivers send the tender amount to the device.
            payment.Amount = payment.TenderAmount = req.TransactionAmount;
            // Each transaction type maps to one payment mode, and an unknown type throws with the
            // type named in the message.
            switch (req.TransactionType)
            {
                case TransactionType.Purchase:
                    // An auth-only purchase of zero runs as an AVS check. Any other purchase runs
                    // as a purchase (the mode the drivers take).
                    payment.PaymentMode = req.TransactionMode == TransactionMode.AuthOnly && req.TransactionAmount == 0.00M ? PaymentMode.AVS : PaymentMode.Purchase;
                    break;
                case TransactionType.Cashout:
                case TransactionType.NoShow:
                case TransactionType.DelayedCharges:
                    payment.PaymentMode = PaymentMode.Purchase;
                    break;
                case TransactionType.Return:
                case TransactionType.Activate:
                case TransactionType.Reload:
                case TransactionType.Issue:
                case TransactionType.Payment:
                    payment.PaymentMode = PaymentMode.Credit;
                    break;
                case TransactionType.Inquiry:
                case TransactionType.Deactivate:
                case TransactionType.Support:
                    payment.PaymentMode = PaymentMode.Generic;
                    break;
                default:
                    throw new Exception("Don't know how to handle transaction type " + req.TransactionType);
            }
            payment.CashbackAmount = req.CashBackAmount;
            // Cashback stays enabled only when the request prompts for it or carries an amount;
            // e.g. PromptForCashback false with CashBackAmount null gives DisableCashback true.
            payment.DisableCashback = !(req.PromptForCashback || req.CashBackAmount != null);
            // Disable cashback for verbal auth!
            if (!string.IsNullOrWhiteSpace(req.VerbalAuthCode) && req.PromptForCashback)
            {
                // A verbal auth code with a preset CashBackAmount but no prompt leaves cashback
                // enabled, because the check also needs PromptForCashback.
                payment.DisableCashback = true;
                Logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, ResourceStrings.ResourceStrings.Cashback_Prompt_Disabled_With_Verbal_Authorization);
            }
            payment.EnableCardReadEvent = true;
            // When clearLines is false, the device is told not to clear lines at start and gets no
            // display lines; otherwise SetupPaymentDisplayParameters sets them.
            if (!clearLines)
            {
                payment.ClearLinesOnStart = false;
                payment.DisplayLines = null;
            }
            else
            {
                SetupPaymentDisplayParameters(req, payment, lane);
            }

            // Set the entry method if it's here to avoid the First Data 33102 error.
            payment.ForcedEntryMode = req.EntryMode;

            // ForcedEntryMode was copied just above, so setting req.EntryMode here changes only
            // the request and not this payment; the gift card check ignores case through ToLower.
            if (req.CardType?.ToLower() == "gc")
            {
                req.EntryMode = "swiped";
            }

            // A gift card whose request has no entry mode is forced to a swipe only when the
            // driver supports forced swipes.
            if (string.IsNullOrEmpty(payment.ForcedEntryMode) && this.SupportsForcedCardSwipe == true)
            {
                if (req.CardType?.ToLower() == "gc")
                {
                    payment.ForcedEntryMode = "swiped";
                }
            }

            return payment;
        }

        /// <summary>
        /// Sends the merchant ID and then the terminal ID as device ioctls, so the device must be
        /// non-null.
        /// </summary>
        public override void SetMerchantAndTerminalIds(string merchantId, string terminalId)
        {
            this._dev.Ioctl(IOCTL_DEVICE_SET_MERCHANT_ID, merchantId);
            this._dev.Ioctl(IOCTL_DEVICE_SET_TERMINAL_ID, terminalId);
        }
    }
}
