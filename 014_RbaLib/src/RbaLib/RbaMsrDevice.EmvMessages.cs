/*
 * Processes the EMV chip messages that an RBA payment terminal sends during a card read, and turns
 * them into card-read and authorize events for the driver's current operation. A 33.02 message is
 * parsed into the shared _cachedChipData. If tags are missing, a 33.10 request is sent, and the
 * reply is routed by emv3310Reason to Got3302Data. That step chooses the payment type and then
 * takes the quick-chip, card-read-event or direct path to DoPost3302Processing.
 * DoPost3302Processing sends any 33.09 parameters, and ContinueAfterChipBegin sends the 04
 * message, whose reply leads to the tender amount being sent. A 33.03 message follows the same
 * cache-then-33.10 pattern into Got3303Data, which raises Authorize or sends the quick-chip 33.04.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MsrLib;
using System.Collections.ObjectModel;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;
using RbaLib.Upp.Emv;
using MsrLib.Logging;
using MsrLib.Rba;

namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IRbaDevice
    {
        /// <summary>
        /// Copies chip-derived card, PIN and encryption data into flds and _paymentState. It
        /// returns false only after it has already called AbortRead. It returns true on success and
        /// also when the parser reports an EMV error, in which case only the payment state has been
        /// updated.
        /// </summary>
        private bool FillInputEventFromChipData(MsrOperationEventFields flds, ChipData cd, RbaChipDataParser cd_parse)
        {
            // Runs before the EMV-error check, so the payment state is updated even for error
            // results.
            FillPaymentStateFromChipData(cd, cd_parse);

            // Leaving early keeps flds without the parsed chip data, PIN or encryption fields, but
            // the caller still treats the result as a success.
            if (cd_parse.IsEmvError)
                return true;

            MsrLibUtil.ParseChipData(flds, cd);


            // The element at 0x1000 holding "0" selects Credit, and any other value selects Debit.
            // Without the element, flds takes whatever account type the payment state already
            // holds.
            ChipDataElement d001_elem = cd[0x1000];
            if (d001_elem != null)
            {
                flds.AccountType = _paymentState.AccountType = d001_elem.StringValue == "0" ? AccountType.Credit : AccountType.Debit;
            }
            else
            {
                flds.AccountType = _paymentState.AccountType;
            }

            // The PIN element's value must be at least KEY_LENGTH_SINGLE characters long, or
            // Substring throws. The KSN is taken only when 20 or more characters follow the PIN
            // block, and exactly the next 20 are used.
            ChipDataElement eftPinElem = cd[0x099];
            if (eftPinElem != null)
            {
                string eftPinValue = eftPinElem.StringValue;
                flds.PinBlock = eftPinValue.Substring(0, KEY_LENGTH_SINGLE);
                if (eftPinValue.Length >= ((KEY_LENGTH_SINGLE) + 20))
                    flds.PinKsn = eftPinValue.Substring(KEY_LENGTH_SINGLE, 20);
            }

            // This status was set by GetEmvEncryptionStatus inside ParseTagDataMessage. Only "2"
            // (SRED data in 0xFF1F) and "11" (colon-separated track data in 0xFF21) are accepted;
            // any other status aborts with DriverError.
            string encryptionStatus = cd_parse.EncryptionStatus;
            if (encryptionStatus == "2")
            {
                ChipDataElement macElem = cd[0xFF1F];
                if (macElem == null)
                {
                    AbortRead("RBA reported SRED encryption, but no data was available.", MsrLib.MsrOperationResult.ReadError);
                    return false;
                }
                string macElemVal = macElem.StringValue;
                TeliumSredData sredData;
                try
                {
                    // ParseTeliumSredData writes its results into flds directly. The MAC data is
                    // stored on _paymentState only when the parse reports success.
                    sredData = TeliumUtil.ParseTeliumSredData(new MsrLib.StringScanner(macElemVal), flds, false);
                    if (!sredData.Success)
                    {
                        AbortRead("SRED parse failed: " + sredData.errorMessage, MsrLib.MsrOperationResult.DriverError);
                        return false;
                    }
                    SetSredMacData(_paymentState, sredData);
                }
                catch (Exception ex)
                {
                    // When the raw value ends with "1B0000000", this is treated as a track-1-only
                    // swipe and the read is aborted with ReadError. Any other exception is logged
                    // and processing continues with an empty TeliumSredData, so the read is not
                    // aborted.
                    LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Unhandled exception in ParseTeliumSredData: {0}", ex);
                    if (macElemVal.EndsWith("1B0000000") == true)
                    {
                        LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Looks like someone swiped a track1-only card");
                        AbortRead("OnGuard requires track 2 but only track1 was read", MsrLib.MsrOperationResult.ReadError);
                        return false;
                    }
                    else
                    {
                        sredData = new TeliumSredData();
                        sredData.errorMessage = ex.Message;
                    }
                }
                // Runs for both a successful parse and the exception-recovery case. In the
                // recovery case the masked PAN comes from the empty TeliumSredData.
                _paymentState.PANMasked = sredData.maskedpan;
            }
            else if (encryptionStatus == "11")
            {
                // Element 0xFF21 must be present, or StringValue throws on the null element. Its
                // value needs at least four colon-separated parts: for "K1:x:y:E1", TrackKsn
                // becomes "K1" and TrackBothEncrypted becomes "E1".
                string encryptedTrackData = cd[0xFF21].StringValue;
                // The masked track 2 is formatted from element 0x2057 by the shared
                // Track2EquivalentFormatter.
                flds.Track2Masked = MsrLib.ChipTags.Track2EquivalentFormatter.Instance.GetStringValue(cd[0x2057]);
                string[] encryptedTrackParts = encryptedTrackData.Split(new char[] { ':' });
                flds.MsrType = "ingenicorba";
                flds.TrackKsn = encryptedTrackParts[0];
                flds.TrackBothEncrypted = encryptedTrackParts[3];
                flds.Encrypted = true;
                flds.EncryptionMode = MsrLib.EncryptionMode.TripleDES;
            }
            else
            {
                AbortRead("Unrecognized encryption algorithm", MsrLib.MsrOperationResult.DriverError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs a 33.01 status message as labeled lines read from fixed character positions, then
        /// runs the quick-chip steps that other code queued through two flags. A character that
        /// matches no case leaves its label without a value or line break, so the next label
        /// continues on the same line.
        /// </summary>
        private void Handle3301Message(string message)
        {
            StringBuilder sb = new StringBuilder();
            // Hacky. They didn't give us a spec.
            if (message.Length < 46)
            {
                // Returning here also skips the flag checks at the end, so a pending quick-chip
                // action stays queued until a 33.01 of at least 46 characters arrives.
                LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "Received too-short 33.01.x message.");
                return;
            }
            sb.Append("* Transaction Type: ");
            // Some positions in this method come from constants with unrelated names
            // (UNIT_DATA_CHARGE_STATUS, UNIT_DATA_MFR_SERIAL_NUMBER, KEY_LENGTH_SINGLE,
            // RbaPrompt_Declined, CARDS_DAT_SIGCAP_OPTION_IDX, KEY_LENGTH_DOUBLE). The character
            // read is whatever index those constants hold.
            switch (message[UNIT_DATA_CHARGE_STATUS])
            {
                case '0':
                    sb.AppendLine("Purchase");
                    break;
                case '1':
                    sb.AppendLine("Refund");
                    break;
            }
            sb.Append("* Chip card: ");
            switch (message[UNIT_DATA_MFR_SERIAL_NUMBER])
            {
                case '-': sb.AppendLine("No chip card"); break;
                case 'I': sb.AppendLine("Inserted"); break;
                case 'R': sb.AppendLine("Removed"); break;
            }
            sb.Append("* EMV process: ");
            switch (message[14])
            {
                case '-': sb.AppendLine("Not started"); break;
                case 'S': sb.AppendLine("Started"); break;
            }
            sb.Append("* EMV completed: ");
            switch (message[15])
            {
                case '-': sb.AppendLine("Not completed"); break;
                case 'C': sb.AppendLine("Completed"); break;
                case 'A': sb.AppendLine("Approved"); break;
                case 'D': sb.AppendLine("Declined"); break;
                case 'E': sb.AppendLine("Error"); break;
                case 'F': sb.AppendLine("Fallback"); break;
                // 'B' appends nothing, so the "Language" label that follows starts on the same
                // line.
                case 'B': break;
            }
            sb.Append("* Language: ");
            switch (message[KEY_LENGTH_SINGLE])
            {
                case '-': sb.AppendLine("Not selected"); break;
                case 'M': sb.AppendLine("Manually selected"); break;
                case 'A': sb.AppendLine("Automatically selected"); break;
            }
            sb.Append("* Application: ");
            switch (message[17])
            {
                case '-': sb.AppendLine("Not selected"); break;
                case 'M': sb.AppendLine("Manually selected"); break;
                case 'A': sb.AppendLine("Automatically selected"); break;
            }
            // The second "Application" label reports the confirmation state at position 18, not
            // the selection state.
            sb.Append("* Application: ");
            switch (message[18])
            {
                case '-': sb.AppendLine("Not confirmed"); break;
                case 'A': sb.AppendLine("Confirmation accepted"); break;
                case 'R': sb.AppendLine("Confirmation rejected"); break;
            }
            sb.Append("* Rewards: ");
            switch (message[19])
            {
                case '-': sb.AppendLine("No rewards request"); break;
                case 'R': sb.AppendLine("Rewards request received"); break;
                case 'S': sb.AppendLine("Rewards response sent"); break;
            }
            sb.Append("* Payment type: ");
            switch (message[20])
            {
                case '-': sb.AppendLine("Request not received"); break;
                case 'R': sb.AppendLine("Request received"); break;
                case 'S': sb.AppendLine("Response sent"); break;
            }
            sb.Append("* Amount: ");
            switch (message[21])
            {
                case '-': sb.AppendLine("Not confirmed"); break;
                case 'A': sb.AppendLine("Confirmation accepted"); break;
                case 'R': sb.AppendLine("Confirmation rejected"); break;
            }
            sb.Append("* Last PIN Try: ");
            switch (message[RbaPrompt_Declined])
            {
                case '-': sb.AppendLine("Not last try"); break;
                case 'L': sb.AppendLine("Last try"); break;
            }
            sb.Append("* Offline PIN: ");
            switch (message[23])
            {
                case '-': sb.AppendLine("Not entered"); break;
                case 'P': sb.AppendLine("Entered"); break;
                case 'B': sb.AppendLine("Bypassed"); break;
            }
            sb.Append("* Account Type: ");
            switch (message[24])
            {
                case '-': sb.AppendLine("Not selected"); break;
                case 'C': sb.AppendLine("Checking"); break;
                case 'S': sb.AppendLine("Savings"); break;
            }
            sb.Append("* Auth request: ");
            switch (message[CARDS_DAT_SIGCAP_OPTION_IDX])
            {
                case '-': sb.AppendLine("Not sent"); break;
                case 'S': sb.AppendLine("Sent"); break;
                case 'F': sb.AppendLine("Failed to send"); break;
            }
            sb.Append("* Auth response: ");
            switch (message[26])
            {
                case '-': sb.AppendLine("Not received"); break;
                case 'R': sb.AppendLine("Received"); break;
                case 'T': sb.AppendLine("Internal Timeout"); break;
                case 'H': sb.AppendLine("Host not available"); break;
            }
            sb.Append("* Confirmation response: ");
            switch (message[27])
            {
                case '-': sb.AppendLine("Not sent"); break;
                case 'S': sb.AppendLine("Sent"); break;
                case 'F': sb.AppendLine("Failed to send"); break;
            }
            sb.Append("* Transaction canceled: ");
            switch (message[28])
            {
                case '-': sb.AppendLine("Not canceled"); break;
                case 'C': sb.AppendLine("Canceled"); break;
            }
            sb.Append("* Card readable: ");
            switch (message[29])
            {
                case '-': sb.AppendLine("Not invalid or not detected"); break;
                case 'I': sb.AppendLine("Invalid w/fallback"); break;
                case 'N': sb.AppendLine("Invalid w/o fallback"); break;
            }
            sb.Append("* Application block: ");
            switch (message[30])
            {
                case '-': sb.AppendLine("Not blocked"); break;
                case 'B': sb.AppendLine("Blocked"); break;
            }
            sb.Append("* Error: ");
            switch (message[31])
            {
                case '-': sb.AppendLine("No fatal errors"); break;
                case 'F': sb.AppendLine("Fatal error"); break;
                case 'K': sb.AppendLine("Track 2 data consistency failed"); break;
                case 'O': sb.AppendLine("UI Timeout"); break;
                case 'X': sb.AppendLine("EMV card application expired"); break;
                case 'C': sb.AppendLine("Cashback error"); break;
                case 'B': sb.AppendLine("Cashback with PIN bypass"); break;
            }
            sb.Append("* Premature card removal: ");
            switch (message[KEY_LENGTH_DOUBLE])
            {
                case '-': sb.AppendLine("No early removal"); break;
                case 'R': sb.AppendLine("Card removed prematurely"); break;
            }
            sb.Append("* Card support: ");
            switch (message[33])
            {
                case '-': sb.AppendLine("No status"); break;
                case 'N': sb.AppendLine("Card not supported"); break;
            }
            sb.Append("* Interac MAC Verificiation: ");
            switch (message[34])
            {
                case '-': sb.AppendLine("No MAC"); break;
                case 'P': sb.AppendLine("MAC Passed"); break;
                case 'F': sb.AppendLine("MAC Failed"); break;
            }
            sb.Append("* Post-confirm wait started: ");
            switch (message[35])
            {
                case '-': sb.AppendLine("Not started"); break;
                case 'S': sb.AppendLine("Started"); break;
            }
            sb.Append("* Signature request: ");
            switch (message[36])
            {
                case '-': sb.AppendLine("Not started"); break;
                case 'S': sb.AppendLine("Started"); break;
                case 'E': sb.AppendLine("Completed"); break;
                case 'R': sb.AppendLine("Paper signature requested"); break;
            }
            sb.Append("* Transaction preparation response: ");
            switch (message[37])
            {
                case '-': sb.AppendLine("Not sent"); break;
                case 'S': sb.AppendLine("Sent"); break;
                case 'F': sb.AppendLine("Failed to send"); break;
            }
            sb.Append("* EMV Flow: ");
            switch (message[38])
            {
                case '-': sb.AppendLine("No suspend"); break;
                case '1': sb.AppendLine("EMV suspended"); break;
                case '0': sb.AppendLine("EMV resumed"); break;
            }
            sb.Append("* Online PIN: ");
            switch (message[39])
            {
                case '-': sb.AppendLine("No state"); break;
                case 'R': sb.AppendLine("PIN entry requested"); break;
                case 'C': sb.AppendLine("Failed PIN"); break;
                case 'A': sb.AppendLine("PIN Accepted"); break;
                case 'B': sb.AppendLine("PIN bypassed"); break;
                case 'E': sb.AppendLine("PIN entry failed"); break;
                case 'I': sb.AppendLine("PIN Invalid"); break;
                case 'D': sb.AppendLine("PIN not verified"); break;
                // 'F', 'G' and 'H' are recognized but append nothing, so the "EMV Step" label that
                // follows shares the line.
                case 'F': break;
                case 'G': break;
                case 'H': break;
            }
            sb.Append("* EMV Step: ");
            // Any character other than '-' is shown verbatim as the step, so '3' prints "Step 3".
            // Positions 41 and 42 are not reported.
            if (message[40] == '-')
                sb.AppendLine("Not started");
            else
                sb.AppendLine("Step " + message[40].ToString());
            sb.Append("* EMV cashback: ");
            switch (message[43])
            {
                case '-': sb.AppendLine("No state"); break;
                case 'R': sb.AppendLine("Cashback Requested"); break;
                case 'C': sb.AppendLine("Cashback accepted"); break;
            }
            LogMessage(MsrLib.Logging.MsrLogLevel.Debug4, sb.ToString());

            // Each flag is cleared before its action runs, so each queued action fires once per
            // setting. The quick-chip pause is cleared before the wait for card removal starts.
            if (_clearQuickChipPauseAfter3301Status)
            {
                _clearQuickChipPauseAfter3301Status = false;
                ClearQuickChipPause();
            }

            if (_waitingFor3301Status)
            {
                _waitingFor3301Status = false;
                WaitForCardRemovalThenContinueQuickChip();
            }
        }

        /// <summary>
        /// Parses a tag-data message into p. On success it repairs a missing D9001 element using
        /// the card-inserted state and records the encryption status that
        /// FillInputEventFromChipData branches on. On a parse failure neither extra step runs.
        /// </summary>
        private bool ParseTagDataMessage(RbaChipDataParser p, string message)
        {
            if (p.ParseTagDataMessage(message))
            {
                p.FixMissingD9001(logShim, _cardInserted);
                p.EncryptionStatus = GetEmvEncryptionStatus(p);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Handles the first chip tag-data message. emvp_02 is created once and reused, and emvMode
        /// is set before parsing, so it is set even when the message is rejected.
        /// </summary>
        private void Handle3302Message(string message)
        {
            _ignoreOneReset = false;
            if (emvp_02 == null)
                emvp_02 = new RbaChipDataParser(log);
            emvMode = true;

            if (ParseTagDataMessage(emvp_02, message) == false)
                return;

            // Parsing still happens without a current operation, so emvp_02 holds the latest data,
            // but nothing is cached or raised.
            if (CurrentOperation == null)
                return;

            this._cachedChipData.Merge(emvp_02.GetEmvTagData());
            // Clearing emvp_10 stops Got3302Data from merging 33.10 data left over from an earlier
            // request.
            emvp_10 = null;
            if (_paymentOptions.EnableCardReadEvent && _cardInserted && !emvp_02.IsEmvError)
            {
                int[] missingTags = _cachedChipData.GetMissingTags(new int[] { 0x5F36 });
                // GetMissingTags may return null, which is treated as nothing missing. When tags
                // are missing, Got3302Data runs later from Handle3310Message instead of here.
                if (missingTags != null && missingTags.Length > 0)
                {
                    RetrieveEmvTags(missingTags, Emv3310Reason.Handle3302);
                    return;
                }
            }
            Got3302Data();
        }

        /// <summary>
        /// Decides how the chip read continues once the 33.02 data, plus any 33.10 reply, is
        /// cached. The quick-chip branch falls through to the language step and
        /// DoPost3302Processing. The card-read branch returns and resumes in
        /// chip_cardRead_EventComplete, which skips the language step.
        /// </summary>
        private void Got3302Data()
        {
            if (emvp_10 != null)
            {
                _cachedChipData.Merge(emvp_10.GetEmvTagData());
                emvp_10 = null;
            }
            ChipData emvChipData = new ChipData(_cachedChipData);
            EmvCardType cardType = GetEmvCardType(emvChipData);
            // A debit-type AID forces ForceCardType to "debit" and records whether the card is
            // Interac. ContinueAfterChipBegin uses the Interac flag to skip the 04 message on
            // returns.
            if (IsDebitCard(cardType))
            {
                _interac_card = cardType == EmvCardType.Interac;
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Forcing card type to 'debit' based on AID (interac={0})", _interac_card);
                this._paymentOptions.ForceCardType = "debit";
            }

            // SetPaymentType() was called when the transaction was initiated, but we didn't know
            // at the time whether the cardholder inserted a credit or debit. Check again now that
            // we know.
            this._paymentType = Utils.GetForcedUppPaymentType(this._paymentOptions.ForceCardType);
            // UNKNOWN means no forced type could be mapped, so the AID check picks DEBIT or
            // CREDIT.
            if (this._paymentType == UppPaymentType.UNKNOWN)
            {
                if (IsDebitAid(new EmvTagData(emvChipData)))
                    this._paymentType = UppPaymentType.DEBIT;
                else
                    this._paymentType = UppPaymentType.CREDIT;
            }

            // The flag is only ever set here, never cleared. SetupForceCardType and
            // ContinueAfterChipBegin use it to replace 'B' with 'H'.
            if (ShouldUseAmexPinKey(emvChipData) == true)
            {
                _useAmexPin = true;
            }

            if (ShouldAllowQuickChip(emvChipData, emvp_02) == true)
            {
                if (PrepareForQuickChipPause() == false)
                {
                    AbortRead("Error sending 33.01 Quick-chip message", MsrOperationResult.DriverError);
                }
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug3, "Preparing quick-chip transaction");
                // Got3303Data checks this flag to send a 33.04 in place of raising the Authorize
                // event.
                _quickchipPauseActive = true;
            }
            else if (_paymentOptions.EnableCardReadEvent)
            {
                // Kept for DoPost3302Processing, which builds the DCC parameters from it.
                this._dccChipData = emvChipData;
                MsrOperationEventFields pfe = new MsrOperationEventFields();
                pfe.ChipData = emvChipData;
                pfe.ChipMode = true;
                // A contactless read is reported as entry mode "ricc", and a contact read as
                // "icc".
                pfe.EntryMode = emvp_02.IsContactlessEmv ? "ricc" : "icc";
                pfe.TransactionAmount = _paymentOptions.TenderAmount;
                pfe.CardType = _paymentOptions.ForceCardType;

                if (FillInputEventFromChipData(pfe, emvChipData, emvp_02) == false)
                {
                    AbortRead("Error parsing chip data", MsrLib.MsrOperationResult.DriverError);
                }
                // The event handler's completion runs chip_cardRead_EventComplete, which continues
                // the flow.
                RaisePaymentCardReadEvent(pfe, chip_cardRead_EventComplete, null);
                return;
            }

            // The element at 24365 is lowercased and cut to two characters, so "ENFR" becomes
            // "en".
            if (emvChipData[24365] != null)
            {
                this._paymentState.Language = emvChipData[24365].StringValue.ToLowerInvariant();
                if (this._paymentState.Language.Length > 2)
                {
                    this._paymentState.Language = this._paymentState.Language.Substring(0, 2);
                }
                LogMessage(MsrLib.Logging.MsrLogLevel.Information, "Language is now {0}", this._paymentState.Language);
            }
            DoPost3302Processing();
        }

        /// <summary>
        /// Continues the chip flow only when the card-read event completed and the new options were
        /// applied without error.
        /// </summary>
        private void chip_cardRead_EventComplete(MsrLib.MsrEventInternalCallbacks obj)
        {
            CardReadEventCallbacks callbacks = (CardReadEventCallbacks)obj;
            if (do_CardRead_EventComplete(callbacks, true) == false)
                return;
            DoPost3302Processing();
        }

        /// <summary>
        /// Sends a 33.10 request for the given tags and records why, so that Handle3310Message can
        /// route the reply. Tags are hex-encoded and colon-separated: values up to 0xFF use two
        /// digits, up to 0xFFFF four, and above that eight. For example, {0x5F36, 0x9A} is sent as
        /// "5F36:9A".
        /// </summary>
        private void RetrieveEmvTags(int[] tags, Emv3310Reason reason)
        {
            // This must be set before sending, because the reply handler reads it to decide which
            // continuation to run.
            emv3310Reason = reason;
            StringBuilder sb = new StringBuilder();
            sb.Append("33.10.0000").Append(FS).Append('T').Append(FS);
            bool first = true;
            foreach (int t in tags)
            {
                if (first)
                    first = false;
                else
                    sb.Append(':');
                // The cast to uint makes a negative tag fall into the eight-digit branch instead
                // of printing a minus sign.
                uint u = (uint)t;
                string tagCode;
                if (u <= 0xFF)
                    tagCode = u.ToString("X2");
                else if (u <= 0xFFFF)
                    tagCode = u.ToString("X4");
                else
                    tagCode = u.ToString("X8");
                sb.Append(tagCode);
            }
            sb.Append(FS);
            SendMessage(sb.ToString());
        }

        /// <summary>
        /// Parses a 33.10 reply and runs the continuation recorded by RetrieveEmvTags. On a parse
        /// failure the recorded reason stays set, so a later valid reply is still routed.
        /// </summary>
        private void Handle3310Message(string message)
        {
            if (emvp_10 == null)
                emvp_10 = new RbaChipDataParser(log);
            if (emvp_10.ParseTagDataMessage(message) == false)
                return;
            Emv3310Reason reason = emv3310Reason;
            emv3310Reason = Emv3310Reason.Unknown; // Default back to unknown in case of reentrancy

            switch (reason)
            {
                case Emv3310Reason.Handle3302:
                    // Got3302Data and Got3303Data merge emvp_10 into the cache themselves.
                    Got3302Data();
                    break;

                case Emv3310Reason.Handle3303:
                    Got3303Data();
                    break;

                default:
                    LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "33.10 message has unknown cause {0}", reason);
                    break;
            }
            // Clearing the parser here also drops data from a reply with an unknown reason, so it
            // is never merged later.
            emvp_10 = null;
        }

        /// <summary>
        /// Handles a terminal request for external AID selection. Every path sends exactly one
        /// 33.12 reply: the chosen AID, or "no changes" when selection is disabled, the message
        /// does not parse, no AIDs are offered, or the selector picks none.
        /// </summary>
        private void Handle3311Message(string message)
        {
            if (_externalAidSelector == null)
            {
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Information, "Error: 33.11 message received while external AID selection is disabled");
                SendNoAidChangesMessage();
                return;
            }

            // A new parser is used for each message, so this data never touches emvp_02, emvp_03
            // or _cachedChipData.
            RbaChipDataParser p = new RbaChipDataParser(log);
            if (p.ParseTagDataMessage(message) == false)
            {
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Information, "Error: Could not parse message {0}", message);
                SendNoAidChangesMessage();
                return;
            }

            ChipData emvChipData = new ChipData(p.GetChipDataElements());
            // Every element with tag 0x4F is passed to the selector as a candidate AID.
            ReadOnlyCollection<ChipDataElement> chipAidTags = emvChipData.FindAllByTagId(0x4F);
            if (chipAidTags.Count > 0)
            {
                ChipDataElement selectedAid = _externalAidSelector.SelectAid(chipAidTags);
                if (selectedAid != null)
                {
                    log.LogMessage(MsrLib.Logging.MsrLogLevel.Information, "AID {0} selected, sending to POI", selectedAid.StringValue);
                    SendSelectedAidMessage(selectedAid);
                }
                else
                {
                    log.LogMessage(MsrLib.Logging.MsrLogLevel.Information, "None of the AIDs in the 33.11 message are in the configured list");
                    SendNoAidChangesMessage();
                }
            }
            else
            {
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Information, "33.11 message does not have any AID options");
                SendNoAidChangesMessage();
            }
        }

        /// <summary>
        /// Builds a 33.12 reply with status "1" followed by the selected element in RBA chip-data
        /// format.
        /// </summary>
        private void SendSelectedAidMessage(ChipDataElement selectedAid)
        {
            StringBuilder sb = new StringBuilder();
            List<ChipDataElement> elements = new List<ChipDataElement>();
            elements.Add(selectedAid);
            sb.Append("33.12.0000").Append(FS).Append("1").Append(FS);
            sb.Append(RbaChipDataFormatter.FormatChipData(elements));
            SendMessage(sb.ToString());
        }

        /// <summary>
        /// Builds a 33.12 reply with status "0" and no data fields.
        /// </summary>
        private void SendNoAidChangesMessage()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("33.12.0000").Append(FS).Append("0").Append(FS);
            SendMessage(sb.ToString());
        }

        /// <summary>
        /// Applies a forced card type string to the terminal. Characters outside 'A'-'Z' leave
        /// _forceCardType unchanged. With spin-the-bin enabled, the character is stored but
        /// SetPaymentType is not sent. A failed SetPaymentType throws through ThrowLastError.
        /// </summary>
        private void SetupForceCardType(string forceType)
        {
            char forceChar = GetPaymentTypeChar(forceType);
            if ((forceChar == 'B') && (_useAmexPin == true))
                forceChar = 'H';    // AMEX pin key
            if (forceChar >= 'A' && forceChar <= 'Z')
            {
                _forceCardType = forceChar;
                if ((rbacfg_spinTheBinEnabled == false) && (SetPaymentType(forceChar, true) == false))
                {
                    this.ThrowLastError("SetPaymentType");
                }
            }
        }

        /// <summary>
        /// Applies the PaymentOptions returned by a card-read event handler. It returns true only
        /// for a Complete event, including one with no new options. Any other state returns false,
        /// and an exception aborts the read with DriverError before returning false.
        /// </summary>
        private bool do_CardRead_EventComplete(CardReadEventCallbacks cb, bool isChipMode)
        {
            // Nesting is disabled before the state check, so it is off whatever the result.
            CurrentOperation.SetNestingEnabled(false);

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug3, "CardRead event processing completed with state = {0}", cb.EventState.ToString());
            if (cb.EventState == MsrEventState.Complete)
            {
                try
                {
                    PaymentOptions po = cb.NewPaymentOptions;
                    if (po != null)
                    {
                        LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "Applying new payment options...");
                        // CardVerify is turned into Purchase before the comparison below, so it is
                        // applied as Purchase.
                        if (po.PaymentMode == MsrLib.PaymentMode.CardVerify)
                        {
                            po.PaymentMode = PaymentMode.Purchase;
                        }
                        // Each optional field is applied only when non-null, so null means keep
                        // the current value.
                        if (po.DccCurrencyScale != null)
                        {
                            this._paymentOptions.DccCurrencyScale = po.DccCurrencyScale;
                        }
                        if (po.DccExchangeRate != null)
                        {
                            this._paymentOptions.DccExchangeRate = po.DccExchangeRate;
                        }
                        if (po.DccCurrencyCode != null)
                        {
                            this._paymentOptions.DccCurrencyCode = po.DccCurrencyCode;
                        }
                        if (po.DisplayLines != null)
                        {
                            this._paymentOptions.DisplayLines = po.DisplayLines;
                            this.DisplayLines(po.DisplayLines, RequiresSetVariableResponse);
                        }
                        // The terminal is updated only when the forced type actually changes.
                        if (po.ForceCardType != null && this._paymentOptions.ForceCardType != po.ForceCardType)
                        {
                            this._paymentOptions.ForceCardType = po.ForceCardType;
                            SetupForceCardType(po.ForceCardType);
                        }
                        if (po.PaymentMode != PaymentMode.Unspecified &&
                            this._paymentOptions.PaymentMode != po.PaymentMode)
                        {
                            _paymentState.PaymentMode = _paymentOptions.PaymentMode = po.PaymentMode;
                            if (this.SetTransactionMode(po.PaymentMode) == false)
                            {
                                this.ThrowLastError("SetTransactionMode");
                            }
                        }
                        // A zero amount means keep the current amount.
                        if (po.TenderAmount != 0.0M && po.TenderAmount != _paymentOptions.TenderAmount)
                        {
                            // If form says amount but we didn't pass one, force to purchase
                            if (_paymentOptions.PaymentMode == PaymentMode.Unspecified && po.PaymentMode == PaymentMode.Unspecified)
                                po.PaymentMode = PaymentMode.Purchase;

                            _paymentOptions.TenderAmount = po.TenderAmount;
                            SetTenderAmount(po.TenderAmount);
                            // In chip mode the amount is not sent here. In the chip flow,
                            // Handle04Response sends it after the 04 reply.
                            if (isChipMode == false && this.SendTenderAmount() == false)
                            {
                                this.ThrowLastError("SendTenderAmount");
                            }
                        }
                        if (po.ChipData != null)
                        {
                            _paymentOptions.ChipData = po.ChipData;
                        }
                        if (po.DisableUserCancel != null)
                        {
                            _paymentOptions.DisableUserCancel = po.DisableUserCancel;
                        }
                        if (po.CustomFormParameters != null)
                        {
                            _paymentOptions.CustomFormParameters = po.CustomFormParameters;
                            UpdateFormElements(GetParameters(po.CustomFormParameters));
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    this.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Exception in post-CardRead processing: {0}", ex);
                    this.AbortRead(CreateFailureResult(MsrLib.MsrOperationResult.DriverError));
                }
            }
            return false;
        }

        /// <summary>
        /// Sends extra EMV parameters with a 33.09 command before the transaction continues. With a
        /// DCC currency code, the DCC elements built from _dccChipData come first, followed by any
        /// caller ChipData. A reply code other than "00" aborts with DeviceError and stops the
        /// flow. With nothing to send, it goes straight to ContinueAfterChipBegin.
        /// </summary>
        private void DoPost3302Processing()
        {
            ICollection<ChipDataElement> chipParameters;

            // If we've been asked to do DCC, add those parameters
            if (_paymentOptions.DccCurrencyCode != null)
            {
                this.LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Applying DCC parameters (code = {0}, scale = {1}, rate = {2})",
                    _paymentOptions.DccCurrencyCode, _paymentOptions.DccCurrencyScale, _paymentOptions.DccExchangeRate);
                
                List<ChipDataElement> elements = new List<ChipDataElement>();
                // _dccChipData is assigned in Got3302Data only on the card-read event path.
                MsrLibUtil.GetEmvDccParameters(elements, _dccChipData, _paymentOptions, true);
                if (_paymentOptions.ChipData != null)
                {
                    elements.AddRange(_paymentOptions.ChipData);
                }
                chipParameters = elements;
            }
            else
            {
                chipParameters = _paymentOptions.ChipData;
            }

            if (chipParameters != null && chipParameters.Count > 0)
            {
                StringBuilder cmd = new StringBuilder();
                cmd.Append("33.09.0000\x1C").Append('T').Append(FS).Append(RbaChipDataFormatter.FormatChipData(chipParameters));
                // This blocks until Is3309Response accepts a reply or DefaultTimeout elapses.
                // Characters 6 and 7 of the reply form the response code.
                string response = SendMessageWaitReply(cmd.ToString(), DefaultTimeout, Is3309Response);

                // Field 0 contains the reply ID. We know it's valid because we called SendMessageWaitReply()
                // Field 1 contains response
                string rspCode = response.Substring(6, 2);
                if (rspCode != "00")
                {
                    this.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "33.09 command failed: {0}", rspCode);
                    this.AbortRead("Could not apply EMV parameters", MsrLib.MsrOperationResult.DeviceError);
                    return;
                }
            }

            ContinueAfterChipBegin();
        }

        /// <summary>
        /// Moves the chip transaction on after parameters are applied. Contactless reads send no 04
        /// message; instead they run a 33.03 that Handle3303Message deferred. Interac returns send
        /// nothing. Other reads send "04.0", the card type character and the tender amount in
        /// cents: type 'B' with 1250 cents gives "04.0B1250".
        /// </summary>
        private void ContinueAfterChipBegin()
        {
            if (emvp_02.IsContactlessEmv == true)
            {
                if (_pending3303)
                    ProcessComplete3303();
                // The deferral flag is cleared whether or not a 33.03 was pending.
                _pending3303 = false;
                return;
            }

            if (_paymentState.PaymentMode == PaymentMode.Return && _interac_card)
            {
                return;
            }

            char paymentChar = GetPaymentTypeChar(_paymentOptions.ForceCardType);
            // With no forced type, 'B' is used, and the Amex PIN flag then turns 'B' into 'H'.
            if (paymentChar == NO_FORCED_CARD_TYPE)
                paymentChar = 'B';
            if ((paymentChar == 'B') && (_useAmexPin == true))
                paymentChar = 'H';
            string cmd = "04.0" + paymentChar.ToString() + GetTenderAmountCents().ToString();

            // Set before sending so that Handle04Response accepts the reply.
            this._waitingFor04Response = true;
            SendMessage(cmd);
        }

        /// <summary>
        /// Adapter for callers that pass the reply as an object. A non-string argument throws
        /// InvalidCastException.
        /// </summary>
        private void Handle04Response(object arg)
        {
            this.Handle04Response((string)arg);
        }

        /// <summary>
        /// Handles the 04 reply once per 04 sent; replies that arrive while no request is
        /// outstanding are ignored. Everything after the first five characters is parsed as cents,
        /// so "04.0B00250" gives 2.50 cashback. Non-digit content makes int.Parse throw.
        /// </summary>
        private void Handle04Response(string rspdata)
        {
            if (this._waitingFor04Response)
            {
                this._waitingFor04Response = false;
            }
            else
                return;
            string cbAmt = rspdata.Substring(5);
            cashback_amt = ((decimal)int.Parse(cbAmt)) * 0.01M;

            // When a chip read started but the card is no longer inserted, any cashback is
            // cancelled.
            if (emvp_02 != null && _cardInserted == false)
            {
                cashback_amt = 0.00M;
            }

            // Sending the tender amount is the last step of the 04 exchange. A failure throws
            // instead of aborting the read.
            if (SendTenderAmount() == false) 
            {
                throw new Exception("Error sending tender amount");
            }
        }

        /// <summary>
        /// Fills failure fields from the current payment state into f, creating f when null. The
        /// given message replaces any error message set by the fill.
        /// </summary>
        private MsrLib.MsrOperationEventFields CreateEmvOperationFailureResult(MsrLib.MsrOperationEventFields f, MsrLib.MsrOperationResult reason, string errorMessage)
        {
            if (f == null)
                f = new MsrOperationEventFields();
            MsrEventUtil.FillPaymentFailedEventFields(this.logShim, _paymentState, f, reason, true);
            f.ErrorMessage = errorMessage;
            return f;
        }

        /// <summary>
        /// Handles the 33.03 chip data message. It parses into the reused emvp_03 parser, but only
        /// while an operation is active. If the application is still answering an earlier event,
        /// processing is deferred with _pending3303, and ContinueAfterChipBegin runs it later on
        /// contactless reads.
        /// </summary>
        private void Handle3303Message(string message)
        {
            if (CurrentOperation == null)
                return;
            if (emvp_03 == null)
                emvp_03 = new RbaChipDataParser(log);

            if (ParseTagDataMessage(emvp_03, message) == false)
                return;

            if (CurrentOperation.IsWaitingForApplicationResponse == true)
            {
                _pending3303 = true;
                return;
            }
            ProcessComplete3303();
        }

        /// <summary>
        /// Caches the 33.03 data. For an inserted card without an EMV error, any of
        /// _desired3303Tags not yet cached are fetched through 33.10 before Got3303Data runs.
        /// Otherwise Got3303Data runs at once.
        /// </summary>
        private void ProcessComplete3303()
        {
            this._cachedChipData.Merge(emvp_03.GetEmvTagData());
            if (_cardInserted && !emvp_03.IsEmvError)
            {
                int[] missingTags = _cachedChipData.GetMissingTags(_desired3303Tags);
                // Clearing emvp_10 stops Got3303Data from merging 33.10 data left over from an
                // earlier request.
                emvp_10 = null;
                if (missingTags.Length > 0)
                {
                    RetrieveEmvTags(missingTags, Emv3310Reason.Handle3303);
                    return;
                }
            }
            Got3303Data();
        }

        private void SendQuickChip3304()
        {
            List<MsrLib.ChipDataElement> cdata = new List<MsrLib.ChipDataElement>();
            //4.2.1 Could Not Go Online [2]
            cdata.Add(new MsrLib.ChipDataElement(0x008A, new byte[] { 0x5A, 0x33}));
            // The list holds one element: tag 0x008A with two bytes.
            this.Send3304(cdata);
        }

        /// <summary>
        /// Finishes the 33.03 step from the cached tags. In a quick-chip pause it sends the 33.04
        /// and changes the prompt; otherwise it raises an Authorize event that requires a response.
        /// When FillInputEventFromChipData fails, it has already aborted the read, so this method
        /// just returns.
        /// </summary>
        private void Got3303Data()
        {
            if (emvp_10 != null)
            {
                _cachedChipData.Merge(emvp_10.GetEmvTagData());
                emvp_10 = null;
            }
            ChipData emvChipData = new ChipData(_cachedChipData);


            // The chip data is kept whenever quick chip is possible, not only while a pause is
            // active.
            if (_quickChipCapable || _quickchipPauseActive)
            {
                // cache the chip data in case it is needed for a quick chip transaction
                _quickchipChipData = emvChipData;
            }

            if (_quickchipPauseActive)
            {
                _paymentState.QuickChipProcessing = true;
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug3, "Sending 'Could Not Go Online' for QuickChip");
                SendQuickChip3304();

                // PROMPTLINE1 is replaced with the FormTextOverride text for 303. The return skips
                // the Authorize event entirely.
                UpdateFormElements(new MsrLib.Rba.FormParameter[] { new FormTextOverride("PROMPTLINE1", 303) });
                return;
            }

            MsrOperationEventFields pfe = new MsrOperationEventFields();
            pfe.ChipMode = true;
            pfe.ChipData = emvChipData;
            pfe.EventType = MsrEventType.Authorize;
            pfe.EntryMode = emvp_03.IsContactlessEmv ? "ricc" : "icc";
            pfe.NotificationType = MsrEventNotificationType.ResponseRequired;

            if (FillInputEventFromChipData(pfe, pfe.ChipData, emvp_03) == false)
            {
                return;
            }

            // Contactless reads report _paymentOptions.Amount, when one is set, in place of any
            // amount filled from the chip data.
            if (_paymentOptions.Amount.HasValue && emvp_03.IsContactlessEmv)
            {
                pfe.TransactionAmount = _paymentOptions.Amount.Value;
            }

            // && binds tighter than ||, so an EMV card treated as debit is marked "debit" even
            // without a PIN block.
            if (pfe.PinBlock != null && ShouldTreatOnlinePinAsDebit() || ShouldTreatEmvCardAsDebit(emvChipData))
            {
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Setting card type to 'debit'");
                pfe.CardType = "debit";
            }

            // ProcessBeforeAuthorize returning false stops the flow before the Authorize event is
            // raised.
            if (ProcessBeforeAuthorize(pfe) == false)
                return;

            OnOperationEvent(pfe);
        }

        /// <summary>
        /// Decrements the counter before comparing, and switches to technical fallback once it
        /// reaches zero or below. With the counter at 2, the first call leaves 1 and returns false,
        /// and the second leaves 0 and returns true. Later calls keep decrementing.
        /// </summary>
        private bool StartTechnicalFallback()
        {
            if (--_fallback_death_counter <= 0)
            {
                SetFallbackMode(MsrLib.FallbackMode.Technical);
                return true;
            }
            else
            {
                LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Not activating fallback left (death counter now {0})", _fallback_death_counter);
                return false;
            }
        }
    }
}
