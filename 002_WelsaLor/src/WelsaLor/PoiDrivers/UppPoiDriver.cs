/*
 * Adapts the shared UPP/RBA point-of-interaction driver to the UPP device. It overrides base hooks
 * to drive device screens: status messages, ACH terms and signature capture, DCC choice forms,
 * terms acceptance and donation prompts. Each screen is built as a form request carrying a form
 * id, the caller's timeout and cancellation token, and placeholders that fill named fields or show
 * and hide buttons. The request goes through the inherited FormEntry or SigCap calls, and the
 * reply is mapped to a result or a donation state. Donation forms also get payment summary
 * placeholders, built as label/value pairs and padded out to five slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MsrLib;
using MsrLib.Rba;
using WelsaLor;
using WelsaLor.ReceiptData;
using WelsaLor.TransFlow;
using WelsaLor.Util;
using WelsaLor.Utilities;


namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// UPP implementation of the POI driver
    /// </summary>
    internal class UppPoiDriver : SharedUppRbaPoiDriver
    {
        #region Nested Classes

        /// <summary>
        /// Prompt identifiers used in form text overrides. CreateUserInputOptions uses
        /// BUTTON_DECLINE for the btn4 label.
        /// </summary>
        private const int BUTTON_ACCEPT = 101;
        private const int BUTTON_DECLINE = 106;
        #endregion
        /// <summary>
        /// Tells whether the label based forms be used by the upp POI Driver
        /// </summary>
        protected override bool HasLabelBasedForms
        {
            // Returning true tells the shared base driver that this device's forms take
            // label-based placeholders.
            get { return true; }
        }
        /// <summary>
        /// Indicates whether the POI supports the functionality that depends on Forced Card Swipe.
        /// </summary>
        public override bool SupportsForcedCardSwipe
        {
            // Advertises forced card swipe support to callers that check it before using that
            // feature.
            get { return true; }
        }

        /// <summary>
        /// Indicates whether the POI supports donation prompts.
        /// </summary>
        public override bool SupportsDonation
        {
            // Advertises donation support, so the donation prompt overrides below can be reached.
            get { return true; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UppPoiDriver"/> class.
        /// </summary>
        /// <param name="dev">The MSR device connection to use for communication.</param>
        public UppPoiDriver(IMsrDeviceInstance dev) : base(dev)
        {
        }

        #region Implementation of abstract methods

        /// <summary>
        /// Tells whether the Store and Forward Mode will need the STB Hack.  The UPP is not typically manually operated and as
        /// such does not require the STB Hack.
        /// </summary>
        public override bool StbHackNeeded()
        {
            return false;
        }

        /// <summary>
        /// Creates DCC prompt options with correct labels
        /// </summary>
        /// <returns></returns>
        /// <param name="req"></param>
        protected override UserInputOptions GetDccPromptOptions(DccPromptRequest req)
        {
            // To calculate margin type
            string marginType = DccMarginTypeHandler.GetMarginType(string.IsNullOrEmpty(req.MerchantLocalCurrencyAlpha) ? "GBP" : req.MerchantLocalCurrencyAlpha, req.RateResponseData.foreignCurrencyAlpha);
            // The margin type comes from the merchant currency and the foreign currency, with
            // "GBP" used when the merchant currency is null or empty. Only the "2" result is
            // written back onto the rate response and selects the alternate pair of forms.
            if (marginType == "2")
            {
                req.RateResponseData.marginType = marginType;
                // The form is chosen by prompt style: lodging requests get the A-series form, and
                // every other style gets the R-series form.
                return GetDccPromptOptionsWithLabels(req, req.PromptStyle == DccPromptStyle.Lodging ? "DCC_A2.K3Z" : "DCC_R3.K3Z");
            }
            else
                return GetDccPromptOptionsWithLabels(req, req.PromptStyle == DccPromptStyle.Lodging ? "DCC_A1.K3Z" : "DCC_R2.K3Z");
        }

        /// <summary>
        /// Control code passed to the device Ioctl by FileExists. The reply is interpreted there.
        /// </summary>
        const int IOCTL_UPP_READ_FIND_FILE = 0x01810035;

        /// <summary>
        /// Asks the device for the file; a reply starting with '0' means found, an empty reply
        /// means not found.
        /// </summary>
        protected override bool FileExists(string fileName)
        {
            // The reply is expected as an object array. Any other reply type makes the as-cast
            // yield null, which then reads as not found.
            var reply = _dev.Ioctl(IOCTL_UPP_READ_FIND_FILE, fileName) as object[];
            if (reply == null || reply.Length == 0)
                return false;
            // Only the first element is checked. It is unboxed as a char and compared with '0'.
            return (char)reply[0] == '0';
        }

        /// <summary>
        /// Reuses the base terms form options. It only supplies a btn4 text override when the base
        /// left no custom parameters, so any parameters the base already set are kept unchanged.
        /// </summary>
        protected override UserInputOptions CreateUserInputOptions(ShowTermsRequest req)
        {
            UserInputOptions result = base.CreateUserInputOptions(req);
            if (result.CustomFormParameters == null)
            {
                result.CustomFormParameters = new FormParameter[]
                                              {
                                                  new FormTextOverride("btn4", BUTTON_DECLINE, true)
                                              };
            }
            return result;
        }

        protected override FormParameter GetImageSourceOverride(string imageId, string imageFileName)
        {
            // Wraps the image id and file name in a placeholder that swaps the image source on the
            // form.
            return new FormImageSourceOverride(imageId, imageFileName);
        }
        #region PromptForDonation Support
        /// <summary>
        /// Displays a message for the specified TransactionStatus
        /// </summary>
        /// <param name="message">Message to be displayed. </param>
        /// <param name="cancelToken">A token that may be used to check if the request has been cancelled. </param>
        /// <param name="timeout">Timeout for the view</param>
        /// <returns></returns>
        public override FormEntryResponse DisplayMessage(TransactionStatus message, int timeout, CancellationToken cancelToken)
        {
            // Shows a single-line message form. The status is turned into PROMPTLINE1 text by
            // GetDisplayString.
            FormEntryRequest request = new FormEntryRequest();
            request.formId = "MSG.K3Z";
            request.timeout = timeout;
            request.CancellationToken = cancelToken;
            request.placeholders = new FormPlaceholder[]
            {
                new FormPlaceholder(){id = "PROMPTLINE1",value = GetDisplayString(message)}
            };
            // FormEntry's result is pattern-matched, so a reply of any other type, or none, comes
            // back as null instead of throwing.
            if (FormEntry(request) is FormEntryResponse response)
            {
                return response;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a status to PROMPTLINE1 text. Timeout sends literal text. Approved, Declined and
        /// Processing send device prompt references. Processing and any status not listed share the
        /// same prompt.
        /// </summary>
        private string GetDisplayString(TransactionStatus status)
        {
            switch (status)
            {
                case TransactionStatus.Approved:
                    return "<?ivPROMPT21?>";
                case TransactionStatus.Declined:
                    return "<?ivPROMPT22?>";
                case TransactionStatus.Timeout:
                    return "Timeout";
                case TransactionStatus.Processing:
                default:
                    return "<?ivPROMPT11?>";
            }
        }
        #endregion

        #region Telecheck Support
        /// <summary>
        /// Show telecheck terms window to customer
        /// </summary>
        /// <param name="terms">Telecheck terms</param>
        /// <param name="cancelToken">Cancellation token</param>
        /// <param name="timeout">The timeout</param>
        /// <returns></returns>
        public override FormEntryResponse FormEntry_AchAcceptance(string terms, int timeout, CancellationToken cancelToken)
        {
            // Shows the ACH terms with the default button layout and no fee or note, and returns
            // the form's reply directly.
            return ShowAchTerms(terms, timeout, cancelToken);
        }
        //function to pass total and note to show to customer.
        public override FormEntryResponse FormEntry_AchSignature(string terms, string returnFee, string returnNote, int timeout, CancellationToken cancelToken)
        {
          
            // The terms screen is shown first, in next-only mode with the fee and note, before the
            // signature form is opened. Its reply is not used, so the signature form opens
            // regardless of how the terms screen ended.
            ShowAchTerms(terms, timeout, cancelToken, returnFee, returnNote,true);
            SigCapRequest request = new SigCapRequest();
            request.formId = "TELECHKSIGN.K3Z";
            request.timeout = timeout;
            request.CancellationToken = cancelToken;
            // A SigCapResponse is returned through the FormEntryResponse return type. Any other
            // reply gives null.
            if (SigCap(request) is SigCapResponse response)
            {
                return response;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the ACH terms form. nextButtonOnly swaps the button layout: when it is true only
        /// btn5 is shown, and otherwise btn1 and btn4 are shown and btn5 is hidden. Empty fee or
        /// note values are sent as a single space, so those fields are filled with a blank.
        /// </summary>
        private FormEntryResponse ShowAchTerms(string terms, int timeout, CancellationToken cancelToken, string returnFee = "", string returnNote = "", bool nextButtonOnly = false)
        {
            FormEntryRequest request = new FormEntryRequest();
            request.formId = "TELECHK.K3Z";
            request.timeout = timeout;
            request.CancellationToken = cancelToken;
            request.placeholders = new FormPlaceholder[]
            {
                new FormPlaceholder(){id = "DISCLAIMER",value = terms},
                new FormPlaceholder(){id = "btn5",value = "<?ivPROMPT194?>",buttonState = nextButtonOnly ? ButtonState.show : ButtonState.none},
                new FormPlaceholder(){id = "btn1",buttonState =nextButtonOnly ? ButtonState.none : ButtonState.show},
                new FormPlaceholder(){id = "btn4",value = "<?ivPROMPT106?>",buttonState =nextButtonOnly ? ButtonState.none : ButtonState.show},
                new FormPlaceholder(){id = "PROMPTLINE1",value =string.IsNullOrEmpty(returnFee) ? " " : "<?ivPROMPT125?>"},
                new FormPlaceholder(){id = "CHKFEE",value = string.IsNullOrEmpty(returnFee) ? " " : returnFee},
                new FormPlaceholder(){id = "CHKMSG",value = string.IsNullOrEmpty(returnNote) ? " " : returnNote}
            };

            // Same null-on-other-reply pattern as DisplayMessage.
            if (FormEntry(request) is FormEntryResponse response)
            {
                return response;
            }
            else
            {
                return null;
            }
        }
        #endregion

        #region Donation Prompt
        /// <summary>
        /// Gets the donation amount by asking the Donation prompt via. Preset mode
        /// </summary>
        /// <param name="donationreq"></param>
        /// <param name="donationAmount"></param>
        /// <param name="tranreq"></param>
        /// <param name="lane"></param>
        /// <returns></returns>
        protected override PoiDriver.DonationPromptState GetDonationPresetAmount(PromptForDonationRequest donationreq
            , out decimal donationAmount, TransactionRequest tranreq, SynolixLane lane)
        {
            // The out parameter is set to zero first, so every return path, including Timeout,
            // leaves a defined amount.
            donationAmount = 0.00M;
            FormEntryRequest request = new FormEntryRequest();
            // The preset form gets the button labels and visibility from
            // PresetGetDonationPlaceHolders, followed by the payment summary pairs.
            request.formId = DonationPromptCustomForm;
            request.timeout = donationreq.Timeout;
            request.CancellationToken = donationreq.CancellationToken;
            request.placeholders =
                (FormPlaceholder[])PresetGetDonationPlaceHolders(donationreq, tranreq, lane);
            if (FormEntry(request) is FormEntryResponse response)
            {
                // The error codes are checked before the decision. The skip code ends with Done
                // and zero, while the cancel/timeout codes return Timeout.
                if (response.ErrorCode == "3133")//skip
                {
                    donationAmount = 0.00M;
                    return PoiDriver.DonationPromptState.Done;
                }
                else if (response.ErrorCode == "3030" || response.ErrorCode == "3128")//cancel/timeout
                {
                    return PoiDriver.DonationPromptState.Timeout;
                }
                else if (response.Decision == "A")
                {
                    // Only an "A" decision reads the selection. For example, data "2" maps to
                    // Value2, and the amount becomes donationreq.Value2.Value. Data "O" hands off
                    // to the other-amount prompt, which sets the amount and state itself.
                    switch (PresetMapDonationInputToDonationPrompt(response.data))
                    {
                        case DonationPrompt.Value1:
                            donationAmount = donationreq.Value1.Value;
                            return PoiDriver.DonationPromptState.Done;
                        case DonationPrompt.Value2:
                            donationAmount = donationreq.Value2.Value;
                            return PoiDriver.DonationPromptState.Done;
                        case DonationPrompt.Value3:
                            donationAmount = donationreq.Value3.Value;
                            return PoiDriver.DonationPromptState.Done;
                        case DonationPrompt.Other:
                            return GetDonationOtherAmount(donationreq, out donationAmount);
                        case DonationPrompt.Cancel:
                            donationAmount = 0.00M;
                            return PoiDriver.DonationPromptState.Done;
                        default:
                            donationAmount = 0.00M;
                            return PoiDriver.DonationPromptState.Done;
                    }
                }
                else
                {
                    // Any decision other than "A" is treated as no donation, not as a timeout.
                    donationAmount = 0.00M;
                    return PoiDriver.DonationPromptState.Done;
                }
            }
            else
            {
                // A missing or unexpected reply also ends with Done and a zero amount.
                return PoiDriver.DonationPromptState.Done;
            }
        }


        /// <summary>
        /// Gets the donation amount by asking the customer to enter a custom amount
        /// </summary>
        /// <param name="donationreq"></param>
        /// <param name="donationAmount"></param>
        /// <returns></returns>
        protected override PoiDriver.DonationPromptState GetDonationOtherAmount(PromptForDonationRequest donationreq
            , out decimal donationAmount)
        {
            // Marks the request as the other method before prompting. This changes the caller's
            // request object, which stays changed after this method returns.
            donationAmount = 0.00M;
            donationreq.PromptMethod = DonationPromptMethod.other;
            FormEntryRequest request = new FormEntryRequest();
            // Uses the generic numeric entry form with a custom prompt id and currency formatting,
            // not a K3Z form.
            request.formId = "numeric";
            request.timeout = donationreq.Timeout;
            request.promptId = DonationOtherAmountPrompt;
            request.formatType = FormFormatType.currency;
            request.promptType = FormPromptType.custom;
            request.CancellationToken = donationreq.CancellationToken;
            if (FormEntry(request) is FormEntryResponse response)
            {
                if (response.ErrorCode == "3133")//skip
                {
                    // Unlike the preset and fixed prompts, skip here returns PresetValues instead
                    // of Done. The amount stays zero.
                    return PoiDriver.DonationPromptState.PresetValues;
                }
                else if (response.ErrorCode == "3030" || response.ErrorCode == "3128")//cancel/timeout
                {
                    return PoiDriver.DonationPromptState.Timeout;
                }
                else if (response.Decision == "A")
                {
                    // The device returns the amount as digits without a separator. The parsed
                    // number is divided by a factor that CurrencySupport derives from the current
                    // culture's currency decimal digits. If that factor is 100, an entry of "250"
                    // becomes 2.50. Unparseable text gives zero.
                    if (decimal.TryParse(response.data, out donationAmount))
                    {
                        donationAmount = donationAmount / CurrencySupport.GetValue(
                            CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits);
                    }
                    else
                    {
                        donationAmount = 0.00M;
                    }
                    return PoiDriver.DonationPromptState.Done;
                }
                else
                {
                    donationAmount = 0.00M;
                    return PoiDriver.DonationPromptState.Done;
                }
            }
            else
            {
                return PoiDriver.DonationPromptState.Done;
            }
        }

        /// <summary>
        /// Gets the donation amount by asking the Donation prompt via. RoundUp or Flat mode
        /// </summary>
        /// <param name="donationreq"></param>
        /// <param name="donationAmount"></param>
        /// <returns></returns>
        protected override PoiDriver.DonationPromptState GetOneFixedAmountDonation(PromptForDonationRequest donationreq
            , out decimal donationAmount, TransactionRequest tranreq, SynolixLane lane)
        {
            // Serves both the roundup and flat methods. The method picks the form and its
            // placeholders, and any other method leaves both unset on the request.
            donationAmount = 0.00M;
            FormEntryRequest request = new FormEntryRequest();
            switch (donationreq.PromptMethod)
            {
                case DonationPromptMethod.roundup:
                    request.formId = DonationRoundUpForm;
                    request.placeholders =
                    (FormPlaceholder[])RoundUpGetDonationPlaceHolders(donationreq, tranreq, lane);
                    break;
                case DonationPromptMethod.flatamount:
                    request.formId = DonationFlatForm;
                    request.placeholders =
                    (FormPlaceholder[])FlatGetDonationPlaceHolders(donationreq, tranreq, lane);
                    break;
            }
            // Timeout and cancellation are applied after the switch, so they are set for either
            // method.
            request.timeout = donationreq.Timeout;
            request.CancellationToken = donationreq.CancellationToken;
            if (FormEntry(request) is FormEntryResponse response)
            {
                if (response.ErrorCode == "3133")//skip
                {
                    donationAmount = 0.00M;
                    return PoiDriver.DonationPromptState.Done;
                }
                else if (response.ErrorCode == "3030" || response.ErrorCode == "3128")//cancel/timeout
                {
                    return PoiDriver.DonationPromptState.Timeout;
                }
                else if (response.Decision == "A")
                {
                    // A reply of "Y" accepts the single fixed amount in Value1. "N", and any other
                    // data, means no donation.
                    switch (FlatMapDonationInputToDonationPrompt(response.data))
                    {
                        case DonationPrompt.Value1:
                            donationAmount = donationreq.Value1.Value;
                            return PoiDriver.DonationPromptState.Done;
                        case DonationPrompt.Cancel:
                            donationAmount = 0.00M;
                            return PoiDriver.DonationPromptState.Done;
                        default:
                            donationAmount = 0.00M;
                            return PoiDriver.DonationPromptState.Done;
                    }
                }
                else
                {
                    donationAmount = 0.00M;
                    return PoiDriver.DonationPromptState.Done;
                }
            }
            else
            {
                return PoiDriver.DonationPromptState.Done;
            }
        }

        /// <summary>
        /// Maps roundup form input: only "Y" selects Value1, and everything else counts as Cancel.
        /// </summary>
        protected virtual MsrLibPoiDriver.DonationPrompt RoundUpMapDonationInputToDonationPrompt(string input)
        {
            switch (input)
            {
                case "Y":
                    return MsrLibPoiDriver.DonationPrompt.Value1;
                case "N":
                    return  MsrLibPoiDriver.DonationPrompt.Cancel;
                default:
                    return  MsrLibPoiDriver.DonationPrompt.Cancel;
            }
        }

        /// <summary>
        /// Flat form input: "Y" selects Value1 and any other input cancels.
        /// GetOneFixedAmountDonation uses this for both the flat and roundup methods.
        /// </summary>
        protected virtual MsrLibPoiDriver.DonationPrompt FlatMapDonationInputToDonationPrompt(string input)
        {
            switch (input)
            {
                case "Y":
                    return MsrLibPoiDriver.DonationPrompt.Value1;
                case "N":
                    return MsrLibPoiDriver.DonationPrompt.Cancel;
                default:
                    return MsrLibPoiDriver.DonationPrompt.Cancel;
            }
        }

        /// <summary>
        /// Preset form input: "1", "2" and "3" pick the matching value, "O" asks for another
        /// amount, and anything else, including null, cancels.
        /// </summary>
        protected virtual MsrLibPoiDriver.DonationPrompt PresetMapDonationInputToDonationPrompt(string input)
        {
            switch (input)
            {
                case "1":
                    return MsrLibPoiDriver.DonationPrompt.Value1;
                case "2":
                    return MsrLibPoiDriver.DonationPrompt.Value2;
                case "3":
                    return MsrLibPoiDriver.DonationPrompt.Value3;
                case "O":
                    return MsrLibPoiDriver.DonationPrompt.Other;
                case "N":
                    return MsrLibPoiDriver.DonationPrompt.Cancel;
                default:
                    return MsrLibPoiDriver.DonationPrompt.Cancel;
            }
        }
        //form id for invoking orbital formentry
        protected virtual string DonationRoundUpForm { get { return "CHARITYR.K3Z"; } }
        /// <summary>
        /// Form shown by GetOneFixedAmountDonation for the flat method. It is virtual so a subclass
        /// can supply another form.
        /// </summary>
        protected virtual string DonationFlatForm { get { return "CHARITYR.K3Z"; } }
        /// <summary>
        /// Form used by GetDonationPresetAmount for the preset choices.
        /// </summary>
        protected virtual string DonationPromptCustomForm { get { return "CHARITYA.K3Z"; } }

        /// <summary>
        /// Prompt id sent as promptId on the numeric other-amount entry.
        /// </summary>
        protected virtual string DonationOtherAmountPrompt { get { return "19"; } }

        /// <summary>
        /// To set other keys for donation prompt.
        /// </summary>
        /// <param name="donationPlaceholders"></param>
        /// <param name="req"></param>
        /// <param name="lane"></param>
        /// <returns></returns>
        private protected FormPlaceholder[] GetFinalCollectionOfFormPlaceholder(FormPlaceholder[] donationPlaceholders, TransactionRequest req, SynolixLane lane)
        {
            // Payment summary pairs come from the base driver for this request and lane, and are
            // converted to padded label/value placeholders.
            List<KeyValuePair<int, string>> placeholderlist = GetPaymentPlaceHolderKeyValue(req, lane);
            FormPlaceholder[] paymentPlaceholders = SeperateLabelAndValue(placeholderlist);
            // Donation placeholders go first and payment placeholders follow. For example, 4
            // donation entries plus 10 summary entries make an array of 14.
            FormPlaceholder[] clubedArray = new FormPlaceholder[donationPlaceholders.Length + paymentPlaceholders.Length];

            Array.Copy(donationPlaceholders, clubedArray, donationPlaceholders.Length);
            Array.Copy(paymentPlaceholders, 0, clubedArray, donationPlaceholders.Length, paymentPlaceholders.Length);

            return clubedArray;
        }

        /// <summary>
        /// Sepereates the label and value
        /// </summary>
        /// <param name="placeholderpair"></param>
        /// <returns></returns>
        protected FormPlaceholder[] SeperateLabelAndValue(List<KeyValuePair<int, string>> placeHolderPair)
        {
            List<FormPlaceholder> pfp = new List<FormPlaceholder>();

            // The form has five label/value slots. Pairs fill slots from 1, and any unused slots
            // up to 5 are blanked.
            int _maxOrbitalPlaceHolderCount = 5;
            string placeHolderLabelText = "TILABEL", placeHolderValueText = "TIVALUE";
            int index = 1;


            // A null list adds nothing, so index stays at 1 and all five slots are filled with
            // blanks.
            placeHolderPair?.ForEach(item =>
            {
                var labelPlaceholder = new FormPlaceholder();
                labelPlaceholder.id = string.Format("{0}{1}", placeHolderLabelText, index);
                // The key is wrapped as a prompt reference. For example, key 387 becomes
                // "<?ivPROMPT387?>", and the value is sent as plain text.
                labelPlaceholder.value = string.Format("<?ivPROMPT{0}?>", item.Key);
                pfp.Add(labelPlaceholder);

                var valuePlaceholder = new FormPlaceholder();
                valuePlaceholder.id = string.Format("{0}{1}", placeHolderValueText, index);
                valuePlaceholder.value = item.Value;
                pfp.Add(valuePlaceholder);
                index++;
            });

            // Pads from the next unused index up to five. With two pairs, slots 3 to 5 get
            // single-space label and value, giving 10 placeholders. With more than five pairs the
            // loop does not run, and every pair is emitted.
            for (int _tindex = index; _tindex <= _maxOrbitalPlaceHolderCount; _tindex++)
            {
                var blankLabelPlaceholder = new FormPlaceholder();
                blankLabelPlaceholder.id = string.Format("{0}{1}", placeHolderLabelText, _tindex);
                blankLabelPlaceholder.value = " ";
                pfp.Add(blankLabelPlaceholder);

                var blankValuePlaceholder = new FormPlaceholder();
                blankValuePlaceholder.id = string.Format("{0}{1}", placeHolderValueText, _tindex);
                blankValuePlaceholder.value = " ";
                pfp.Add(blankValuePlaceholder);
            }

            return pfp.ToArray();
        }

        protected virtual object RoundUpGetDonationPlaceHolders(PromptForDonationRequest req, TransactionRequest tranreq, SynolixLane lane)
        {
            // Roundup screen: the prompt line, the Value1 amount formatted as currency in the
            // ROUNDUP field, and the yes and no buttons.
            FormPlaceholder[] donationPlaceholders = new FormPlaceholder[]
             {
                 new FormPlaceholder()
                 { id = "PROMPTLINE1", value = "<?ivPROMPT387?>" },
                 new FormPlaceholder()
                 { id = "ROUNDUP", value = ReceiptUtil.FormatCurrency(req.Value1.Value) },
                 new FormPlaceholder()
                 { id = "btnCHARITYRY", buttonState= ButtonState.show },
                 new FormPlaceholder()
                 { id = "btnCHARITYRN", buttonState= ButtonState.show },
             };

            return GetFinalCollectionOfFormPlaceholder(donationPlaceholders, tranreq, lane);
        }

        protected virtual object FlatGetDonationPlaceHolders(PromptForDonationRequest req, TransactionRequest tranreq, SynolixLane lane)
        {
            // Same layout as the roundup placeholders, with only the PROMPTLINE1 prompt differing.
            // The flat amount also goes in the ROUNDUP field.
            FormPlaceholder[] donationPlaceholders = new FormPlaceholder[]
                       {
                 new FormPlaceholder()
                 { id = "PROMPTLINE1", value = "<?ivPROMPT388?>" },
                 new FormPlaceholder()
                 { id = "ROUNDUP", value = ReceiptUtil.FormatCurrency(req.Value1.Value) },
                 new FormPlaceholder()
                 { id = "btnCHARITYRY", buttonState= ButtonState.show },
                 new FormPlaceholder()
                 { id = "btnCHARITYRN", buttonState= ButtonState.show },
                       };

            return GetFinalCollectionOfFormPlaceholder(donationPlaceholders, tranreq, lane);
        }

        protected virtual object PresetGetDonationPlaceHolders(PromptForDonationRequest req, TransactionRequest tranreq, SynolixLane lane)
        {
            // Shows the other-amount and decline buttons. Each value button appears twice: once to
            // set its label text and once to set its visibility. A button whose Text is null is
            // hidden.
            FormPlaceholder[] donationPlaceholders = new FormPlaceholder[]
                       {
             new FormPlaceholder()
             { id = "btnCHARITYAO", buttonState= ButtonState.show },
             new FormPlaceholder()
             { id = "btnCHARITYAN", buttonState= ButtonState.show },
             new FormPlaceholder()
             { id = "btnCHARITYA1", value= req.Value1.Text },
             new FormPlaceholder()
             { id = "btnCHARITYA2", value= req.Value2.Text },
             new FormPlaceholder()
             { id = "btnCHARITYA3", value= req.Value3.Text },
             new FormPlaceholder()
             { id = "btnCHARITYA1", buttonState= req.Value1.Text == null? ButtonState.none : ButtonState.show},
             new FormPlaceholder()
             { id = "btnCHARITYA2", buttonState=  req.Value2.Text == null? ButtonState.none : ButtonState.show},
             new FormPlaceholder()
             { id = "btnCHARITYA3", buttonState=  req.Value3.Text == null? ButtonState.none : ButtonState.show}
                       };

            // The returned array is cast back to FormPlaceholder[] by GetDonationPresetAmount.
            return GetFinalCollectionOfFormPlaceholder(donationPlaceholders, tranreq, lane);
        }

        #endregion

        #endregion
    }
}
