/*
 * Card-read helpers for the UPP device driver: they validate cashback against payment mode, amount
 * and configuration, choose which card readers and prompt to use, and start a card read on the
 * terminal. StartPaymentInDispatch and StartCardReadInDispatch fill the shared
 * UppTransactionContext and pick ActiveReaders before the display step runs. StartCardRead then
 * soft-resets the device, sends transaction type and amount for payments, adjusts the enter-card
 * display setting and sends the read request with an audio cue. UpdateTransactionFromCardRead
 * later merges callback options into the same context and re-runs the cashback checks. Failures
 * are reported through AbortOperationInDispatch plus a false return, so callers must stop when a
 * helper returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using MsrLib;
using MsrLib.Logging;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// Runs six cashback checks in order and aborts with BadRequest on the first that fails,
        /// returning false; true means the caller may continue. A null cashback counts as zero
        /// throughout. Example: a Return with CashbackAmount 5 fails the first check, while a
        /// Purchase with Amount 10 and CashbackAmount 12 passes the first three and fails the
        /// amount check. The last two checks read CardData.CardSource, so the context must already
        /// hold CardData.
        /// </summary>
        private bool CheckIfCashbackAmountStateIsValid(UppTransactionContext transactionContext)
        {
            // Only Purchase may carry cashback; any other mode with a non-zero value, positive or
            // negative, is rejected here.
            if (transactionContext.PaymentState.PaymentMode != PaymentMode.Purchase)
                if (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() != decimal.Zero)
                {
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, string.Format("Received {0} request with non-zero cashback amount ({1})", transactionContext.PaymentState.PaymentMode, transactionContext.PaymentOptions.CashbackAmount)));
                    return false;
                }
            // Only a Purchase can reach this check with a non-zero value, because the first check
            // already rejected other modes.
            if (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() < decimal.Zero)
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, string.Format("Received {0} request with negative cashback amount ({1})", transactionContext.PaymentState.PaymentMode, transactionContext.PaymentOptions.CashbackAmount)));
                return false;
            }
            // Disabling cashback forbids any non-zero value, even in Purchase mode.
            if (transactionContext.PaymentOptions.DisableCashback && transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() != decimal.Zero)
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, string.Format("Received {0} request with non-zero cashback amount ({1}) and cashback disabled", transactionContext.PaymentState.PaymentMode, transactionContext.PaymentOptions.CashbackAmount)));
                return false;
            }
            // Cashback equal to the amount passes, e.g. Amount 20 with cashback 20. The non-zero
            // clause only matters when Amount is negative: a zero cashback is then still let
            // through.
            if (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() > transactionContext.PaymentOptions.Amount.GetValueOrDefault() && transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() != decimal.Zero)
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, string.Format("Received {0} request with non-zero cashback amount ({1}) greater than payment amount ({2})", transactionContext.PaymentState.PaymentMode, transactionContext.PaymentOptions.CashbackAmount, transactionContext.PaymentOptions.Amount)));
                return false;
            }
            // Looks at both the requested cashback and the context's own CashbackAmount, so a
            // positive value in either field is rejected when contactless cashback is off.
            if (transactionContext.CardData.CardSource == UppCardSource.EmvContactless && !this.ConfigurationManager.EnableContactlessCashback && (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() > decimal.Zero || transactionContext.CashbackAmount > decimal.Zero))
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, "EmvContactless cashback amount specified when cashback is disabled"));
                return false;
            }
            // Same rule for swiped magstripe cards, governed by EnableSwipeCashback; no other card
            // source gets a configuration check here.
            if (transactionContext.CardData.CardSource == UppCardSource.MsdSwiped && !this.ConfigurationManager.EnableSwipeCashback && (transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() > decimal.Zero || transactionContext.CashbackAmount > decimal.Zero))
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, "Swipe cashback amount specified when cashback is disabled"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Seeds the context for a payment, validates cashback and picks readers. CardVerify then
        /// goes straight to credit-preferred initialization, and other modes show the card-read
        /// elements. OriginalPaymentOptions is a deep clone taken before any later update, so it
        /// keeps the request as received while PaymentOptions is changed in place by
        /// UpdateTransactionFromCardRead.
        /// </summary>
        private bool StartPaymentInDispatch(UppTransactionContext transactionContext, PaymentOptions options, PaymentState paymentState)
        {
            transactionContext.RequestType = UppRequestType.Payment;
            transactionContext.PaymentOptions = options;
            transactionContext.OriginalPaymentOptions = options.DeepClone();
            transactionContext.PaymentState = paymentState;
            transactionContext.FallbackMode = paymentState.FallbackReason;
            // The PaymentType set here is the value IsSignatureRequired later checks for CREDIT.
            transactionContext.PaymentType = RbaLib.Upp.Utilities.Utils.GetForcedUppPaymentType(options.ForceCardType);
            // On failure the abort has already been issued, so the method returns false without
            // setting ActiveReaders.
            if (!this.CheckIfCashbackAmountStateIsValid(transactionContext))
                return false;
            // A forced entry mode overrides configuration: keyed enables manual entry only,
            // scanned enables no reader, and swiped enables magstripe only. Any other value,
            // including null, falls back to GetActiveCardReaders. The swiped branch reads options,
            // which is the same object assigned to the context above.
            if (transactionContext.PaymentOptions.ForcedEntryMode == "keyed")
                transactionContext.ActiveReaders = UppCardReader.ManualEntry;
            else if (transactionContext.PaymentOptions.ForcedEntryMode == "scanned")
                transactionContext.ActiveReaders = UppCardReader.None;
            else if (options.ForcedEntryMode == "swiped")
                transactionContext.ActiveReaders = UppCardReader.Magstripe;
            else
                transactionContext.ActiveReaders = this.GetActiveCardReaders(transactionContext);
            // CardVerify requires a zero original amount and skips DisplayCardReadElements here,
            // returning whatever InitializeCreditPreferredTransaction returns.
            if (transactionContext.PaymentState.PaymentMode == PaymentMode.CardVerify)
            {
                if (transactionContext.PaymentState.OriginalPaymentAmount != decimal.Zero)
                {
                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.BadRequest, string.Format("Error: Received {0} request with non-zero transaction amount ({1})", PaymentMode.CardVerify, transactionContext.PaymentState.OriginalPaymentAmount)));
                    return false;
                }
                return this.InitializeCreditPreferredTransaction(transactionContext);
            }
            this.DisplayCardReadElements(transactionContext);
            return true;
        }

        /// <summary>
        /// Prepares a non-payment card read with no fallback, taking readers only from
        /// ForcedEntryMode. Null or empty and swiped both give magstripe, keyed gives manual entry,
        /// and scanned gives no reader. Any other value aborts with NotSupported before the display
        /// step.
        /// </summary>
        private bool StartCardReadInDispatch(
          UppTransactionContext transactionContext,
          CardReadOptions options)
        {
            transactionContext.RequestType = RbaLib.Upp.UppRequestType.CardRead;
            transactionContext.CardReadOptions = options;
            // Card reads never use fallback, unlike payments, which take it from
            // PaymentState.FallbackReason.
            transactionContext.FallbackMode = MsrLib.FallbackMode.NoFallback;
            if (string.IsNullOrEmpty(options.ForcedEntryMode))
                transactionContext.ActiveReaders = RbaLib.Upp.Enums.UppCardReader.Magstripe;
            else if (options.ForcedEntryMode == "keyed")
                transactionContext.ActiveReaders = RbaLib.Upp.Enums.UppCardReader.ManualEntry;
            else if (options.ForcedEntryMode == "scanned")
                transactionContext.ActiveReaders = RbaLib.Upp.Enums.UppCardReader.None;
            else
                if (options.ForcedEntryMode != "swiped")
            {
                AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrLib.MsrOperationResult.NotSupported, "Unsupported card read entry mode: {0}", options.ForcedEntryMode));
                return false;
            }
            else
                transactionContext.ActiveReaders = RbaLib.Upp.Enums.UppCardReader.Magstripe;
            this.DisplayCardReadElements(transactionContext);
            return true;
        }

        /// <summary>
        /// Builds a reader flag set that always includes magstripe. Contactless is added when
        /// supported, unless a non-zero cashback is requested while contactless cashback is
        /// disabled. EMV contact is added when supported. Example: with contactless and EMV
        /// supported, cashback 10 and contactless cashback off, the result is Magstripe |
        /// EmvContact.
        /// </summary>
        private RbaLib.Upp.Enums.UppCardReader GetActiveCardReaders(
          UppTransactionContext transactionContext)
        {
            var uppCardReader = RbaLib.Upp.Enums.UppCardReader.Magstripe;
            var contactlessCashbackBlocked = !this.ConfigurationManager.EnableContactlessCashback && transactionContext.PaymentOptions.CashbackAmount.GetValueOrDefault() != decimal.Zero;
            if (this.ConfigurationManager.IsContactlessSupported && !contactlessCashbackBlocked)
                uppCardReader |= RbaLib.Upp.Enums.UppCardReader.Contactless;
            if (this.ConfigurationManager.IsEmvSupported)
                uppCardReader |= RbaLib.Upp.Enums.UppCardReader.EmvContact;
            return uppCardReader;
        }

        /// <summary>
        /// Chooses the prompt id for a payment read from the context in priority order. A required
        /// retap wins; manual entry alone gives an empty id; after that the EMV contact and
        /// contactless bits select among four ids. Manual entry combined with other bits fails the
        /// equality test and falls through to the bit checks.
        /// </summary>
        private string GetPaymentCardReadPromptId(
          UppTransactionContext transactionContext)
        {
            if (transactionContext.RetapRequired)
                return "383";
            if (transactionContext.ActiveReaders == RbaLib.Upp.Enums.UppCardReader.ManualEntry)
                return string.Empty;
            // Example: Magstripe | Contactless | EmvContact gives 312, Magstripe | EmvContact
            // gives 311, Magstripe | Contactless gives 166, and Magstripe alone or no reader at
            // all (scanned) gives 3.
            if ((transactionContext.ActiveReaders & RbaLib.Upp.Enums.UppCardReader.EmvContact) != 0)
                return (transactionContext.ActiveReaders & RbaLib.Upp.Enums.UppCardReader.Contactless) != 0 ? "312" : "311";
            return (transactionContext.ActiveReaders & RbaLib.Upp.Enums.UppCardReader.Contactless) != 0 ? "166" : "3";
        }

        /// <summary>
        /// Entry point of an overload chain. It narrows the tag data to the dedicated file name
        /// element, then to that element's hex string, then to bytes, and checks those bytes
        /// against the debit AID list. Null tag data throws; empty tag data or a missing element
        /// returns false without logging.
        /// </summary>
        private bool IsDebitAid(EmvTagData emvTags)
        {
            if (emvTags == null)
                throw new ArgumentNullException(nameof(emvTags));
            var isDebitAid = false;
            MsrLib.ChipDataElement element;
            if (!emvTags.Any || !emvTags.TryGetElement(ChipTags.DedicatedFileDFName, out element))
                return isDebitAid;
            isDebitAid = this.IsDebitAid(element);
            // Logged only when the element was found, whatever the outcome.
            this.LogMessage(MsrLogLevel.Verbose, "IsDebitChipCard:{0}", isDebitAid);
            return isDebitAid;
        }

        /// <summary>
        /// A null element yields false; otherwise its Value string goes on to the string overload.
        /// </summary>
        private bool IsDebitAid(ChipDataElement tag84)
        {
            return tag84 != null && this.IsDebitAid(tag84.Value);
        }

        /// <summary>
        /// Null or empty AID strings are never hex-converted and yield false.
        /// </summary>
        private bool IsDebitAid(string aid)
        {
            return !string.IsNullOrEmpty(aid) && this.IsDebitAid(MsrLib.HexUtil.HexToBytes(aid));
        }

        /// <summary>
        /// The kernel setting emvDebitAidList takes precedence. Only when it is null or empty is
        /// the configured EmvDebitAidList joined with semicolons, e.g. entries A and B become A;B.
        /// If both are empty, no list check runs and the result is false.
        /// </summary>
        private bool IsDebitAid(byte[] aid)
        {
            var isDebitAid = false;
            if (aid == null)
                return isDebitAid;
            var stringSetting = MsrLib.MsrLibConfig.GetStringSetting(this._kernel, "emvDebitAidList");
            if (string.IsNullOrEmpty(stringSetting))
                stringSetting = string.Join(";", (IEnumerable<string>)this.ConfigurationManager.EmvDebitAidList);
            if (!string.IsNullOrEmpty(stringSetting))
                isDebitAid = MsrLib.AidListCheck.IsAidOnList(aid, stringSetting);
            return isDebitAid;
        }

        /// <summary>
        /// Maps the payment mode to the device transaction type. Return and CardVerify have their
        /// own types, and every other mode, including Unspecified, is sent as SALE. It uses
        /// SendMessage, unlike the payment-type request in StartCardRead, which reads back a parsed
        /// response.
        /// </summary>
        private void SendTransactionType(PaymentMode mode)
        {
            UppTransactionType transactionType = default(UppTransactionType);
            if (mode == PaymentMode.Return)
                transactionType = UppTransactionType.RETURN;
            else if (mode == PaymentMode.CardVerify)
                transactionType = UppTransactionType.ACCOUNT_VERIFY;
            else
                transactionType = UppTransactionType.SALE;

            CommManager.SendMessage(SetTransactionTypeRequest.Serialize(this.ConfigurationManager.DeviceEncoding, transactionType));
        }

        /// <summary>
        /// Serializes the four values into one amount request with the device encoding;
        /// currencyExponent is passed through unchanged.
        /// </summary>
        private void SendTransactionAmount(
          decimal currentAmount,
          decimal nextAmount,
          decimal cashbackAmount,
          int currencyExponent)
        {
            this.CommManager.SendMessage(AmountRequest.Serialize(this.ConfigurationManager.DeviceEncoding, currentAmount, nextAmount, cashbackAmount, currencyExponent));
        }

        /// <summary>
        /// Merges options returned by card-read callbacks into the context once the event state is
        /// Complete; any other state leaves the context unchanged and returns true. Two changes are
        /// refused: a new amount while cashback is involved, and a different value for an
        /// already-set cashback. On either refusal the device transaction is cancelled with a soft
        /// reset before the abort. Exceptions become aborts: MsrFailureException keeps its own
        /// result and any other exception is reported as DriverError.
        /// </summary>
        private bool UpdateTransactionFromCardRead(
          UppTransactionContext transactionContext,
          CardReadEventCallbacks cb)
        {
            LogMessage(MsrLogLevel.Verbose, "CardRead event processing completed with state = {0}", new object[1]
            {
        cb.EventState.ToString()
            });
            if (cb.EventState == MsrEventState.Complete)
                try
                {
                    var newPaymentOptions = cb.NewPaymentOptions;
                    if (newPaymentOptions != null)
                    {
                        LogMessage(MsrLogLevel.Verbose, "Applying new payment options...");
                        // Set when the existing cashback is added into the amount below, so the
                        // later amount copy does not overwrite that sum.
                        var cashbackFoldedIntoAmount = false;
                        decimal? amountToCheck = newPaymentOptions.CashbackAmount;
                        // Cashback is involved if the new options carry one, the current options
                        // carry one, or the context holds a non-zero cashback. A differing new
                        // amount is then refused only when both the current and the new amounts
                        // have values. Example: current 50, new 60, cashback 5 aborts; current
                        // null, new 60 passes.
                        if (amountToCheck.HasValue || transactionContext.PaymentOptions.CashbackAmount.HasValue || transactionContext.CashbackAmount != decimal.Zero)
                        {
                            amountToCheck = transactionContext.PaymentOptions.Amount;
                            if (amountToCheck.HasValue)
                            {
                                amountToCheck = newPaymentOptions.Amount;
                                if (amountToCheck.HasValue)
                                {
                                    amountToCheck = transactionContext.PaymentOptions.Amount;
                                    decimal? amount = newPaymentOptions.Amount;
                                    if (!(amountToCheck.GetValueOrDefault() == amount.GetValueOrDefault() & amountToCheck.HasValue == amount.HasValue))
                                    {
                                        this.CommManager.SendMessage(SoftResetRequest.Serialize(this.ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
                                        AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrLib.MsrOperationResult.BadRequest, "Can't change amount during a cashback operation"));
                                        return false;
                                    }
                                }
                            }
                        }
                        // Folds cashback into the amount when the current options have cashback
                        // but no amount and the callback supplies an amount without cashback.
                        // Example: current cashback 5, no amount, new amount 20 sets Amount to 25.
                        amountToCheck = transactionContext.PaymentOptions.CashbackAmount;
                        decimal? valueToCheck;
                        if (amountToCheck.HasValue)
                        {
                            amountToCheck = transactionContext.PaymentOptions.Amount;
                            if (!amountToCheck.HasValue)
                            {
                                amountToCheck = newPaymentOptions.CashbackAmount;
                                if (!amountToCheck.HasValue)
                                {
                                    amountToCheck = newPaymentOptions.Amount;
                                    if (amountToCheck.HasValue)
                                    {
                                        var paymentOptions = transactionContext.PaymentOptions;
                                        amountToCheck = newPaymentOptions.Amount;
                                        valueToCheck = transactionContext.PaymentOptions.CashbackAmount;
                                        decimal? amountWithCashback;
                                        if (!(amountToCheck.HasValue & valueToCheck.HasValue))
                                        {
                                            valueToCheck = new decimal?();
                                            amountWithCashback = valueToCheck;
                                        }
                                        else
                                            amountWithCashback = new decimal?(amountToCheck.GetValueOrDefault() + valueToCheck.GetValueOrDefault());
                                        paymentOptions.Amount = amountWithCashback;
                                        cashbackFoldedIntoAmount = true;
                                    }
                                }
                            }
                        }
                        // DCC fields, display lines, forced card type and chip data are copied
                        // only when the callback supplies them, so a null there keeps the current
                        // value.
                        if (newPaymentOptions.DccCurrencyScale.HasValue)
                            transactionContext.PaymentOptions.DccCurrencyScale = newPaymentOptions.DccCurrencyScale;
                        valueToCheck = newPaymentOptions.DccExchangeRate;
                        if (valueToCheck.HasValue)
                            transactionContext.PaymentOptions.DccExchangeRate = newPaymentOptions.DccExchangeRate;
                        if (newPaymentOptions.DccCurrencyCode != null)
                            transactionContext.PaymentOptions.DccCurrencyCode = newPaymentOptions.DccCurrencyCode;
                        if (newPaymentOptions.DisplayLines != null)
                            transactionContext.PaymentOptions.DisplayLines = newPaymentOptions.DisplayLines;
                        if (newPaymentOptions.ForceCardType != null && transactionContext.PaymentOptions.ForceCardType != newPaymentOptions.ForceCardType)
                            transactionContext.PaymentOptions.ForceCardType = newPaymentOptions.ForceCardType;
                        // A changed payment mode is sent to the device at once, so the device
                        // transaction type matches the options.
                        if (newPaymentOptions.PaymentMode != PaymentMode.Unspecified && transactionContext.PaymentOptions.PaymentMode != newPaymentOptions.PaymentMode)
                        {
                            transactionContext.PaymentOptions.PaymentMode = newPaymentOptions.PaymentMode;
                            this.SendTransactionType(transactionContext.PaymentOptions.PaymentMode);
                        }
                        // A zero or null new amount is ignored. A different non-zero amount
                        // replaces the current one unless cashback was already folded in.
                        valueToCheck = newPaymentOptions.Amount;
                        if (valueToCheck.GetValueOrDefault() != decimal.Zero)
                        {
                            valueToCheck = newPaymentOptions.Amount;
                            var newAmount = valueToCheck.GetValueOrDefault();
                            valueToCheck = transactionContext.PaymentOptions.Amount;
                            decimal currentAmount = valueToCheck.GetValueOrDefault();
                            if (newAmount != currentAmount)
                            {
                                if (transactionContext.PaymentOptions.PaymentMode == PaymentMode.Unspecified && newPaymentOptions.PaymentMode == PaymentMode.Unspecified)
                                    newPaymentOptions.PaymentMode = PaymentMode.Purchase;
                                if (!cashbackFoldedIntoAmount)
                                    transactionContext.PaymentOptions.Amount = newPaymentOptions.Amount;
                            }
                        }
                        if (newPaymentOptions.ChipData != null)
                            transactionContext.PaymentOptions.ChipData = newPaymentOptions.ChipData;
                        // This can only turn DisableUserCancel on; a false value in the callback
                        // leaves the current setting.
                        if (newPaymentOptions.DisableUserCancel)
                            transactionContext.PaymentOptions.DisableUserCancel = newPaymentOptions.DisableUserCancel;
                        // Cashback is adopted from the callback only when none was set, and the
                        // context's own CashbackAmount is zeroed at the same time.
                        valueToCheck = transactionContext.PaymentOptions.CashbackAmount;
                        if (!valueToCheck.HasValue)
                        {
                            valueToCheck = newPaymentOptions.CashbackAmount;
                            if (valueToCheck.HasValue)
                            {
                                transactionContext.PaymentOptions.CashbackAmount = newPaymentOptions.CashbackAmount;
                                transactionContext.CashbackAmount = 0M;
                            }
                        }
                        // Right after an adoption the two values are equal, so this only trips
                        // when a cashback that was already set differs from the new one, e.g. 5
                        // then 10.
                        valueToCheck = transactionContext.PaymentOptions.CashbackAmount;
                        if (valueToCheck.HasValue)
                        {
                            valueToCheck = newPaymentOptions.CashbackAmount;
                            if (valueToCheck.HasValue)
                            {
                                valueToCheck = transactionContext.PaymentOptions.CashbackAmount;
                                decimal? cashbackAmount = newPaymentOptions.CashbackAmount;
                                if (!(valueToCheck.GetValueOrDefault() == cashbackAmount.GetValueOrDefault() & valueToCheck.HasValue == cashbackAmount.HasValue))
                                {
                                    this.CommManager.SendMessage(SoftResetRequest.Serialize(this.ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
                                    AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrLib.MsrOperationResult.BadRequest, "Cannot change set cashback override."));
                                    return false;
                                }
                            }
                        }
                        // Unlike the other fields, DisableCashback always ends up equal to the
                        // callback value, so a false value there turns cashback back on.
                        if (transactionContext.PaymentOptions.DisableCashback != newPaymentOptions.DisableCashback)
                            transactionContext.PaymentOptions.DisableCashback = newPaymentOptions.DisableCashback;
                        // The merged state is revalidated. CheckIfCashbackAmountStateIsValid
                        // issues its own abort on failure, and the second check runs only when the
                        // first passes.
                        if (!this.CheckIfCashbackAmountStateIsValid(transactionContext) || !this.CheckIfCashbackAllowedByConfigurationAndAbortIfNot(transactionContext))
                            return false;
                    }
                }
                catch (MsrLib.MsrFailureException ex)
                {
                    // Logged with the full exception before the abort, which carries the card data
                    // read so far.
                    this.LogMessage(MsrLogLevel.Error, "Exception in post-CardRead processing: {0}", ex);
                    this.AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(ex.OperationResult, transactionContext.CardData));
                    return false;
                }
                catch (Exception ex)
                {
                    this.LogMessage(MsrLogLevel.Error, "Exception in post-CardRead processing: {0}", ex);
                    this.AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrLib.MsrOperationResult.DriverError, transactionContext.CardData));
                    return false;
                }

            return true;
        }

        /// <summary>
        /// Signature is captured on the device only when it is required, the device supports it and
        /// the host response does not suppress it; a null host response does not suppress it. Each
        /// refusal is logged at verbose level.
        /// </summary>
        private bool ShouldCaptureSignatureOnDevice(
          MsrLib.HostResponseData hostResponse,
          bool signatureRequired)
        {
            if (!signatureRequired)
                return false;
            if (!this.ConfigurationManager.IsSigCapSupported)
            {
                this.LogMessage(MsrLogLevel.Verbose, "Signature Capture is not supported by this device");
                return false;
            }
            if (hostResponse != null && hostResponse.SuppressSignaturePrompt)
            {
                this.LogMessage(MsrLogLevel.Verbose, "Signature Prompt is suppressed by the host, not performing signature capture on device");
                return false;
            }
            this.LogMessage(MsrLogLevel.Verbose, "Performing signature capture on the device");
            return true;
        }

        /// <summary>
        /// Only successful Purchase payments can require a signature. For EMV sources it is
        /// required when no PIN data was captured and tag D1002 has the string value 1. For other
        /// sources only a CREDIT payment type with Purchase in the payment options requires it. The
        /// mode gate reads PaymentState, while the non-EMV branch reads PaymentOptions.
        /// </summary>
        private bool IsSignatureRequired(UppTransactionContext transactionContext)
        {
            if (transactionContext.OperationResult != MsrLib.MsrOperationResult.Success)
                return false;
            if (transactionContext.PaymentState.PaymentMode != PaymentMode.Purchase)
            {
                this.LogMessage(MsrLogLevel.Verbose, "Payment mode is not {0}, signature capture is not required", PaymentMode.Purchase);
                return false;
            }
            if (transactionContext.CardData.CardSource.IsEmvCard())
            {
                MsrLib.ChipDataElement element;
                // An EMV card with PIN data never requires a signature here, whatever the flag
                // says.
                if (string.IsNullOrEmpty(transactionContext.CardData.PinData) && transactionContext.CardData.EmvTags.TryGetElement(UppNonEmvTag.SignatureRequiredFlag, out element) && element.StringValue == "1")
                {
                    this.LogMessage(MsrLogLevel.Verbose, "Tag D1002 is set to 1, signature is required for this payment");
                    return true;
                }
            }
            else if (transactionContext.PaymentType == UppPaymentType.CREDIT && transactionContext.PaymentOptions.PaymentMode == PaymentMode.Purchase)
            {
                this.LogMessage(MsrLogLevel.Verbose, "Non-EMV credit purchase, signature is required for this payment");
                return true;
            }
            this.LogMessage(MsrLogLevel.Verbose, "Signature capture is not required for this payment");
            return false;
        }

        /// <summary>
        /// Maps the payment type to a card type string. DEBIT becomes credit when IsCardTypeDebit
        /// rejects it, and unlisted types give an empty string.
        /// </summary>
        private string GetCardTypeValue(
          UppPaymentType paymentType,
          bool isValidPinData,
          UppCardSource cardSource,
          EmvTagData tagData)
        {
            switch (paymentType)
            {
                case UppPaymentType.DEBIT:
                    return this.IsCardTypeDebit(paymentType, isValidPinData, cardSource, tagData) ? "debit" : "credit";
                case UppPaymentType.CREDIT:
                    return "credit";
                case UppPaymentType.EBT_CASH:
                    return "ebtcash";
                case UppPaymentType.EBT_FOOD_STAMP:
                    return "ebtfood";
                case UppPaymentType.STORE_CHARGE:
                    return "gc";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Decides whether a DEBIT payment stays debit. Valid PIN data means debit, a non-EMV
        /// source without PIN is credit, and EMV without tag data is credit with a warning. With
        /// tag data, a missing dedicated file name element counts as debit; otherwise it is debit
        /// unless that AID has a configuration allowing PIN bypass. Example: no PIN and an AID
        /// configured with AllowPINBypass true gives credit; an unconfigured AID gives debit.
        /// </summary>
        private bool IsCardTypeDebit(
          UppPaymentType paymentType,
          bool isValidPinData,
          UppCardSource cardSource,
          EmvTagData tagData)
        {
            if (paymentType != UppPaymentType.DEBIT)
                return false;
            if (isValidPinData)
                return true;
            if (!cardSource.IsEmvCard())
                return false;
            if (tagData == null || !tagData.Any)
            {
                this.LogMessage(MsrLogLevel.Warning, "IsCardTypeDebit() called for an EMV card and EMV tag data is missing");
                return false;
            }
            MsrLib.ChipDataElement element;
            if (!tagData.TryGetElement(ChipTags.DedicatedFileDFName, out element))
                return true;
            RbaLib.Upp.Emv.EmvAidConfiguration emvAidConfiguration;
            return !this.ConfigurationManager.EmvAidConfigurations.TryGetValue(element.StringValue, out emvAidConfiguration) || !emvAidConfiguration.AllowPINBypass;
        }

        private UppOnGuardEncryptedData BuildOnGuardEncryptedData(
          string source,
          RbaLib.Upp.Enums.UppCardSource cardSource)
        {
            // A null or empty source yields null instead of an encrypted-data object.
            return !string.IsNullOrEmpty(source) ? new UppOnGuardEncryptedData(source, cardSource) : (UppOnGuardEncryptedData)null;
        }

        /// <summary>
        /// Overload that passes an empty form name.
        /// </summary>
        private bool StartCardRead(
          string prompt,
          RbaLib.Upp.Enums.UppCardReader cardReaders,
          UppTransactionContext transactionContext)
        {
            return this.StartCardRead(prompt, string.Empty, cardReaders, transactionContext);
        }
        /// <summary>
        /// Starts a card read on the device, in order. The context is reset and any device
        /// transaction cancelled first, then the language is applied. For payments the transaction
        /// type, optional payment type and amount go next, and only then is the enter-card display
        /// setting adjusted and the read request sent. A failed configuration step aborts and
        /// returns false before any read request goes out.
        /// </summary>
        private bool StartCardRead(
  string prompt,
  string formName,
  RbaLib.Upp.Enums.UppCardReader cardReaders,
  UppTransactionContext transactionContext)
        {
            transactionContext.ResetForCardRead();
            this.CommManager.SendMessage(SoftResetRequest.Serialize(this.ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
            // An explicit language index changes the device language and records the matching
            // language id; without one the id is read from a variable instead.
            // StartCardReadInDispatch does not set PaymentState, so it may be null here.
            if (!string.IsNullOrEmpty(transactionContext.LanguageIndex))
            {
                this.ConfigurationManager.ChangeCurrentLanguage(transactionContext.LanguageIndex);
                if (transactionContext.PaymentState != null)
                    transactionContext.PaymentState.Language = this.GetLanguageIdFromIndex(transactionContext.LanguageIndex);
            }
            else if (transactionContext.PaymentState != null)
                transactionContext.PaymentState.Language = this.GetLanguageIdFromVar();
            var forcedEntryMode = string.Empty;
            if (transactionContext.RequestType == UppRequestType.Payment)
            {
                forcedEntryMode = transactionContext.PaymentOptions.ForcedEntryMode ?? string.Empty;
                if (transactionContext.PaymentOptions.ClearLinesOnStart)
                    this.ClearLineDisplay();
                this.SendTransactionType(transactionContext.PaymentOptions.PaymentMode);
                // With optimized quick chip enabled, a Return first sends a set-payment-type
                // request for DEBIT and waits for the parsed response; any non-zero result aborts
                // with DeviceError.
                if (this.ConfigurationManager.IsOptimizedQuickChipEnabled && transactionContext.PaymentOptions.PaymentMode == PaymentMode.Return && this.CommManager.SendAndReceive<SetPaymentTypeResponse>(SetPaymentTypeRequest.Serialize(this.ConfigurationManager.DeviceEncoding, false, UppPaymentType.DEBIT), new Predicate<byte[]>(SetPaymentTypeResponse.Filter), new Func<Encoding, byte[], IMsrLogger, SetPaymentTypeResponse>(SetPaymentTypeResponse.Parse)).ForcePaymentTypeResult != 0)
                {
                    this.LogMessage(MsrLogLevel.Error, "Set payment type request failed");
                    this.AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrLib.MsrOperationResult.DeviceError, transactionContext.CardData));
                    return false;
                }
                // CardVerify always sends 0. Other modes send the requested amount, or 1 when it
                // is null or zero, so the device never gets a zero amount for them. Example: a
                // Purchase with a null Amount sends 1, and Amount 12.50 sends 12.50. Cashback is
                // passed unchanged to the cashback-adjusting helper.
                this.SendCashbackAdjustedTransactionAmount(transactionContext.PaymentState.PaymentMode != PaymentMode.CardVerify ? (transactionContext.PaymentOptions.Amount.GetValueOrDefault() != 0M ? transactionContext.PaymentOptions.Amount.GetValueOrDefault() : 1M) : 0M, 0M, transactionContext.PaymentOptions.CashbackAmount, this.ConfigurationManager.DefaultCurrencyExponent);
            }
            else if (transactionContext.RequestType == UppRequestType.CardRead)
                forcedEntryMode = transactionContext.CardReadOptions.ForcedEntryMode ?? string.Empty;
            // Picks the enter-card display setting in priority order. After enough failed swipes
            // it switches to the max-bad-swipe value, but only if that value is at least
            // EACH_TIME. Keyed entry also switches to that value, without the bound. Otherwise the
            // setting is reset to EACH_TIME. It is written only when it differs from the target,
            // and a failed write aborts.
            if (transactionContext.FailedSwipeAttempts >= this.ConfigurationManager.FallbackOnBadSwipeReadAttempts)
            {
                if (this.ConfigurationManager.DisplayEnterCard != this.ConfigurationManager.DisplayEnterCardForMaxBadSwipe && this.ConfigurationManager.DisplayEnterCardForMaxBadSwipe >= RbaLib.Upp.Enums.UppDisplayEnterCard.EACH_TIME &&
                    !this.ConfigurationManager.SetConfigurationValue(UppConfigurationIds.DisplayEnterCard, ((int)this.ConfigurationManager.DisplayEnterCardForMaxBadSwipe).ToString()))
                {
                    this.AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrLib.MsrOperationResult.DriverError, "Failed to initialize"));
                    return false;
                }
            }
            else if (forcedEntryMode == "keyed")
            {
                if (this.ConfigurationManager.DisplayEnterCard != this.ConfigurationManager.DisplayEnterCardForMaxBadSwipe && !this.ConfigurationManager.SetConfigurationValue(UppConfigurationIds.DisplayEnterCard, ((int)this.ConfigurationManager.DisplayEnterCardForMaxBadSwipe).ToString()))
                {
                    this.AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrLib.MsrOperationResult.DriverError, "Failed to initialize"));
                    return false;
                }
            }
            else if (this.ConfigurationManager.DisplayEnterCard != RbaLib.Upp.Enums.UppDisplayEnterCard.EACH_TIME && !this.ConfigurationManager.SetConfigurationValue(UppConfigurationIds.DisplayEnterCard, ((int)RbaLib.Upp.Enums.UppDisplayEnterCard.EACH_TIME).ToString()))
            {
                this.AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrLib.MsrOperationResult.DriverError, "Failed to initialize"));
                return false;
            }
            // The read request carries the prompt, form name and reader flags; buttons for the
            // forced entry mode are drawn afterwards.
            this.CommManager.SendMessage(CardReadRequest.Serialize(this.ConfigurationManager.DeviceEncoding, prompt, formName, cardReaders));
            this.DisplayCardReadButtons(forcedEntryMode);
            // The checks go from the three-reader combination down to single readers, so the first
            // match wins and at most one audio cue plays.
            if (cardReaders.MatchesAllReaders(RbaLib.Upp.Enums.UppCardReader.Magstripe | RbaLib.Upp.Enums.UppCardReader.Contactless | RbaLib.Upp.Enums.UppCardReader.EmvContact))
                this.PlayAudioCue("StartCardRead.InsertTapSwipe", "ENP312.OGG");
            else if (cardReaders.MatchesAllReaders(RbaLib.Upp.Enums.UppCardReader.Contactless | RbaLib.Upp.Enums.UppCardReader.EmvContact))
                this.PlayAudioCue("StartCardRead.InsertTap", "ENP368.OGG");
            else if (cardReaders.MatchesAllReaders(RbaLib.Upp.Enums.UppCardReader.Magstripe | RbaLib.Upp.Enums.UppCardReader.EmvContact))
                this.PlayAudioCue("StartCardRead.InsertSwipe", "ENP311.OGG");
            else if (cardReaders.MatchesAllReaders(RbaLib.Upp.Enums.UppCardReader.Magstripe | RbaLib.Upp.Enums.UppCardReader.Contactless))
                this.PlayAudioCue("StartCardRead.TapSwipe", "ENP166.OGG");
            else if (cardReaders.MatchesAllReaders( RbaLib.Upp.Enums.UppCardReader.EmvContact))
                this.PlayAudioCue("StartCardRead.Insert", "ENP100.OGG");
            else if (cardReaders.MatchesAllReaders(RbaLib.Upp.Enums.UppCardReader.Contactless))
                this.PlayAudioCue("StartCardRead.Tap", "ENP371.OGG");
            else if (cardReaders.MatchesAllReaders(RbaLib.Upp.Enums.UppCardReader.Magstripe))
                this.PlayAudioCue("StartCardRead.Swipe", "ENP003.OGG");
            // CardPrompt progress is reported only after the request has been sent and the buttons
            // and cue handled.
            this.OnProgressReport(MsrProgressReportStep.CardPrompt);
            return true;
        }


        /// <summary>
        /// EMV sources count as chip cards outright. For a swiped card the BIN map is asked, using
        /// the first six account digits and the service code, whether the card has a chip. A null
        /// context, a missing BIN map or a null account number gives false.
        /// </summary>
        private bool IsChipCard(
          UppTransactionContext transactionContext,
          RbaLib.Upp.Messages.CardReadResponse response)
        {
            if (transactionContext != null)
            {
                if (response.CardSource.IsEmvCard())
                    return true;
                if (response.CardSource == UppCardSource.MsdSwiped && this.ConfigurationManager.BinMap != null && transactionContext.CardData.AccountNumber != null)
                {
                    bool providerIndicatesChipCardFromRbaBin;
                    this.ConfigurationManager.BinMap.GetCardType(transactionContext.CardData.AccountNumberFirst6, transactionContext.CardData.ServiceCode, ' ', false, out providerIndicatesChipCardFromRbaBin);
                    return providerIndicatesChipCardFromRbaBin;
                }
            }
            return false;
        }
    }
}
