/*
 * Runs the card-reader side of a "fake transaction", handles chip insert and remove notices, and
 * wraps several RBA request/reply exchanges. A card read during the fake transaction goes to
 * HandleFakeTransCardRead. Failed reads are classified and either handed to chip fallback or
 * retried until a counter runs out. Good swipes pass a BIN check, an optional card-read event and
 * Interac MAC preparation before the authorize event is raised. 09 messages update _cardInserted
 * and act on _cardRemovalAction, which earlier steps set to choose what happens when the card
 * leaves the slot. The rest sends numbered RBA messages and parses their replies: file read, find
 * and delete, PIN and MAC key loading, MAC calculation and signature block retrieval.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Messages;
using FindFileRequest = MsrLib.Rba.FindFileRequest;

namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IRbaDevice
    {
        //
        // This section handles the 'fake transaction' we start at the end of every transaction
        // It can display questions, such as a tip question, and it can also check to see if
        // a swiped card's bin number is in a list of bins that force actually taking payment.
        // 
        bool HandleFakeTransBinCheck(MsrOperationEventFields flds)
        {
            // Decides which card type the fake transaction continues with and whether it may go
            // on. Every false return has already aborted the read or sent 87.100, so the caller
            // only needs to stop.
            string pan = GetVariable(RbaVar_23xCardNumber, DefaultTimeout);
            if (pan == null)
            {
                AbortRead("Cannot read PAN", MsrOperationResult.DriverError);
                return false;
            }

            string svcCode = GetVariable(RbaVar_23xServiceCode, DefaultTimeout);
            if (svcCode == null)
            {
                AbortRead("Cannot read service code", MsrOperationResult.DriverError);
                return false;
            }

            char cardType;
            bool hasChipOrContactlessData;

            // A PAN shorter than six digits skips the BIN lookup: the forced type is used and
            // hasChipOrContactlessData stays false, which clears any active fallback below.
            if (pan.Length >= 6)
            {
                string bin = pan.Substring(0, 6);
                // The first six digits go to the BIN map with the service code, the forced type
                // and a flag that is true when fallback is active or the entry mode is "rfid". The
                // map also reports through its out parameter whether the card carries chip or
                // contactless data.
                cardType = _binMap.GetCardType(bin, svcCode, _forceCardType, (_msrFallback != FallbackMode.NoFallback) || (flds.EntryMode == "rfid"), out hasChipOrContactlessData);

                // The map's answer wins when no type is forced, or when it says chip for a swiped
                // card. Example: a type is forced and the map returns CHIP_CARD_TYPE for a
                // "swiped" read, so chip is selected and the 87.100 branch below stops the
                // transaction.
                if ((_forceCardType == NO_FORCED_CARD_TYPE) || ((cardType == CHIP_CARD_TYPE) && (flds.EntryMode == "swiped")))
                {
                    // Force payment if configured, or if driver thinks the swiped or fallback card is invalid
                    // For all other cases we will use the requested card type.
                    _selectedCardType = cardType;
                }
                else
                {
                    _selectedCardType = _forceCardType;
                }
            }
            else
            {
                hasChipOrContactlessData = false;
                _selectedCardType = _forceCardType;
            }

            // A swiped card that resolves to chip gets no authorize event: false is returned after
            // the message is sent.
            if ((_selectedCardType == CHIP_CARD_TYPE) && (flds.EntryMode == "swiped"))
            {
                // Chip read has already displayed a message with long-form error text
                // so sending 87.100 will avoid showing any error text on the LCD.
                SendMessage("87.100");
                return false;
            }

            // Example: a fallback swipe is in progress, but the BIN map reports no chip or
            // contactless data. Fallback is reset to NoFallback, so the swipe continues as an
            // ordinary one.
            if ((!hasChipOrContactlessData) && (_msrFallback != FallbackMode.NoFallback))
            {
                LogMessage(MsrLogLevel.Warning, "Fallback swipe indicates non-chip card; clearing fallback indicator");
                SetFallbackMode(FallbackMode.NoFallback);
            }

            return true;
        }

        private FakeTransCardReadErrorClass ClassifyFakeTransCardReadError(string raw_message)
        {
            FakeTransCardReadErrorClass classification;

            // The read method is taken from index 4 of the raw message. Anything too short to have
            // that index counts as a bad swipe.
            if (raw_message.Length <= 4)
            {
                return FakeTransCardReadErrorClass.BadSwipe;
            }

            // '1' maps to BadSwipe and 'S' to BadChip. '?' needs a device query to tell chip from
            // contactless. Any other character falls back to BadSwipe.
            char method = raw_message[4];
            if (method == '1')
            {
                // Some kind of swipe problem; it might be either an unreadable track or a bad LRC. Either
                // way, lie to the customer and say we didn't check the right track or direction.
                classification = FakeTransCardReadErrorClass.BadSwipe;
            }
            else if (method == 'S')
            {
                classification = FakeTransCardReadErrorClass.BadChip;
            }
            else if (method == '?')
            {
                // The RBA firmware doesn't indicate whether a contactless or chip read was performed, so we
                // need to figure it out.
                if (QueryChipCardInserted())
                {
                    classification = FakeTransCardReadErrorClass.BadChip;
                }
                else
                {
                    classification = FakeTransCardReadErrorClass.BadContactless;
                }
            }
            else
            {
                // Invalid response; assume the swipe read failed
                classification = FakeTransCardReadErrorClass.BadSwipe;
            }
            return classification;
        }

        //
        // These functions are for management of messages sent to the LCD
        //
        private void DisplayMsgForm(int prompt)
        {
            // Shows the MSG.K3Z form with PROMPTLINE1 replaced by a numeric prompt. The string
            // overload below passes the prompt id with an extra false argument instead.
            DisplayForm("MSG.K3Z", new FormTextOverride("PROMPTLINE1", prompt));
        }

        private void DisplayMsgFormWithDelay(int prompt, int displayTimeMs)
        {
            // Thread.Sleep blocks the calling thread for the whole display time. A value of zero
            // or less shows the form without waiting.
            DisplayMsgForm(prompt);
            if (displayTimeMs > 0)
            {
                System.Threading.Thread.Sleep(displayTimeMs);
            }
        }

        private void DisplayMsgForm(string promptId)
        {
            DisplayForm("MSG.K3Z", new FormTextOverride("PROMPTLINE1", promptId, false));
        }
        //-----

        /// <summary>
        /// Attempt to find the correct multisensory chime configuration based on card brand determined by
        /// cached chip data if found, else by Pan, display the multi-sensory form and wait the configured time.
        /// </summary>
        /// <returns>true if display was found and displayed, false if not.</returns>
        bool TryDisplayMultiSensoryTimeForm(string cardNumber)
        {
            CardBrand brand;
            ChipDataElement data;
            // EMV tag 0x84 (the AID) in the cached chip data takes priority for the brand lookup.
            // The PAN's BIN is used only when that tag is absent.
            if (_cachedChipData.TryGetElement(0x84, out data))
            {
                brand = _emvAidBrandMap.GetBrandForAid(data.StringValue);
            }
            else
            {
                brand = RbaLib.Utilities.BinMap.GetBrand(cardNumber);
            }
            Upp.MultiSensoryChimeConfiguration multiSensoryChimeConfiguration;
            // A brand with no chime configuration returns false without showing anything or
            // sleeping. In the return path of OnCardRemovedAfterTransaction, the caller then shows
            // the plain approved screen instead.
            if (_multiSensoryChimeConfiguration.TryGetValue(brand, out multiSensoryChimeConfiguration))
            {
                DisplayForm(multiSensoryChimeConfiguration.ApprovedForm, new FormTextOverride("PROMPTLINE1", RbaPrompt_Approved, false));
                // The wait happens here, so callers add no delay of their own after a true result.
                Thread.Sleep(multiSensoryChimeConfiguration.DisplayTime);
                return true;
            }

            return false;
        }

        private void DisplayApprovedScreen()
        {
            DisplayMsgForm(RbaPrompt_Approved);
        }

        private void DisplayApprovedScreenWithDelay(int displayTimeMs)
        {
            DisplayMsgFormWithDelay(RbaPrompt_Approved, displayTimeMs);
        }

        private void DisplayDeclinedScreenWithDelay(int displayTimeMs)
        {
            DisplayMsgFormWithDelay(RbaPrompt_Declined, displayTimeMs);
        }

        private void DisplayInvalidPinScreen()
        {
            DisplayMsgForm(RbaPrompt_InvalidPin);
        }

        void HandleFakeTransCardRead(MsrOperationEventFields flds, string raw_message)
        {
            // Make the card read result look like a failure. This is necessary for keeping the fake
            // transaction running, but we won't forward the failure event to the app
            if (flds.Result != MsrOperationResult.Success)
            {
                // Only failed reads are classified. A BadChip result leaves the fake transaction
                // to the fallback logic, and every other class counts as a failed swipe.
                FakeTransCardReadErrorClass error_class = ClassifyFakeTransCardReadError(raw_message);

                if (error_class == FakeTransCardReadErrorClass.BadChip)
                {
                    // If this was actually a chip card, exit the fake transaction and let the chip/contactless
                    // read operation handle it.

                    DisplayMsgForm(RbaPrompt_PleaseRemoveCard);

                    // Start fallback - this will retry the chip read if it's still in the slot,
                    // fallback if downgraded chip-only read, or restart the read if contactless
                    if (StartTechnicalFallback())
                    {
                        // This action is carried out later by OnCardRemovedAfterTransaction, when
                        // a 09 message reports the card removed.
                        _cardRemovalAction = CardRemovalAction.StartFallback;
                    }
                    else
                    {
                        // Anticipated event has been cancelled - if the card is removed after we
                        // return to the OnDemand screen, that means the user successfully backed out
                        // of the transaction.
                        _cardRemovalAction = CardRemovalAction.RestartTransaction;
                    }

                    // The chip path returns before _fakeTransDeathCounter is decremented, so chip
                    // failures do not use up swipe retries.
                    return;
                }
                else
                {
                    // Anything else and we consider it a bad swipe (or contactless tap, if configured).)
                    // Once the failed swipe count has been exhausted, tell the user the transaction has
                    // been canceled.
                    if (--_fakeTransDeathCounter >= 0)
                    {
                        // Reached while the pre-decremented counter is still zero or more.
                        // Example: a counter of 2 allows restarts at 1 and at 0, and the third
                        // failure drops it to -1 and takes the else branch.
                        StartFakeTransaction(false);
                    }
                    else
                    {
                        LogMessage(MsrLogLevel.Warning, "Too many failed read attempts, killing transaction");

                        // The cancelled prompt appears only in alternate on-demand mode and only
                        // while InTransaction is true. Otherwise the state is cleared with no
                        // extra prompt.
                        if (rbacfg_AlternateOnDemandMode == true)
                        {
                            if (InTransaction)
                            {
                                DisplayMsgForm(RbaPrompt_TransactionCancelled);
                            }
                        }

                        // Send the card read complete event to the app, then clear state
                        OnOperationEvent(flds);
                        ExitTransactionState();
                    }

                    return;
                }
            }

            // A "ricc" entry mode ends handling here, with no event and no further state change.
            if (flds.EntryMode == "ricc")
            {
                return;
            }

            // The synthetic string has 'I' at index 9, so Handle09Message takes the normal
            // chip-inserted path through OnCardInserted(false). That path marks the card inserted,
            // sets the removal action to EndTransaction and clears cached chip data before the
            // initiation message goes out.
            if (flds.EntryMode == "icc")
            {
                // Pretend a chip card has been inserted, then send the transaction initiation message
                Handle09Message("09.020200I");
                SendMessage(TransactionInitiationMessage);
                return;
            }

            // A false result means HandleFakeTransBinCheck has already aborted the read or sent
            // 87.100. Nothing else is done here.
            if (!HandleFakeTransBinCheck(flds))
            {
                return;
            }

            // The successful read is turned into a non-final, unspecified result with card type
            // "credit". RaiseFakeTransAuthorizeEvent may later replace the card type with
            // PaymentOptions.ForceCardType.
            flds.Result = MsrOperationResult.Unspecified;
            flds.CardType = "credit";
            flds.OperationComplete = false;

            // With the card-read event enabled, prompt 2 is shown and the authorize event waits
            // for faketrans_cardRead_EventComplete. flds is passed as user data so that callback
            // can pick it up.
            if (_paymentOptions.EnableCardReadEvent)
            {
                DisplayMsgForm(2);
                RaisePaymentCardReadEvent(flds, faketrans_cardRead_EventComplete, flds);
            }
            else
            {
                // if card read event is disabled, raise authorize event directly
                RaiseFakeTransAuthorizeEvent(flds);
            }
        }

        void faketrans_cardRead_EventComplete(MsrEventInternalCallbacks obj)
        {
            // The callback object is cast to CardReadEventCallbacks. Only the Complete state
            // continues; any other state ends the call without raising the authorize event.
            CardReadEventCallbacks cb = (CardReadEventCallbacks)obj;
            if (cb.EventState == MsrEventState.Complete)
            {
                // If do_CardRead_EventComplete returns false, the authorize event is not raised
                // from this callback.
                if (!do_CardRead_EventComplete(cb, false))
                {
                    return;
                }

                MsrOperationEventFields flds = (MsrOperationEventFields)cb.UserData;
                flds.EventCallbacks = null; // avoid sending event twice
                RaiseFakeTransAuthorizeEvent(flds);
            }
        }

        protected override void EnableUserCancel()
        {
            // Clears DisableUserCancel in the stored payment options, so later reads of those
            // options see user cancel enabled.
            this._paymentOptions.DisableUserCancel = false;
        }

        void RaiseFakeTransAuthorizeEvent(MsrOperationEventFields flds)
        {
            // The tender amount from the payment options becomes the authorize amount. A non-empty
            // ForceCardType then overrides the "credit" set in HandleFakeTransCardRead.
            flds.EventType = MsrEventType.Authorize;
            flds.TransactionAmount = _paymentOptions.TenderAmount;

            // if in swipe only mode, will need to override card type with what was passed in options
            if (!String.IsNullOrEmpty(_paymentOptions.ForceCardType))
            {
                flds.CardType = _paymentOptions.ForceCardType;
            }

            // ProcessBeforeAuthorize may abort the read, for example when Interac session keys are
            // missing. In that case neither the authorize event nor the prompt reset below
            // happens.
            if (!ProcessBeforeAuthorize(flds))
            {
                return;
            }

            OnOperationEvent(flds);

            // restore original message
            DisplayForm("MSG.K3Z", new FormTextOverride("PROMPTLINE1", 11));
        }

        // the reply data is posted from this method.
        void ScheduleApc(string description, WaitCallback apcMethod)
        {
            // The callback is not run here. It is wrapped in a MessageInfo and posted to
            // _eventQueue, which runs it later.
            _eventQueue.PostEvent(new MessageInfo(description, apcMethod));
        }

        protected override void PostToDispatchThread(DispatchType dt, Action a)
        {
            // The dispatch type's name becomes the queue description, and the WaitCallback
            // argument is ignored.
            ScheduleApc(dt.ToString(), unused => a());
        }

        protected override void VerifyRunningFromDispatchThread()
        {
        }

        bool IsDebitAid(Upp.Emv.EmvTagData emvTags)
        {
            // Null tag data throws. Tag data with no elements, no tag 0x84 or a null AID value
            // returns false before any configuration is read.
            if (emvTags == null)
            {
                throw new ArgumentNullException("emvTags");
            }

            bool isDebitAid = false;

            if (!emvTags.Any)
            {
                return isDebitAid;
            }

            ChipDataElement tag84;
            if (!emvTags.TryGetElement(0x84, out tag84))
            {
                return isDebitAid;
            }

            byte[] aid = tag84.Value;
            if (aid == null)
            {
                return isDebitAid;
            }

            // The kernel setting "emvDebitAidList" takes precedence over rbacfg_debit_type_aids.
            // If both are empty, the AID is not treated as debit.
            string debitAids = MsrLibConfig.GetStringSetting(_kernel, "emvDebitAidList");
            if (String.IsNullOrEmpty(debitAids))
            {
                debitAids = rbacfg_debit_type_aids;
            }

            if (!String.IsNullOrEmpty(debitAids))
            {
                isDebitAid = AidListCheck.IsAidOnList(aid, debitAids);
            }

            LogMessage(MsrLogLevel.Verbose, "IsDebitChipCard:{0}", isDebitAid);
            return isDebitAid;
        }

        string GetCardTypeValue(Upp.Enums.UppPaymentType paymentType, bool isValidPinData, bool isEmv, Upp.Emv.EmvTagData tagData)
        {
            switch (paymentType)
            {
                // A DEBIT payment reports "debit" only when IsCardTypeDebit agrees. Otherwise it
                // is reported as "credit".
                case Upp.Enums.UppPaymentType.DEBIT:
                    {
                        if (IsCardTypeDebit(paymentType, isValidPinData, isEmv, tagData))
                        {
                            return "debit";
                        }

                        return "credit";
                    }

                case Upp.Enums.UppPaymentType.CREDIT:
                    return "credit";

                case Upp.Enums.UppPaymentType.EBT_CASH:
                    return "ebtcash";

                case Upp.Enums.UppPaymentType.EBT_FOOD_STAMP:
                    return "ebtfood";

                case Upp.Enums.UppPaymentType.STORE_CHARGE:
                    return "gc";

                // Payment types not listed here map to an empty string, not to null.
                default:
                    return string.Empty;
            }
        }

        bool IsCardTypeDebit(Upp.Enums.UppPaymentType paymentType, bool isValidPinData, bool isEmv, Upp.Emv.EmvTagData tagData)
        {
            // Rules in order: a non-DEBIT type gives false, and valid PIN data gives true. For
            // EMV, missing tags give false, a missing AID gives true, and an AID configured with
            // AllowPINBypass gives false. A non-EMV card without a PIN gives false.
            if (paymentType != Upp.Enums.UppPaymentType.DEBIT)
            {
                return false;
            }

            if (isValidPinData)
            {
                return true;
            }

            if (isEmv)
            {
                if (tagData == null || !tagData.Any)
                {
                    LogMessage(MsrLogLevel.Warning, "IsCardTypeDebit() called for an EMV card and EMV tag data is missing");
                    return false;
                }

                ChipDataElement tag84;
                if (!tagData.TryGetElement(0x84, out tag84))
                {
                    return true;
                }

                Upp.Emv.EmvAidConfiguration emvAidConfiguration;
                // Example: an EMV DEBIT card with no PIN whose AID has AllowPINBypass set returns
                // false here, so GetCardTypeValue reports "credit".
                if (_emvAidConfigurations.TryGetValue(tag84.StringValue, out emvAidConfiguration) &&
                    emvAidConfiguration.AllowPINBypass)
                {
                    return false;
                }
                return true;
            }

            return false;
        }

        internal List<RbaLib.Upp.Utilities.UppManifestEntry> ReadCrcManifest()
        {
            string diskCrcHash;
            // The CRC hash returned by ReadFile is received but not used for the manifest. A null
            // buffer means the read failed and is passed on as null.
            byte[] buffer = ReadFile("/HOST/manifestcrc.txt", out diskCrcHash);
            if (buffer == null)
            {
                return null;
            }

            int j = 0;
            List<RbaLib.Upp.Utilities.UppManifestEntry> list = new List<RbaLib.Upp.Utilities.UppManifestEntry>();
            while (j < buffer.Length)
            {
                // Each pass reads five tokens starting at j, and the out argument moves j past
                // them. The loop therefore ends only when GetResponseTokens has advanced j to the
                // end of the buffer.
                string[] tokens = RbaLib.Upp.Utilities.Utils.GetResponseTokens(buffer, j, 5, out j);
                // The second and third tokens are joined with one space into a single field, and
                // every entry gets false as its last argument.
                list.Add(new RbaLib.Upp.Utilities.UppManifestEntry(tokens[0], tokens[1] + " " + tokens[2], tokens[3], tokens[4], false));
            }

            return list;
        }

        static bool Is65Response(string s)
        {
            // Used as the reply filter for the 65 file-read requests below.
            return s.StartsWith("65.");
        }

        internal byte[] ReadFile(string file, out string hash)
        {
            hash = null;

            // Firmware flagged as unable to read files gets null back without any request being
            // sent.
            if (IsCompatFlagActive(CompatFlags.DoesNotSupportFileRead))
            {
                LogMessage(MsrLogLevel.Error, "ReadFile() not supported on this version of RBA");
                return null;
            }

            if (string.IsNullOrEmpty(file))
            {
                return null;
            }

            List<byte> buffer = new List<byte>();
            RetrieveFileRequest.FormatType formatType = RetrieveFileRequest.FormatType.PlainText;

            // The first request asks for plain text from the start of the file. Only a reply that
            // starts with "65." is accepted.
            string response = SendMessageWaitReply(
                RetrieveFileRequest.Serialize(
                    GetRbaEncoding(),
                    file,
                    /*directory*/ null,
                    RetrieveFileRequest.RecordType.StartFileFromTheBeginning,
                    formatType),
                DefaultTimeout, Is65Response);

            if (response == null)
            {
                return null;
            }

            RetrieveFileResponse firstResponse = RetrieveFileResponse.Parse(GetRbaEncoding(), RbaEncoding.GetBytes(response), log);
            // A file that cannot be sent as plain text is requested again in Base64. formatType
            // keeps that choice, so every later NextDataBlock request uses the same format.
            if (firstResponse.ReadResult == RetrieveFileResponse.Result.ErrorConvertingToBase64)
            {
                // Retry in base64 format if the file contains binary data
                formatType = RetrieveFileRequest.FormatType.Base64;

                response = SendMessageWaitReply(
                    RetrieveFileRequest.Serialize(
                        GetRbaEncoding(),
                        file,
                        /*directory*/ null,
                        RetrieveFileRequest.RecordType.StartFileFromTheBeginning,
                        formatType),
                    DefaultTimeout, Is65Response);

                if (response == null)
                {
                    return null;
                }

                firstResponse = RetrieveFileResponse.Parse(GetRbaEncoding(), RbaEncoding.GetBytes(response), log);
            }

            // Any result other than FileFound, after the optional retry, returns null with hash
            // still null.
            if (firstResponse.ReadResult != RetrieveFileResponse.Result.FileFound)
            {
                return null;
            }

            buffer.AddRange(firstResponse.FilePart);
            // The hash is upper-cased and left-padded with zeros to eight characters. Example:
            // "1a2b3" becomes "0001A2B3".
            hash = firstResponse.FileHash.ToUpper().PadLeft(8, '0');

            // Blocks 2 to TotalBlocks are fetched in order. A one-block file skips the loop, and a
            // null reply in the middle returns null and drops the data read so far.
            for (int i = 2; i <= firstResponse.TotalBlocks; i++)
            {
                response = SendMessageWaitReply(
                    RetrieveFileRequest.Serialize(
                        GetRbaEncoding(),
                        file,
                        /*directory*/ null,
                        RetrieveFileRequest.RecordType.NextDataBlock,
                        formatType),
                    DefaultTimeout, Is65Response, SendMessageOptions.NoTrace);

                if (response == null)
                {
                    return null;
                }
                RetrieveFileResponse agg = RetrieveFileResponse.Parse(GetRbaEncoding(), RbaEncoding.GetBytes(response), log);
                if (agg.ReadResult != RetrieveFileResponse.Result.FileFound)
                {
                    ThrowLastError("ReadFile_Loop");
                }
                // Each reply must carry the block number just requested. A mismatch or a
                // non-FileFound result goes to ThrowLastError instead of appending data.
                if (agg.CurrentBlock != i)
                {
                    ThrowLastError("ReadFile_UnexpectedBlock");
                }

                buffer.AddRange(agg.FilePart);
            }

            return buffer.ToArray();
        }

        protected override bool IsForcedEntryModeSupported(string entryMode)
        {
            // Only a missing entry mode or "keyed" is reported as supported for forced entry.
            if (String.IsNullOrEmpty(entryMode) || entryMode == "keyed")
            {
                return true;
            }

            return false;
        }

        protected override MsrDeviceDriverBase.MsrDeviceDisplayOperation CreateDisplayOperation(DisplayOptions options)
        {
            return new RbaDisplayOperation(this, options);
        }

        //
        // This set of methods track the state of the the contactless slot, so we can handle removal of
        // chip/contactless cards. (0x09 message)
        //
        void Handle09Message(Object message)
        {
            // This overload casts to string and logs every exception at Critical level instead of
            // rethrowing. A non-string argument ends up in the same catch.
            try
            {
                Handle09Message((string)message);
            }
            catch (Exception e)
            {
                log.LogMessage(MsrLogLevel.Critical, "Internal error in Handle09Message() request: {0}", e);
            }
        }

        void Handle09Message(string message)
        {
            // The message must be at least ten characters long unless positions 3 and 4 hold '9'
            // and '8'. A character at index 9 that matches no case is ignored.
            if (message[3] == '9' && message[4] == '8')
            {
                log.LogMessage(MsrLogLevel.Verbose, "Swipe card inserted");
            }
            else
            {
                switch (message[9])
                {
                    case 'C': // Contactless card tapped
                        TemporarilyDisableContactless();
                        break;
                    case 'P': // Chip card inserted (damaged/invalid card)
                        OnCardInserted(/*isDamagedCard=*/true);
                        break;
                    case 'I': // Chip card inserted
                        OnCardInserted(/*isDamagedCard=*/false);
                        break;
                    case 'R': // Contact/Contactless card removed
                        OnCardRemovedAfterTransaction();
                        break;
                    case 'B': // Bad card read (contactless) or bad card insert (contact/contactless)
                              // Do not continue transaction until card is removed.
                        _hardResetAction = HardResetAction.TransactionEnd_BadRead;
                        break;
                }
            }
        }

        void OnCardInserted(bool isDamagedOrInvalid)
        {
            if (isDamagedOrInvalid)
            {
                log.LogMessage(MsrLogLevel.Verbose, "Chip card inserted (damaged/invalid card)");

                // A damaged card that is still present only disables contactless and returns,
                // leaving the removal action and the chip caches unchanged. If
                // QueryChipCardRemovedEarly returns true, the code falls through to the steps
                // below but leaves _cardInserted false.
                if (!QueryChipCardRemovedEarly())
                {
                    // For damaged/invalid card we need to disable contactless or this can run forever.
                    TemporarilyDisableContactless();
                    return;
                }
            }
            else
            {
                log.LogMessage(MsrLogLevel.Verbose, "Chip card inserted");
                _cardInserted = true;
            }

            // If the transaction was in progress and succeeded, we need to wait until the chip has been removed
            // before we signal completion of the OnDemand transaction
            _cardRemovalAction = CardRemovalAction.EndTransaction;

            // Every insertion that reaches this point ends any fallback mode.
            SetFallbackMode(FallbackMode.NoFallback);

            // Delete decoded TLV data, since it will be refreshed at the very least during fake transaction start
            emvp_02 = emvp_03 = emvp_05 = null;
            _cachedChipData.Clear();
        }

        void OnCardRemovedAfterTransaction()
        {
            log.LogMessage(MsrLogLevel.Verbose, "Chip card removed action=" + _cardRemovalAction.ToString());
            // _cardInserted is cleared before the saved removal action is acted on.
            _cardInserted = false;
            switch (_cardRemovalAction)
            {
                case CardRemovalAction.ContinueEmvReferral:
                    ContinueEmvReferralAfterCardRemoval();
                    break;
                case CardRemovalAction.ContinueQuickChip:
                    ContinueQuickChipAfterCardRemoval();
                    break;
                case CardRemovalAction.EndTransaction:
                    // Sign not required (EF:08 != 0) (or offline approval), but card was online approved
                    if (rbacfg_AlternateOnDemandMode &&
                        (_paymentOptions.PaymentMode == PaymentMode.Purchase) &&
                        _paymentState.AuthorizationStatus.IsApproved())
                    {
                        // In alternate on-demand mode, an approved purchase only gets the brand
                        // chime form and shows nothing when no chime is configured. A return also
                        // falls back to the approved screen. A contactless EMV online decline for
                        // invalid PIN shows the invalid-PIN screen.
                        TryDisplayMultiSensoryTimeForm(_paymentState.PANMasked);
                    }
                    else if (rbacfg_AlternateOnDemandMode &&
                             (_paymentOptions.PaymentMode == PaymentMode.Return) &&
                             _paymentState.AuthorizationStatus.IsApproved())
                    {
                        if (!TryDisplayMultiSensoryTimeForm(_paymentState.PANMasked))
                            DisplayApprovedScreen();

                        // TryDisplayMultiSensoryTimeForm handles delays as needed, no need to insert more delays here.
                    }
                    else if (emvp_05 != null && emvp_05.IsContactlessEmv &&
                        _paymentState.AuthorizationStatus == AuthorizationStatus.OnlineDeclineInvalidPIN)
                    {
                        DisplayInvalidPinScreen();
                    }
                    // Every EndTransaction removal leaves the transaction state here, whichever
                    // screen was shown above.
                    ExitTransactionState();
                    break;
                case CardRemovalAction.StartFallback:
                    // Fallback processing starts on removal only if _hardResetAction is not
                    // already StartFallback. Otherwise the removal does nothing.
                    if (_hardResetAction != HardResetAction.StartFallback)
                    {
                        StartFallbackProcessing();
                        break;
                    }
                    break;
                case CardRemovalAction.RestartTransaction:
                    // RestartTransaction occurs when we have canceled the MSR device operation during ONDEMAND
                    // EMV referral, we need to restart the OnDemand transaction from the start screen.
                    RestartCurrentTransaction();
                    break;
                case CardRemovalAction.WaitForSignature:
                    // Display any configured multi sensory chimes.
                    TryDisplayMultiSensoryTimeForm(_paymentState.PANMasked);
                    // The chime form, when one is configured, blocks for its display time before
                    // the signature check runs.
                    WaitForSigaturePrompt();
                    break;
            }
        }

        void WaitForSigaturePrompt()
        {
            bool isSigParamEnabled;
            // An unknown selected type '?' is looked up as 'B'. The signature prompt is shown
            // unless the character at CARDS_DAT_SIGCAP_OPTION_IDX in that type's cards
            // configuration is '1'.
            char cardType = _selectedCardType == '?' ? 'B' : _selectedCardType;
            string cardsDat = GetCardsDatConfig(cardType);
            isSigParamEnabled = cardsDat[CARDS_DAT_SIGCAP_OPTION_IDX] != '1';
            if (isSigParamEnabled)
            {
                _displayApprovedScreenAfterSignature = true;
                DisplaySignaturePrompt();
            }
        }

        static bool Is03xResponse(string s)
        {
            return s.StartsWith("03.");
        }

        static bool Is80xResponse(string s)
        {
            return s.StartsWith("80.");
        }

        void LoadMacKey(string macKey)
        {
            // The key is only stored, upper-cased, and is not sent to the device. CalculateMac
            // uses its length to choose between the single-key and double-key command.
            _macSessionKey = macKey.ToUpperInvariant();
        }

        bool TryLoadPinKey(string pinKey, out string result)
        {
            // Load Encrypted PIN key (03.<encrypted key>)
            string request = "03." + pinKey.ToUpperInvariant();
            // No reply goes to ThrowLastError. A reply shorter than four characters, or without
            // '0' at index 3, returns false and leaves the reply in result for the caller's error
            // text.
            result = SendMessageWaitReply(request, DefaultTimeout, Is03xResponse);
            if (result == null)
            {
                ThrowLastError("LoadPinKey");
            }

            if (result.Length < 4 || result[3] != '0')
            {
                return false;
            }
            return true;
        }

        void LoadPinKey(string pinKey)
        {
            string result;
            // Only the last call with pinKey decides the outcome. The middle call's result is
            // ignored, and a second failure throws with the last reply included.
            if (!TryLoadPinKey(pinKey, out result))
            {
                //cancel pin and retrieve card so pinpad can be loaded with zeros.
                TryLoadPinKey("0000000000000000", out result);
                //If first load fails, try again - it may have been a timing issue.
                if (!TryLoadPinKey(pinKey, out result))
                {
                    throw new MsrFailureException("PIN load failed:" + result);
                }
            }
        }

        static void FormatMacDataForRba(byte[] data, StringBuilder sb)
        {
            int i = 0;
            int start;

            // Bytes outside ESC-delimited sections are Base64-encoded, and the bytes between a
            // pair of ESC bytes are copied as text. Example: "AB", ESC, "x", ESC, "C" becomes
            // "QUI=" + "x" + "Qw==".
            while ((i < data.Length) && ((start = SecretString.IndexOf(data, '\x1B', i)) >= 0))
            {
                if (start > i)
                {
                    sb.Append(Convert.ToBase64String(data, i, start - i));
                }
                start++;
                int end = SecretString.IndexOf(data, '\x1B', start);
                string hw = RbaEncoding.GetString(data, start, end - start);
                sb.Append(hw);
                i = end + 1;
            }

            if (i < data.Length)
            {
                sb.Append(Convert.ToBase64String(data, i, data.Length - i));
            }
        }

        string CalculateMac(byte[] data)
        {
            int buflen;
            // The computed length is only the StringBuilder's starting capacity. Base64 expansion
            // makes the final command longer, and the builder grows as needed.
            bool doubleKey = _macSessionKey.Length == KEY_LENGTH_DOUBLE; // 32 bytes
            if (doubleKey)
            {
                // Calculate MAC (80.1+doublesesskey+00000000+data)
                buflen = 45 + data.Length;  // 80.1 1 + data 32 + 8 '0' + len
            }
            else
            {
                // Calculate MAC (80.1+singlesesskey+data)
                buflen = 21 + data.Length;  // 80.1 1 + data 16 + len
            }

            // Create MAC command for RBA

            StringBuilder dataBuffer = new StringBuilder(buflen);

            // Example: a single-length key gives "80.11" followed by the key and then the data. A
            // double-length key gives "80.12", the key, eight '0' characters and then the data.
            dataBuffer.Append("80.1").Append(doubleKey ? '2' : '1').Append(_macSessionKey);

            if (doubleKey)
            {
                dataBuffer.Append('0', 8);
            }

            FormatMacDataForRba(data, dataBuffer);

            // Send (ex. 80.1<key><data>) (should respond 80.0)
            string result = SendMessageWaitReply(dataBuffer.ToString(), DefaultTimeout, Is80xResponse);
            if (result == null)
            {
                ThrowLastError("CalculateMac");
            }
            // The reply must have '0' at index 3. The MAC is the eight characters that follow the
            // "80.0" prefix.
            if (result.Length < 4 || result[3] != '0')
            {
                throw new MsrFailureException("80.x MAC calculation failed: " + result);
            }
            return result.Substring(4, 8);
        }

        void SetSredMacData(PaymentState state, TeliumSredData sredData)
        {

            // The masked and clear PANs are stored before the session-key check, so they are set
            // even on devices without MAC support.
            state.PANMasked = sredData.maskedpan;
            state.PAN = sredData.GetClearPan(true);

            if (_sessionKeyManager == null)
            {
                // No MAC calculator support on this device
                return;
            }

            string sredPan = sredData.aespan;

            // Each value is wrapped in ESC markers, so FormatMacDataForRba copies "!…!" and ":…:"
            // as text instead of Base64-encoding them.
            state.Track2SredMac = Encoding.ASCII.GetBytes("\x1B!" + sredData.iccarddata + "!\x1B");
            state.PanSredMac = Encoding.ASCII.GetBytes("\x1B:" + sredPan + ":\x1B");
        }

        void SetupInteracSupport()
        {
            // Interac needs the config flag, the Interac keys and a host support object with a MAC
            // calculator. The session key manager is created only after all three are in place,
            // and IsInteracAuthorize stays false until then.
            if (!rbacfg_interac_enabled)
            {
                return;
            }

            if (!_have_interac_keys)
            {
                // No Key Slot 101 which is required for CBC V2 MAC
                return;
            }

            // Check if host support was set from config
            if (HostSupport == null || HostSupport.MacCalculator == null)
            {
                string hostSupportClassName = GetConfigSetting(RbaConfig_HostSupportClass, DefaultTimeout);
                // An empty or single-space class name logs a warning and returns without a session
                // key manager. A name with no factory throws instead.
                if (string.IsNullOrEmpty(hostSupportClassName) || hostSupportClassName == " ")
                {
                    LogMessage(MsrLogLevel.Warning, "Interac is enabled, but no HostSupport is configured");
                    return;
                }

                HostSupportFactoryInternal factory = HostSupportInternal.GetFactory(hostSupportClassName);
                if (factory == null)
                {
                    throw new InvalidOperationException("Invalid host support class: '" + hostSupportClassName + "'");
                }

                HostSupport = factory.CreateInstance(_kernel, logShim, LocalStorageHelper, DeviceInstance.Properties);
            }

            _sessionKeyManager = new RbaSessionKeyManager(this);
        }

        bool IsInteracAuthorize(MsrOperationEventFields f)
        {
            // All four must hold: host support, its MAC calculator, a session key manager and the
            // card type "debit".
            return _hostSupport != null && _hostSupport.MacCalculator != null && _sessionKeyManager != null && f.CardType == "debit";
        }

        bool ProcessBeforeAuthorize(MsrOperationEventFields f)
        {
            // Any positive cashback marks the payment state as cashback. This happens before the
            // host-support check, and nothing here clears the flag again.
            if (f.CashBackAmount.HasValue && f.CashBackAmount.Value > 0)
            {
                _paymentState.CashBackTransaction = true;
            }

            if (_hostSupport == null)
            {
                return true;
            }

            if (IsInteracAuthorize(f))
            {
                // Missing session keys abort the read with MacGenerationError. The false return
                // stops the authorize event.
                if (_sessionKeyManager.KeysNeeded)
                {
                    AbortRead("No session keys available", MsrOperationResult.MacGenerationError);
                    return false;
                }

                _paymentState.InteracMode = true;
                // The host's sequence number is copied to both the event and the payment state.
                // The final amount is set before OnBeforeMacCalculation, and the MAC block is
                // built only after that call.
                f.PosSeqNum = _paymentState.InteracSequenceNumber = _hostSupport.InteracSequenceNumber; // POS_SEQ_NUM data (K)
                _paymentState.FinalPaymentAmount = f.TransactionAmount;
                _hostSupport.OnBeforeMacCalculation(f, _paymentState);

                byte[] transactionMac = _hostSupport.MacCalculator.GetTransactionRequestMacBlock(_paymentState);

                f.Mac = CalculateMac(transactionMac);
            }

            // BeforeAuthorize runs for every authorize that has host support, whether or not it is
            // Interac.
            _hostSupport.BeforeAuthorize(_paymentState, f);
            return true;
        }

        static bool Is64Response(string msg)
        {
            return msg.StartsWith("64.");
        }

        string IoctlDeleteFile(object arg)
        {
            // A string is used directly. Any other argument is cast to object[], and its first
            // element is taken as the file name.
            if (arg is string)
            {
                return IoctlDeleteFile((string)arg);
            }
            else
            {
                return IoctlDeleteFile((object[])arg);
            }
        }

        string IoctlDeleteFile(object[] args)
        {
            return IoctlDeleteFile((string)args[0]);
        }

        string IoctlDeleteFile(string filename)
        {
            // The reply is returned without its three-character "64." prefix, or null when no
            // reply arrived.
            string response = SendMessageWaitReply("64." + filename, DefaultTimeout, Is64Response);
            if (response == null)
            {
                return null;
            }
            return response.Substring(3);
        }

        static bool Is63Response(string msg)
        {
            return msg.StartsWith("63.");
        }

        object IoctlFindFile(object arg)
        {
            // Checks the argument in this order: FindFileRequest, string (wrapped in a one-element
            // array), object[]. Any other type throws.
            FindFileRequest ffrq = arg as FindFileRequest;
            if (ffrq != null)
            {
                return IoctlFindFile(ffrq);
            }

            if (arg is string)
            {
                return IoctlFindFile(new object[] { arg });
            }

            object[] args = arg as object[];
            if (args != null)
            {
                return IoctlFindFile(args);
            }

            throw new InvalidOperationException("Unsupported argument type for IoctlFindFile");
        }

        object[] IoctlFindFile(object[] args)
        {
            FindFileRequest ffrq = new FindFileRequest();
            ffrq.Filename = (string)args[0];

            // A second element, when present, is passed on as the hash algorithm. The result comes
            // back as the array [Result, FileSize, HashValue].
            if (args.Length >= 2)
            {
                // newer versions of the ioctl specify the hash algorithm to use with an index
                ffrq.HashAlgorithm = (string)args[1];
            }

            FindFileResult result = IoctlFindFile(ffrq);
            if (result == null)
            {
                return null;
            }

            return new object[] { result.Result, result.FileSize, result.HashValue };
        }

        internal FindFileResult IoctlFindFile(FindFileRequest request)
        {
            string filename = request.Filename;
            if (filename == null)
            {
                throw new InvalidOperationException("Missing 'filename' key");
            }

            StringBuilder msg = new StringBuilder("63.", 3 + filename.Length);
            msg.Append(filename);

            string hashAlgorithm = request.HashAlgorithm;
            if (hashAlgorithm != null)
            {
                msg.Append(FS);
                // A leading '*' sends the rest of the algorithm string unchanged, and "CRC32" or
                // "crc32" is sent as '1'. Example: "*2" appends "2" after the FS separator.
                if (hashAlgorithm.Length >= 0 && hashAlgorithm[0] == '*')
                {
                    msg.Append(hashAlgorithm, 1, hashAlgorithm.Length - 1);
                }
                else if (hashAlgorithm == "CRC32" || hashAlgorithm == "crc32")
                {
                    msg.Append('1');
                }
                else
                {
                    throw new InvalidOperationException("Invalid HashAlgorithm value");
                }
            }

            string response = SendMessageWaitReply(msg.ToString(), DefaultTimeout, Is63Response);
            if (response == null)
            {
                return null;
            }

            // The reply after "63." is split on FS. The first character is the result code, and
            // the rest of the first field is parsed as the file size.
            string[] fields = response.Substring(3).Split(FS_array);
            FindFileResult result = new FindFileResult();

            result.Result = fields[0][0];
            if (fields[0].Length > 1)
            {
                result.FileSize = Int64.Parse(fields[0].Substring(1));
            }

            if (fields.Length >= 2)
            {
                string hashValue = fields[1];
                // A short hash is left-padded to eight characters. Example: "1F" becomes
                // "0000001F".
                if (hashValue.Length < 8)
                {
                    hashValue = hashValue.PadLeft(8, '0');
                }
                result.HashValue = hashValue;
            }

            return result;
        }

        //
        // SigCap
        //
        public override IMsrSigCapOperation OpenSigCapOperation(SigCapOptions scrd)
        {
            RbaSigCapOperation op = new RbaSigCapOperation(this, scrd);
            // The operation is registered as current before it is returned, so replies that arrive
            // can be routed to it.
            SetCurrentOperation(op);
            return op;
        }

        private MsrOperationEventFields GetSigCapEventData(IMsrOperation currentOperation, String message)
        {
            char sigCapType;
            if (message.Length >= 4)
            {
                // The status character comes from index 3 of the reply. Replies shorter than four
                // characters use '?', which takes the default branch.
                sigCapType = message[3];
            }
            else
            {
                sigCapType = '?';
            }

            MsrOperationEventFields eventData = new MsrOperationEventFields();
            switch (sigCapType)
            {
                // '0' means Enter and success, '1' means Cancel, '6' means BadRequest and any
                // other character means UnknownError. Only '6' and the default branch set
                // OperationComplete.
                case '0':
                    eventData.Key = MsrDeviceKeys.Enter;
                    eventData.Result = MsrOperationResult.Success;
                    break;

                case '1':
                    eventData.Key = MsrDeviceKeys.Cancel;
                    eventData.Result = MsrOperationResult.UserCancel;
                    break;

                case '6':
                    eventData.Result = MsrOperationResult.BadRequest;
                    eventData.ErrorMessage = sigCapType + " Invalid Prompt";
                    eventData.OperationComplete = true;
                    break;

                default:
                    LogMessage(MsrLogLevel.Warning, "20.x response has unexpected response code " + sigCapType);
                    eventData.Result = MsrOperationResult.UnknownError;
                    eventData.ErrorMessage = sigCapType + " status code";
                    eventData.OperationComplete = true;
                    break;
            }
            // Only '0' fetches signature data and becomes a SignatureData event. Example: "20.6"
            // becomes a one-way OperationFailed event with the message "6 Invalid Prompt".
            if (sigCapType == '0')
            {
                eventData.SigCapData = GetSigCapData();
                eventData.EventType = MsrEventType.SignatureData;
                eventData.NotificationType = MsrEventNotificationType.Informational;
            }
            else
            {
                eventData.EventType = MsrEventType.OperationFailed;
                eventData.NotificationType = MsrEventNotificationType.OneWay;
            }
            return eventData;
        }

        private ISigCapData GetSigCapData()
        {
            bool failed = false;

            // The block count is parsed with invariant culture after a 5000 ms variable read. A
            // count of zero marks the result as failed, and an empty signature string is still
            // built.
            int signatureBlockCount = int.Parse(GetVariable(RbaVar_SigBlockCount, 5000), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
            if (signatureBlockCount == 0)
            {
                failed = true;
            }

            StringBuilder sb = new StringBuilder(200 * signatureBlockCount);
            // Every block is appended in index order. An empty block marks the signature as
            // failed, but the loop still reads the remaining blocks.
            for (int i = 0; i < signatureBlockCount; i++)
            {
                string hexString = GetVariable(RbaVar_SigBlock(i), 5000);
                if (hexString.Length == 0)
                {
                    failed = true;
                }

                sb.Append(hexString);
            }

            return RbaSigCapData.Create(sb.ToString(), failed);
        }
    }
}
