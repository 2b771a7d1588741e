/*
 * Runs one card payment on a RAM device as a chain of asynchronous device commands. BeginPayment
 * resets the per-payment state, creates a new _transactionContext and schedules
 * ExecuteDoBeginPayment on the APC. DoBeginPayment builds the EMV start tag list and sends it with
 * HandleEmvInitialResponse as the reply handler. That handler branches on the reply code and then
 * on the first data byte. It can restart the payment, prompt for manual entry, continue a swiped
 * fallback, finish a contactless read, re-run application selection, or go on to
 * SendContinueEmvMessage, which adds host data for the matched AID. All steps share
 * _transactionContext, _abortNextAction and the restart counter, so they must run in this order on
 * the APC.
 */
using System;
using System.Collections.Generic;
using MsrLib;
using Logging = MsrLib.Logging;
using LorroTra;
using RbaLib;
using RbaLib.Ram;
using InTheHand.Net.Sockets;
using System.Threading;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RamLib
{
	internal partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
	{
        /// <summary>
        /// Sent unchanged as the text value of the VCPMerchantVerificationResultsCodes tag in every
        /// EMV start request that DoBeginPayment builds.
        /// </summary>
        private const string AuthorizationResponseCodesList = "Y1Z1Y2Z2Y3Z300050104";

        /// <summary>
        /// Keyed by AID prefix. SendContinueEmvMessage uses the first key, in enumeration order,
        /// whose upper-cased form begins the selected AID string. If no key matches, it throws.
        /// </summary>
        private Dictionary<string, ChipData> _aidData;
        /// <summary>
        /// GetPreferredExponent reads this without a null check, so it must be set before any
        /// amount is converted to minor units.
        /// </summary>
        private ChipData _terminalDefaults;
        /// <summary>
        /// When false, DoBeginPayment aborts with DriverError. Only the forced "keyed" and
        /// "scanned" modes return before that check and can still run.
        /// </summary>
        private bool _emvEnabled;
        /// <summary>
        /// Each EMV start sends the current value as a 4-byte binary tag and then increments it, so
        /// the first start sends the starting value.
        /// </summary>
        private uint _transactionSequenceCounter;

        /// <summary>
        /// Replaced by BeginPayment for every payment. Restarts through DoBeginPayment reuse the
        /// same context and PaymentState.
        /// </summary>
        private RamTransactionContext _transactionContext;
        private MsrOperationEventFields _paymentCompleteEvent;
        private bool _handlingCardReadEvent;
        /// <summary>
        /// Set to AbortImmediately at each start. It becomes StopEmv once a card is reported
        /// inserted, the device rejects a command, or the EMV start succeeds. A swiped fallback
        /// sets it back to AbortImmediately.
        /// </summary>
        private OperationAbortMode _abortNextAction;
        private MsrOperationEventFields _pendingSignatureVerifyEvent;
        private CardRemovalNextStep _cardRemovedNextStep;

        /// <summary>
        /// Set to 3 by BeginPayment and decremented on entry to each DoBeginPayment. Trace: the
        /// first start leaves 2, two restarts leave 1 and then 0, and a further call makes it -1,
        /// which trips the failsafe.
        /// </summary>
        private int _paymentRestartDeathCounter;
        private bool _redisplayRequired;

        private const int PaymentRestartLimit = 3;

        // WORK AROUND: FW incorrectly returns command rejected response code when user presses Cancel key
        private const int RAM_STATUS_CANCELED = 0x8E0B;

        /// <summary>
        /// True while the counter is above zero, meaning the next DoBeginPayment will not trip the
        /// failsafe. At 1 it decrements to 0 and runs; at 0 it decrements to -1 and aborts.
        /// </summary>
        private bool IsOkToRetryPayment()
        {
            return _paymentRestartDeathCounter > 0;
        }

        /// <summary>
        /// Called only from BeginPayment, so restarts within one payment share a single budget.
        /// </summary>
        private void ResetPaymentDeathCounter()
        {
            _paymentRestartDeathCounter = PaymentRestartLimit;
        }

        /// <summary>
        /// Runs on the caller's thread and returns the same PaymentState object that the APC work
        /// fills in later. At the time of return the device has not yet been contacted.
        /// </summary>
        protected override PaymentState BeginPayment(PaymentOptions p)
        {
            // This is NOT in ApcThreadMain!
            ResetPaymentDeathCounter();
            // Both chip interfaces are re-enabled here, because a forced "swiped" attempt on an
            // earlier payment leaves them off.
            _handlingCardReadEvent = false;
            _enableContactless = true;
            _enableIcc = true;
            _transactionContext = new RamTransactionContext();
            _transactionContext.PaymentOptions = p;
            // Kept apart from PaymentOptions, whose ChipData the reply handlers overwrite with
            // parsed DOL data.
            _transactionContext.OriginalPaymentOptions = p.DeepClone();
            _transactionContext.PaymentState = new PaymentState();
            // ExecuteDoBeginPayment runs later on the APC. Any failure there is logged and
            // rethrown there, not reported through this return value.
            ScheduleApc(ExecuteDoBeginPayment, null);
            return _transactionContext.PaymentState;
        }

        private const int MaxConfigFileLength = 522;

        /// <summary>
        /// PreStartOperation must run before the first device command. An exception from either
        /// step is logged and then rethrown to the APC.
        /// </summary>
        private void ExecuteDoBeginPayment(object unused)
        {
            try
            {
                PreStartOperation();
                DoBeginPayment(_transactionContext.PaymentOptions);
            }
            catch (Exception ex)
            {
                LogMessage(Logging.MsrLogLevel.Error, "Error starting payment operation: {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Adapter for object-typed callbacks. A null or non-PaymentOptions state throws
        /// ArgumentNullException. The call below binds to the PaymentOptions overload because
        /// payOptions has that static type, so it does not recurse.
        /// </summary>
        private void DoBeginPayment(object state)
        {
            var payOptions = state as PaymentOptions;
            if (payOptions == null)
            {
                throw new ArgumentNullException("PaymentOptions");
            }
            DoBeginPayment(payOptions);
        }

        /// <summary>
        /// Checked once per configuration and only in FreewayMac mode: the verified flag skips
        /// later checks. On a failed GetMacKsn reply, AbortRead has already been called by the time
        /// it returns false, so the caller only needs to stop.
        /// </summary>
        private bool VerifyPellaRenKeyIndex(PaymentOptions p)
        {
            if (!_ramConfig.PellaRenKeyIndexVerified && p.ValidationMode == ValidationMode.FreewayMac)
            {
                var getKsn = new StandardRamCommands.GetMacKsnCommand(_ramConfig.PellaRenKeyIndex);
                var reply = SendMessageWaitReply(getKsn);
                if (!reply.IsSuccess)
                {

                    AbortRead(MsrOperationResult.MacGenerationError, String.Format("Freeway MAC Key not found at index {0}.", _ramConfig.PellaRenKeyIndex));
                    return false;
                }
                _ramConfig.PellaRenKeyIndexVerified = true;
            }

            return true;
        }

        /// <summary>
        /// An AmountAuthorisedNumeric value in the chip data wins. Otherwise TenderAmount is scaled
        /// by PowersOf10.Get(exponent) and truncated by the int cast. For example, if the factor
        /// for exponent 2 is 100, then 12.345 gives 1234.5 and then 1234. Results outside the int
        /// range throw OverflowException.
        /// </summary>
        private int GetTransactionAuthorizedAmountInMinorUnits(ChipData chipData, PaymentOptions po)
        {
            var amountFromChipData = chipData?.GetNumericValue(ChipTags.AmountAuthorisedNumeric);
            if (amountFromChipData != null)
            {
                return (int)amountFromChipData;
            }

            int exponent = this.GetPreferredExponent(chipData, po);

            //Fallback to tender amount.
            decimal exponentFactor = PowersOf10.Get(exponent);
            return (int)(po.TenderAmount * exponentFactor);
        }

        /// <summary>
        /// Uses the amount recorded from TenderAmount at the latest start, not any amount the card
        /// returned.
        /// </summary>
        private int GetOriginalTransactionAmountInMinorUnits(PaymentState state)
        {
            return GetAmountInMinorUnits(state.OriginalPaymentAmount);
        }

        private int GetAmountInMinorUnits(decimal amount)
        {
            // With no chip data or options, only the terminal default exponent or the value 2 can
            // apply. po is null here, so the DCC step is skipped if the terminal default is
            // missing.
            var exponentFactor = this.GetPreferredExponentFactor(null, null);
            return (int)(amount * exponentFactor);
        }

        /// <summary>
        /// Same precedence as GetPreferredExponent, turned into a factor by PowersOf10.Get.
        /// </summary>
        private decimal GetPreferredExponentFactor(ChipData chipData, PaymentOptions po)
        {
            return PowersOf10.Get(this.GetPreferredExponent(chipData, po));
        }

        /// <summary>
        /// Precedence: the card's currency exponent, then the terminal default, then
        /// po.DccCurrencyScale, then 2. Example: with no chip data, no terminal default tag and a
        /// DccCurrencyScale of 3, the result is 3. With a null po as well, the result is 2.
        /// </summary>
        private int GetPreferredExponent(ChipData chipData, PaymentOptions po)
        {
            int? currencyExponentFromChipData = chipData?.GetNumericValue(ChipTags.TransactionCurrencyExponent);
            if (currencyExponentFromChipData == null)
            {
                var terminalCurrencyExponentFromChipData = _terminalDefaults.GetNumericValue(ChipTags.TransactionCurrencyExponent);
                if (terminalCurrencyExponentFromChipData == null)
                {
                    var exponent = po?.DccCurrencyScale;
                    if (exponent == null)
                    {
                        return 2;
                    }
                    return exponent ?? default(int);
                }

                return terminalCurrencyExponentFromChipData ?? default(int);
            }

            return currencyExponentFromChipData ?? default(int);
        }

        /// <summary>The incarnation of BeginPayment run as part of the APC</summary>
        /// <param name="p">The payment options as passed to BeginPayment</param>
        private void DoBeginPayment(PaymentOptions p)
        {
            // Reassigned because restarts call this directly with options that may differ from
            // those stored at BeginPayment.
            _transactionContext.PaymentOptions = p;
            _abortNextAction = OperationAbortMode.AbortImmediately;
            _redisplayRequired = false;

            // Prevent an (accidentally?) infinite loop of restarted transactions.
            if (--_paymentRestartDeathCounter < 0)
            {
                // Reached on the fourth DoBeginPayment call of one payment. AbortRead ends the
                // operation, and no tags are built.
                LogMessage(Logging.MsrLogLevel.Critical, "*** FAILSAFE ACTIVATED *** Too many payment restarts, aborting");
                AbortRead(MsrOperationResult.DriverError, "Loop detected");
                return;
            }

            // Runs before any per-attempt state is reset. On failure the read has already been
            // aborted.
            if (!VerifyPellaRenKeyIndex(p))
            {
                return;
            }

            // Cleared on every attempt so that a restart does not inherit the card state or
            // pending signature check of the previous attempt.
            _pendingSignatureVerifyEvent = null;
            _transactionContext.FallbackTriggered = false;
            _transactionContext.CardInserted = false;
            _transactionContext.CardReadFailed = false;

            // Recorded again on each attempt. SendContinueEmvMessage compares
            // PaymentOptions.Amount against this to decide whether to resend the amount.
            _transactionContext.PaymentState.OriginalPaymentAmount = p.TenderAmount;
            _transactionContext.PaymentState.PaymentMode = p.PaymentMode;

            // Exact, case-sensitive matches. "keyed" and "scanned" skip EMV entirely. "swiped"
            // turns off both chip interfaces for this attempt, giving an inputMode of 3 below. Any
            // other value, including null, forces nothing.
            if (p.ForcedEntryMode == "keyed")
            {
                DoManualEntry(HandleManualEntryResponse);
                return;
            }
            else if (p.ForcedEntryMode == "swiped")
            {
                _enableContactless = false;
                _enableIcc = false;
            }
            else if (p.ForcedEntryMode == "scanned")
            {
                DoScannedEntry(HandleScannedEntryResponse);
                return;
            }

            if (!_emvEnabled)
            {
                AbortRead(MsrOperationResult.DriverError, "No AID data available. EMV files failed to load or were not loaded. Transactions disabled.");
                return;
            }


            // init EMV stuff
            var emvStartTags = new List<ChipDataElement>();
            // Refunds send their own transaction type and take the refund Generate AC control from
            // configuration. A value above 2 falls back to 2.
            if (p.PaymentMode == PaymentMode.Return)
            {
                emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.TransactionType, 0x20, 1));

                ushort refundGenerateAcContol = _ramConfig.RefundGenerateAcContol;
                if (refundGenerateAcContol >= 0 && refundGenerateAcContol <= 2)
                {
                    LogMessage(Logging.MsrLogLevel.Debug1, "Generate AC Control set for Refunds ({0})'.", refundGenerateAcContol);
                    emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.GenerateAcControl, refundGenerateAcContol, 1)); 
                }
                else
                {
                    LogMessage(Logging.MsrLogLevel.Debug1, "Invalid Generate AC Control setting for Refunds ({0}) Reverting to default.", refundGenerateAcContol);
                    emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.GenerateAcControl, 2, 1));
                }

            }
            else
            {
                // Every other payment mode uses the general Generate AC control setting and
                // transaction type 0.
                emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.GenerateAcControl, _ramConfig.GenerateAcControl, 1));
                emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.TransactionType, 0, 1));
            }

            // No card data exists yet, so this is TenderAmount scaled by the terminal-default, DCC
            // or fallback exponent. It is sent as a 12-digit BCD value.
            var authorizedAmount = GetTransactionAuthorizedAmountInMinorUnits(null, p);
            emvStartTags.Add(ChipDataElement.CreateBcd(ChipTags.AmountAuthorisedNumeric, authorizedAmount, 12));
            // The DCC currency code is used when one is set. Otherwise _terminalDefaults is passed
            // together with the literal default.
            emvStartTags.Add(RamUtil.GetBcdTag(_terminalDefaults, ChipTags.TransactionCurrencyCode, p.DccCurrencyCode ?? "826"));
            // Uses the same exponent derivation as the amount above, so the amount and its
            // exponent agree.
            emvStartTags.Add(RamUtil.GetBcdTag(_terminalDefaults, ChipTags.TransactionCurrencyExponent, GetPreferredExponent(null, p), 2));
            
            // Date and time come from the local clock, formatted as yyMMdd and HHmmss BCD digits.
            emvStartTags.Add(ChipDataElement.CreateBcd(ChipTags.TransactionDate, DateTime.Now.ToString("yyMMdd")));
            emvStartTags.Add(ChipDataElement.CreateBcd(ChipTags.TransactionTime, DateTime.Now.ToString("HHmmss")));
            emvStartTags.Add(RamUtil.GetBcdTag(_terminalDefaults, ChipTags.TerminalCapabilities, "E0B8C8"));
            emvStartTags.Add(RamUtil.GetBcdTag(_terminalDefaults, ChipTags.TerminalType, "22"));
            emvStartTags.Add(RamUtil.GetBcdTag(_terminalDefaults, ChipTags.AdditionalTerminalCapabilities, "F800F0A001"));
            emvStartTags.Add(ChipDataElement.CreateBcd(ChipTags.AcquirerIdentifier, "9F3704"));
            emvStartTags.Add(ChipDataElement.CreateText(ChipTags.VCPMerchantVerificationResultsCodes, AuthorizationResponseCodesList));
            emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.SCAWPosEntryModes, 1, 1)); //For SCA enabled cards

            emvStartTags.Add(new ChipDataElement(ChipTags.ManualCVMSupportedCVMList, new byte[] { 0x00, 0x01, 0x09, 0x02, 0x20 }));
            emvStartTags.Add(RamUtil.GetBcdTag(_terminalDefaults, ChipTags.TerminalCountryCode, "826"));
            
            // Post-increment: this start sends the current value, and the next start sends one
            // more.
            emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.TransactionSequenceCounter, _transactionSequenceCounter++, 4));
            // Adds the tag only for key indexes 1 to 4. Other values are logged, and the start
            // goes ahead without the tag.
            AddOnlinePinKeyIndexTag(emvStartTags);

            // Contactless tags are added only while contactless is enabled. The contactless
            // transaction limit is set to the authorized amount itself, and the floor and CVM
            // limits are set to zero.
            if (this._enableContactless)
            {
                emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.ContactlessTransactionLimit, authorizedAmount, 4));
                emvStartTags.Add(ChipDataElement.CreateBin(ChipTags.ContactlessFloorLimit, 0, 4));
                emvStartTags.Add(ChipDataElement.CreateBcd(ChipTags.ContactlessCVMLimit, 0, 12));
                emvStartTags.Add(RamUtil.GetTextTag(_terminalDefaults, ChipTags.TerminalIdentification, "12345678"));
                emvStartTags.Add(RamUtil.GetBcdTag(_terminalDefaults, ChipTags.TerminalCapabilities2, "81"));
                emvStartTags.Add(RamUtil.GetBinTag(_terminalDefaults, ChipTags.ContactlessMaximumCVMLimit, 35001, 4));

                // Needs both device support and configuration. Each configured BIN index string
                // becomes a separate tag parsed from hex.
                if (_compatability.SupportsMerchantChoiceRouting && _ramConfig.MerchantChoiceRoutingEnabled)
                {
                    emvStartTags.Add(ChipDataElement.CreateBcd(ChipTags.CombinedMerchantChoiceRoutingIndicators, 0x01, 1)); //Set MCR to Merchant Preferred mode
                    string[] mcrBinList = _ramConfig.MerchantChoiceRoutingBinIndexes;
                    if (mcrBinList != null && mcrBinList.Length > 0)
                    {
                        foreach (string mcrBinIndexes in mcrBinList)
                        {
                            emvStartTags.Add(ChipDataElement.CreateFromHexString(ChipTags.MerchantChoiceRoutingBinIndexes, mcrBinIndexes));
                        }
                    }
                }
            }

            // On an SCA restart, p.ChipData still holds the data parsed from the earlier attempt's
            // reply. Its original-amount element is carried into this start, and host
            // authorization is reset to NotAttempted.
            if (this._compatability.SupportsScaTransactionRestarts && p != null && p.ChipData != null)
            {
                var sca = p.ChipData.FindByTagId(ChipTags.OriginalTransactionAuthorizationAmount);
                if (sca != null)
                {
                    emvStartTags.Add(sca);
                }
                
                _transactionContext.PaymentState.HostAuthorizationStatus = HostAuthorizationStatus.NotAttempted;
            }

            // Kept on the context, logged, and then serialized as TLV for the start command.
            _transactionContext.EmvStartChipData = new ChipData(emvStartTags);
            LogChipData("EMV Start trxn", _transactionContext.EmvStartChipData);
            byte[] chipInitCommandPayload = _transactionContext.EmvStartChipData.SerializeTLV();

            // Bit 1 disables ICC and bit 2 disables contactless. With both enabled the value is 0;
            // a forced swipe gives 1 + 2 = 3.
            byte inputMode = 0;
            if (!_enableIcc) inputMode++;
            if (!_enableContactless) inputMode += 2;

            var cardReadOperation = new StandardRamCommands.EmvStartTransactionEmvCommand(inputMode, chipInitCommandPayload);
            // Returns immediately. The device's reply is delivered to HandleEmvInitialResponse.
            SendAsyncEmvCommand(cardReadOperation, HandleEmvInitialResponse);
        }

        /// <summary>
        /// Branches on the first byte of the processing code. 0x00 and 0x30 set credit only. 0x10
        /// and 0x20 set debit together with a savings or checking account type. Any other first
        /// byte changes nothing. A missing or empty tag means credit. PaymentOptions.ChipData and
        /// CardData must be non-null.
        /// </summary>
        private static void SetAccountTypeAndCardType(RamTransactionContext context)
        {
            ChipDataElement processingCodeTag = context.PaymentOptions.ChipData.FindByTagId(ChipTags.IssuerTransactionProcessingCode);
            if ((processingCodeTag != null) && (processingCodeTag.Value != null) && (processingCodeTag.Value.Length > 0))
            {
                switch (processingCodeTag.Value[0])
                {
                    case 0x00:
                    case 0x30:
                        context.CardData.CardType = "credit";
                        break;
                    case 0x10:
                        context.AccountType = AccountType.Savings;
                        context.CardData.CardType = "debit";
                        break;
                    case 0x20:
                        context.AccountType = AccountType.Checking;
                        context.CardData.CardType = "debit";
                        break;
                }
            }
            else
            {
                context.CardData.CardType = "credit";
            }
        }

        /// <summary>
        /// Handles the reply to the EMV start and to final application selection. Failure codes are
        /// handled first; on success, the first data byte chooses how the read continues.
        /// </summary>
        private bool HandleEmvInitialResponse(IRamResponse response)
        {
            // Once a card is in the reader, an abort has to stop EMV processing instead of
            // aborting immediately.
            if (_transactionContext.CardInserted)
            {
                _abortNextAction = OperationAbortMode.StopEmv;
            }

            if (!response.IsSuccess)
            {
                switch (response.ResponseCode)
                {
                    // Configuration decides whether a cancel on the insert-card screen offers
                    // manual entry or ends the read as UserCancel.
                    case RamStatus.UIError.Cancelled:
                        if (_ramConfig.CancelPromptsForManualEntry)
                        {
                            LogMessage(Logging.MsrLogLevel.Information, "User canceled from Insert Card screen. Prompting for manual entry.");
                            SendAsyncSimpleCommand(
                                StandardRamCommands.ReadKeypress(CompatibilityMode, RamPrompt.PromptForManual, null, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this, RbaLib.RamMsrDevice.Command.Ecr.Button.Clear, RbaLib.RamMsrDevice.Command.Ecr.Button.Cancel),
                                this.HandleManualEntryPromptResponse);
                        }
                        else
                        {
                            LogMessage(Logging.MsrLogLevel.Information, "User canceled from Insert Card screen. Aborting.");
                            return AbortRead(MsrOperationResult.UserCancel);
                        }
                        return true;

                    // If an abort is already pending, teardown wins. Otherwise the manual-entry
                    // prompt or a teardown with false follows, depending on configuration.
                    case RamStatus.CardProcessing.Incomplete:
                        LogMessage(Logging.MsrLogLevel.Information, "Bad card read.");
                        if (this.CurrentOperation.IsAborted)
                            TearDownPaymentOperation(true);
                        else if (_ramConfig.BadReadsPromptForManualEntry)
                        {
                            SendAsyncSimpleCommand(
                                StandardRamCommands.ReadKeypress(CompatibilityMode, RamPrompt.PromptForManual, null, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this, RbaLib.RamMsrDevice.Command.Ecr.Button.Clear, RbaLib.RamMsrDevice.Command.Ecr.Button.Cancel),
                                this.HandleManualEntryPromptResponse);
                        }
                        else
                            TearDownPaymentOperation(false);
                        return true;

                    case RamStatus.UIError.Timeout:
                        LogMessage(Logging.MsrLogLevel.Information, "8E0A (User input timeout).");
                        return AbortRead(MsrOperationResult.UserTimeout);

                    case RAM_STATUS_CANCELED:
                        TearDownPaymentOperation(true);
                        return true;

                    case RamStatus.EmvCommands.CDA_Failed:
                        LogMessage(Logging.MsrLogLevel.Information, "C10A (App blocked)");
                        return AbortRead(MsrOperationResult.AppBlocked);

                    case RamStatus.EmvCommands.CardBlocked:
                        LogMessage(Logging.MsrLogLevel.Information, "C10B (Card blocked)");
                        return AbortRead(MsrOperationResult.CardBlocked);

                    // With retries left, EMV is stopped and RestartTransaction is passed as the
                    // next step after card removal. With none left, the read aborts as DeviceBusy.
                    case RamStatus.UIError.CommandRejected:
                        _abortNextAction = OperationAbortMode.StopEmv;
                        if (this.IsOkToRetryPayment())
                            SendEmvStopCommand(null, CardRemovalNextStep.RestartTransaction);
                        else
                            AbortRead(MsrOperationResult.DeviceBusy, "Cannot start payment, maximum fail count reached.");
                        return true;

                    case RamStatus.CardProcessing.CardRemoved:
                        LogMessage(Logging.MsrLogLevel.Information, "User removed card.");
                        return AbortRead(MsrOperationResult.CardRemoved);

                    case RamStatus.EmvCommands.ChipFallback:
                        return AbortRead(MsrOperationResult.ChipProblem, "initiating transaction", response);

                    // A retry calls DoBeginPayment directly with the same options, which uses up
                    // one unit of the restart counter.
                    case RamStatus.EmvCommands.StopRequested:
                        if (this.CurrentOperation.IsAborted)
                        {
                            TearDownPaymentOperation(true);
                            return true;
                        }
                        else if (this.IsOkToRetryPayment())
                        {
                            this.DoBeginPayment(_transactionContext.PaymentOptions);
                        }
                        else
                        {
                            LogMessage(Logging.MsrLogLevel.Warning, "Error reading card");
                            AbortRead(MsrOperationResult.ReadError);
                        }
                        return true;

                    default:
                        AbortRead(MsrOperationResult.DriverError, "initalizing transaction", response);
                        return true;
                }
            }

            // Success means the device holds a transaction, so every later abort must stop EMV.
            this._abortNextAction = OperationAbortMode.StopEmv;

            // The first data byte is the status. An empty payload cannot be interpreted, so the
            // device is reported as being in an unknown state.
            if (response.Data.Length == 0)
            {
                ReportDeviceInUnknownState("EMV Start response has no data");
                return true;
            }
            byte status = response.Data[0];
            switch (status)
            {
                // Contact chip: the amount DOL is parsed into ChipData. After the card-read event,
                // SendContinueEmvMessage sends the host data.
                case EmvInsertSwipeCommandStatus.ContactIccInserted:  // ICC card
                    _transactionContext.PaymentState.CardEntryMode = CardEntryMode.icc;
                    _transactionContext.PaymentOptions.ChipData = ParseDolData(response.Data, AmountDolTags);
                    LogChipData("Contact Amount DOL", _transactionContext.PaymentOptions.ChipData);
                    if (this.CurrentOperation.IsAborted)
                    {
                        TearDownPaymentOperation(true);
                    }
                    else
                    {
                        PopulateEmvResponse();
                        TryRaisePaymentCardReadEvent(SendContinueEmvMessage);
                    }
                    return true;

                // Swiped fallback: no EMV session remains to stop. The track data continues only
                // while an operation exists and has no abort done or pending.
                case EmvInsertSwipeCommandStatus.TrackData:  // swiped card: fallback
                    _abortNextAction = OperationAbortMode.AbortImmediately;
                    _transactionContext.PaymentState.CardEntryMode = CardEntryMode.swiped;
                    LogMessage(Logging.MsrLogLevel.Information, "Fallback scenario detected");
                    CreateFallbackTrackData(response.Data);
                    if ((this.CurrentOperation != null) && !this.CurrentOperation.IsAborted && !this.CurrentOperation.IsAbortPending)
                    {
                        this.ContinueSwipeOrKeyedTransaction();
                    }
                    return true;

                // When the first byte of ProcessReason2 is 0x01, online authorization follows the
                // card-read event. Any other case, including an absent or empty tag, is finalized
                // at once, with no card-read event and no abort check.
                case EmvInsertSwipeCommandStatus.ContactlessIccInserted:  // PayPass/EMV contactless
                    _transactionContext.PaymentState.CardEntryMode = CardEntryMode.ricc;
                    _transactionContext.PaymentOptions.ChipData = ParseDolData(response.Data, ContactlessResponseDolTags);
                    LogChipData("Contactless Response DOL", _transactionContext.PaymentOptions.ChipData);
                    ChipDataElement tapOption = _transactionContext.PaymentOptions.ChipData.FindByTagId(ChipTags.ProcessReason2);
                    if ((tapOption != null) && (tapOption.Value != null) && (tapOption.Value.Length > 0)
                            && (tapOption.Value[0] == 0x01))
                    {
                        //Tap option 1 - host authorization needed
                        if (this.CurrentOperation.IsAborted)
                        {
                            TearDownPaymentOperation(true);
                        }
                        else
                        {
                            PopulateEmvResponse();
                            TryRaisePaymentCardReadEvent(DoAuthorization);
                        }
                    }
                    else
                    {
                        //Tap option 2 - offline authorization
                        PopulateEmvResponse();
                        DoTransactionFinalization();
                    }
                    return true;

                // Magnetic-stripe contactless always goes online, through DoAuthorization.
                case EmvInsertSwipeCommandStatus.ContactlessMsdInserted:  // mag-stripe contactless (payWave MSD)
                    _transactionContext.PaymentState.CardEntryMode = CardEntryMode.ricc;
                    _transactionContext.PaymentOptions.ChipData = ParseDolData(response.Data, ContactlessOnlineDolTags);
                    LogChipData("Contactless Online DOL", _transactionContext.PaymentOptions.ChipData);
                    PopulateEmvResponse();
                    // As in the other chip branches, an aborted operation is torn down and no
                    // card read event is raised.
                    if (this.CurrentOperation.IsAborted)
                    {
                        TearDownPaymentOperation(true);
                        return true;
                    }
                    TryRaisePaymentCardReadEvent(DoAuthorization);
                    return true;

                // Needs AID auto-select to be enabled. The chosen AID is sent back, and this same
                // handler then processes the reply, so selection can repeat.
                case EmvInsertSwipeCommandStatus.SelectApplications:  // app select needed
                    if (!_ramConfig.AidAutoSelectOn)
                    {
                        return AbortRead(MsrOperationResult.DeviceError, "AID Selection message sent from device, but is not enabled.");
                    }
                    byte[] chosenAid = ExtractApplicationSelectionChoice(response.Data);
                    if (chosenAid == null)
                    {
                        return AbortRead(MsrOperationResult.DeviceError, "Device returned 0 aids to choose during final AID selection.");
                    }
                    return this.SendAsyncEmvCommand(new StandardRamCommands.EmvFinalApplicationSelectionEmvCommand(chosenAid), HandleEmvInitialResponse);

                default:
                    AbortRead(MsrOperationResult.DeviceError, "Unknown EMV response status: " + status.ToString("X2"));
                    return true;
            }
        }

        /// <summary>
        /// Without BIN list support, the card-read event leads straight to DoAuthorization.
        /// Otherwise the device is first queried for a BIN list index, and HandleBinLookupResponse
        /// continues from there.
        /// </summary>
        private void ContinueSwipeOrKeyedTransaction()
        {
            if (!_compatability.SupportsBinList)
            {
                TryRaisePaymentCardReadEvent(DoAuthorization);
                return;
            }

            var getBinListCommand = new StandardRamCommands.GetBinListIndexCommand();
            SendAsyncSimpleCommand(getBinListCommand, HandleBinLookupResponse);
        }

        /// <summary>
        /// The external selector chooses among the parsed AID strings. If it returns null, the
        /// device's lowest-numbered priority AID is used instead. With zero AIDs that fallback is
        /// null, and the caller aborts.
        /// </summary>
        private byte[] ExtractApplicationSelectionChoice(byte[] responseData)
        {
            LogMessage(Logging.MsrLogLevel.Verbose, "Received Application Selection data");
            byte[] highestPriorityAidFromDevice = null; //Need this to set aside for reporting purposes if we fail to select a good match
            IDictionary<string, byte[]> aidSelectionValues = ParseAidSelections(responseData, out highestPriorityAidFromDevice);
            string chosenAid = _ramConfig.ExternalAidSelector.SelectAid(aidSelectionValues.Keys);
            if (chosenAid == null)
            {
                LogMessage(Logging.MsrLogLevel.Information, "No matching aids found, using highest priority aid from device");
                return highestPriorityAidFromDevice;
            }
            return aidSelectionValues[chosenAid];
        }

        /// <summary>
        /// Layout: byte 1 holds the count, and entries start at offset 2. Each entry is a length,
        /// the AID bytes, a label length, the label, and one priority byte. Example:
        /// [?,1,2,a,b,3,x,y,z,5] gives AID ab with priority 5. Lower values win, and ties keep the
        /// earliest entry. A repeated AID string throws from Dictionary.Add.
        /// </summary>
        private IDictionary<string, byte[]> ParseAidSelections(byte[] responseData, out byte[] highestPriorityAidFromDevice)
        {
            Dictionary<string, byte[]> aidSelectionValues = new Dictionary<string, byte[]>();
            // Starting above any byte value means the first entry always becomes the best so far.
            short bestAidPriority = short.MaxValue;
            highestPriorityAidFromDevice = null;
            int i = 0;
            int numberOfAids = responseData[1];
            int offset = 2;
            while (i < numberOfAids)
            {
                int tagLength = responseData[offset];
                offset++;
                byte[] aid = new byte[tagLength];
                Array.Copy(responseData, offset, aid, 0, tagLength);
                string aidString = RamUtil.PrintableString.CreateRawStringNoBrackets(aid);
                offset += tagLength;
                tagLength = responseData[offset];
                offset++;
                // skip the label
                offset += tagLength;
                short aidPriority = responseData[offset];
                if (aidPriority < bestAidPriority)
                {
                    bestAidPriority = aidPriority;
                    highestPriorityAidFromDevice = aid;
                }
                offset++;

                aidSelectionValues.Add(aidString, aid);
                i++;
            }

            return aidSelectionValues;
        }

        /// <summary>
        /// Throws MsrFailureException if the card data or a matching AID entry is missing. The host
        /// tag message goes out only after both checks pass.
        /// </summary>
        private void SendContinueEmvMessage()
        {
            if (_transactionContext.PaymentOptions.ChipData == null)
            {
                throw new MsrFailureException("Chip data was missing!");
            }
            LogChipData("Amount DOL", _transactionContext.PaymentOptions.ChipData);

            // The language tag is decoded as UTF-8 and stripped of NUL padding. Only its first two
            // characters are kept, and a value shorter than two characters leaves the language
            // unchanged.
            string cardholderLanguagePref = Encoding.UTF8.GetString(_transactionContext.PaymentOptions.ChipData[ChipTags.LanguagePreference].Value);
            if (!String.IsNullOrEmpty(cardholderLanguagePref.Trim('\0')))
            {
                string cardholderLangPrefs = cardholderLanguagePref.Trim('\0');
                if (cardholderLangPrefs.Length >= 2)
                {
                    _transactionContext.PaymentState.Language = cardholderLangPrefs.Substring(0, 2);
                    LogMessage(Logging.MsrLogLevel.Information, "Language is now {0}", _transactionContext.PaymentState.Language);
                }
            }

            string aid = RamUtil.PrintableString.CreateRawStringNoBrackets(_transactionContext.PaymentOptions.ChipData[ChipTags.ApplicationIdentifierAIDterminal].Value);
            LogMessage(Logging.MsrLogLevel.Verbose, "AID {0} selected", aid);
            ChipData aidHostData = null;
            foreach (string aidPrefix in _aidData.Keys)
            {
                if (aid.StartsWith(aidPrefix.ToUpperInvariant()))
                {
                    aidHostData = _aidData[aidPrefix];
                    break;
                }
            }
            if (aidHostData == null)
            {
                throw new MsrFailureException("AID data not found");
            }

            // The amount is resent only when PaymentOptions.Amount is set and differs from the
            // amount recorded at start. It is taken from the card's returned data, falling back to
            // TenderAmount.
            var emvSalesDataMessageTags = new List<ChipDataElement>();
            if (_transactionContext.PaymentOptions.Amount.HasValue
                && _transactionContext.PaymentState.OriginalPaymentAmount != _transactionContext.PaymentOptions.Amount.GetValueOrDefault())
            {
                var authorizedAmount = GetTransactionAuthorizedAmountInMinorUnits(_transactionContext.PaymentOptions.ChipData, _transactionContext.PaymentOptions);
                emvSalesDataMessageTags.Add(ChipDataElement.CreateBcd(ChipTags.AmountAuthorisedNumeric, authorizedAmount, 12));
            }
            // DCC code and scale override the values the card negotiated, with the scale sent as a
            // 1-byte binary tag.
            if (!String.IsNullOrEmpty(_transactionContext.PaymentOptions.DccCurrencyCode))
            {
                emvSalesDataMessageTags.Add(ChipDataElement.CreateBcd(ChipTags.TransactionCurrencyCode, _transactionContext.PaymentOptions.DccCurrencyCode));
            }
            if (_transactionContext.PaymentOptions.DccCurrencyScale != null)
            {
                emvSalesDataMessageTags.Add(ChipDataElement.CreateBin(ChipTags.TransactionCurrencyExponent, _transactionContext.PaymentOptions.DccCurrencyScale.GetValueOrDefault(), 1));
            }
            // Host tags for the matched AID are copied only when present. Absent tags are simply
            // omitted, so the message can be empty apart from these overrides.
            if (aidHostData[ChipTags.TerminalCountryCode] != null) emvSalesDataMessageTags.Add(aidHostData[ChipTags.TerminalCountryCode]);

            if (aidHostData[ChipTags.MerchantCategoryCode] != null) emvSalesDataMessageTags.Add(aidHostData[ChipTags.MerchantCategoryCode]);
            if (aidHostData[ChipTags.AcquirerMerchantID] != null) emvSalesDataMessageTags.Add(aidHostData[ChipTags.AcquirerMerchantID]);
            if (aidHostData[ChipTags.ReferralCenterTelephoneNumber] != null) emvSalesDataMessageTags.Add(aidHostData[ChipTags.ReferralCenterTelephoneNumber]);
            if (aidHostData[ChipTags.AcquirerIdentifier] != null) emvSalesDataMessageTags.Add(aidHostData[ChipTags.AcquirerIdentifier]);
            if (aidHostData[ChipTags.MerchantIdentifier] != null) emvSalesDataMessageTags.Add(aidHostData[ChipTags.MerchantIdentifier]);
            if (aidHostData[ChipTags.TerminalCapabilities] != null) emvSalesDataMessageTags.Add(aidHostData[ChipTags.TerminalCapabilities]);
            if (aidHostData[ChipTags.TerminalFloorLimit] != null) emvSalesDataMessageTags.Add(aidHostData[ChipTags.TerminalFloorLimit]);

            // Each TAC is also stored on PaymentState as a binary-format string for later
            // reporting.
            if (aidHostData[ChipTags.DefaultTAC_Default] != null)
            {
                ChipDataElement tag = aidHostData[ChipTags.DefaultTAC_Default];
                emvSalesDataMessageTags.Add(tag);
                _transactionContext.PaymentState.TACDefault = ChipTags.Formats.b.GetStringValue(tag);
            }

            if (aidHostData[ChipTags.DefaultTAC_Denial] != null)
            {
                ChipDataElement tag = aidHostData[ChipTags.DefaultTAC_Denial];
                emvSalesDataMessageTags.Add(tag);
                _transactionContext.PaymentState.TACDenial = ChipTags.Formats.b.GetStringValue(tag);
            }

            if (aidHostData[ChipTags.DefaultTAC_Online] != null)
            {
                ChipDataElement tag = aidHostData[ChipTags.DefaultTAC_Online];
                emvSalesDataMessageTags.Add(tag);
                _transactionContext.PaymentState.TACOnline = ChipTags.Formats.b.GetStringValue(tag);
            }

            AddOnlinePinKeyIndexTag(emvSalesDataMessageTags);

            var chipData = new ChipData(emvSalesDataMessageTags);
            LogChipData("EMV Transaction Tags", chipData);
            // The device's reply to the transaction data is handled by
            // HandleEmvContinuationResponse.
            var emvSalesDataCommand = new StandardRamCommands.EmvTransactionDataEmvCommand(chipData.SerializeTLV());
            this.SendAsyncEmvCommand(emvSalesDataCommand, HandleEmvContinuationResponse);

        }

        /// <summary>
        /// Valid indexes are 1 to 4, sent as 8-digit BCD. Other values are logged as errors, and
        /// the tag list is left unchanged.
        /// </summary>
        private void AddOnlinePinKeyIndexTag(List<ChipDataElement> tags)
        {
            ushort onlinePinKey = _ramConfig.DefaultOnlinePinKeyIndex;
            if (onlinePinKey >= 1 && onlinePinKey <= 4)
            {
                tags.Add(ChipDataElement.CreateBcd(ChipTags.OnlinePinKeyIndex, onlinePinKey, 8));
            }
            else
            {
                LogMessage(Logging.MsrLogLevel.Error, "Failed to set Online Pin key index, invalid value: {0}", onlinePinKey);
            }
        }

        #region Configuration
        public const int IOCTL_RAM_WRITE_FILE = 0x0101000A;
        public const int IOCTL_RAM_RAW_COMMAND = 0x0101002E;
        public const int IOCTL_RAM_LIST_FILE = 0x01010035;
        public const int IOCTL_RAM_DELETE_FILE = 0x0101003A;
        public const int IOCTL_RAM_UPDATE_EMV_SETTINGS = 0x01010052;
        public const int IOCTL_RAM_PRINT_MESSAGE = 0x0101003E;
        public const int IOCTL_RAM_READ_CONFIG = 0x10005;
        public const int IOCTL_RAM_WRITE_CONFIG = 0x10006;
        public const int IOCTL_RAM_CYCLE_OFFLINE = 0x01010046;
        public const int IOCTL_RAM_READKEYPRESS = 0x0101005F;
        #endregion

        #region Files

        /// <summary>
        /// Every full path repeats the HOST_FOLDER prefix as a literal instead of building on the
        /// constant.
        /// </summary>
        private const string HOST_FOLDER = "/HOST/";
        private const string RAM_CONFIG_INI = "/HOST/RAMCONFIG.INI";
        private const string EMV_CONFIG_INI = "/HOST/EMV.INI";
        private const string BIN_LIST_INI = "/HOST/BINLIST.INI";
        private const string PROMPT_PREFIX = "/HOST/PROMPT.";

        /// <summary>
        /// Each entry pairs a tag with a length, and these lists are passed to ParseDolData. This
        /// one is used for contact insertion, ContactlessResponseDolTags for contactless EMV, and
        /// ContactlessOnlineDolTags for magnetic-stripe contactless.
        /// </summary>
        internal static readonly List<RamUtil.TagData> AmountDolTags = new List<RamUtil.TagData>()
        {
            new RamUtil.TagData(ChipTags.AuthorisationResponseCode, 2),
        };

        internal static readonly List<RamUtil.TagData> OnlineDolTags = new List<RamUtil.TagData>()
        {
            new RamUtil.TagData(ChipTags.ApplicationPrimaryAccountNumberPAN, 10),
            new RamUtil.TagData(ChipTags.ApplicationExpirationDate, 2),
            new RamUtil.TagData(ChipTags.CardholderName, 26),
            new RamUtil.TagData(ChipTags.ProcessReason, 1),
            new RamUtil.TagData(ChipTags.PointofServicePOSEntryMode, 1),
            new RamUtil.TagData(ChipTags.ApplicationTransactionCounterATC, 2),
            new RamUtil.TagData(ChipTags.ContactlessBrandData, 4),
            new RamUtil.TagData(ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber, 1),
            new RamUtil.TagData(ChipTags.ApplicationVersionNumber1, 2),
            new RamUtil.TagData(ChipTags.TerminalTransactionQualifier, 4),
            new RamUtil.TagData(ChipTags.InterfaceDeviceIFDSerialNumber, 24),
            new RamUtil.TagData(ChipTags.KernelTransactionIdentifier, 16),
            new RamUtil.TagData(ChipTags.MagTrack2EquivalentData, 24),
            new RamUtil.TagData(ChipTags.PrioritizedMSDKernels, 1),
            
        };

        internal static readonly List<RamUtil.TagData> ResponseDolTags = new List<RamUtil.TagData>()
        {
            new RamUtil.TagData(ChipTags.CryptogramInformationData, 1),
            new RamUtil.TagData(ChipTags.AuthorisationResponseCode, 2),
            new RamUtil.TagData(ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber, 1),
        };

        internal static readonly List<RamUtil.TagData> ContactlessResponseDolTags = new List<RamUtil.TagData>()
        {
            new RamUtil.TagData(ChipTags.ProcessReason2, 1),
        };

        internal static readonly List<RamUtil.TagData> ContactlessOnlineDolTags = new List<RamUtil.TagData>()
        {
            new RamUtil.TagData(ChipTags.ContactlessMSDProfileIndication, 1),
        };
        #endregion

        #region AID Data

        internal const string INI_AID_DEFAULTS = "AID:Defaults:";
        internal const string INI_CONTACT_AID = "AID:";
        internal const string INI_CONTACTLESS_AID = "CLESSAID:";
        private const string AidDataFileName = "/AidData.dat";
        private const byte AidDataFileVersionNumber = 2;
        private const int MaxDataFileLength = 1024;

        #endregion

        private readonly RamCommManager dev;
        private readonly string devpath;

        /// <summary>
        /// Device capability flags read during payment to gate merchant choice routing, SCA
        /// restarts and BIN list lookups.
        /// </summary>
        internal Compatibility _compatability;
        private StandardRamCommands.ReadVersionResponse _versionData;
        private StandardRamCommands.ReadCapabilitiesResponse _capabilitiesData;
        private StandardRamCommands.BatteryResponse _batteryStatus;
        private StandardRamCommands.DfsStatusResponse _dfsStatus;

        private const int MAX_PRINT_COLUMNS = 42;

        private bool _screenSaverOn;

        private Predicate<byte[]> _syncReply_match;
        private byte[] _syncReply_reply;
        private SendMessageOptions _sendMessageOptions;
        private ResponseHandler _asyncResponseHandler;
        private bool _asyncCommandIsEmv;
    }
}
