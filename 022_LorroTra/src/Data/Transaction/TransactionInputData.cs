/*
 * Builds the parameter-to-string maps sent to the card reader for each EMV transaction step:
 * start, the transaction data step after the card answers, a swipe-only start, completion with the
 * host's answer, and stop. Each map carries the command name under ROAMDATA_TAG plus TLV values as
 * hex or digit strings. Terminal values come from EmvFileData's terminal defaults, keyed by tag
 * strings such as "0x9F33", with the constants here used when a key is missing. Per-application
 * values come from the AID entry matched against the card. GetTransactionDataInput needs a
 * response map already filled by the start step, and GetCompleteTransactionInput needs the host's
 * authorization response.
 */
using MsrLib;
using LorroTra.Data.Aid;
using LorroTra.Data.Emv;
using melmelor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static MsrLib.MsrDeviceDriverBase;

namespace LorroTra.Data.Transaction
{
    internal static class TransactionInputData
    {
        const string DefaultCurrencyCode = "0840"; // USD
        const string DefaultExponent = "02";

        /// <summary>
        /// Hex strings used only when EmvFileData has no value under the matching tag key.
        /// </summary>
        const string DefaultTerminalCapabilities = "E028C8";
        const string DefaultAdditionalTerminalCapabilities = "6000008001";

        const string DefaultTerminalIdentification = "0000000000000000";
        const string DefaultTerminalType = "22"; // Attended POS, Offline terminal with authorization capability.
        const string DefaultEntryMode = "81";

        // The amounts are EMV-formatted (BCD-encoded 6-byte numbers with 2 decimal places). Therefore, to represent an amount of $25.23, here's how it should be encoded: "000000002523".
        const string DefaultAmountOtherNumeric = "000000000000";
        /// <summary>
        /// Four zero bytes as hex. This is also the fallback for terminal verification results and
        /// other amount when the matched AID has no value for them.
        /// </summary>
        const string DefaultAmountOtherBinary = "00000000";

        const string DefaultExtraProgressMessageFlag = "01";

        /// <summary>
        /// Hex string; GetCompleteTransactionInput sends a copy of it with some hex substrings
        /// replaced, depending on the host's response code.
        /// </summary>
        const string DefaultAuthorizationResponseCodeList = "59315A3159325A3259335A333030303530313034";

        // Value for DDOL.
        // Dynamic data authentication uses either the Dynamic Data Authentication data object list or the default dynamic data authentication data object list as specified in Book 2, Section 6.3.2 and Annex C6.
        const string DefaultValueForDDOL = "9F3704";

        const string DefaultMerchantCategoryCode = "0000";

        // VisaWave QPS (flag 0x00)
        const string QpsFlag = "00";
        // CTQ (Customer Transaction Qualifiers) flag.
        const string CtqFlag = "01";
        // Forcing PIN flag.
        const string ForceOnlinePinFlag = "03";

        // Fallback from MSR Chip to MSR Swipe.
        const string ChipSwipeP2Field = "02";
        // Force MSR swipes mode.
        const string SwipeP2Field = "03";

        const string PurchasePaymentMode = "00";    // Normal deduction
        const string ReturnPaymentMode = "20";      // Refund

        // Constants for OnlineProcessResult
        const string ResultOfOnlineProcessComplete = "01";          // COMPLETED
        const string ResultOfOnlineProcessCannotGoOnline = "02";    // CANNOT GO ONLINE (Fall back to offline)
        const string ResultOfOnlineProcessReferral = "00";          // REFERRAL from online authorization host.

        /// <summary>
        /// paymentOptions must be non-null and carry an Amount: the amount conversion below reads
        /// .Value, and PaymentMode is read without a null check. A null emvFileData is allowed and
        /// means all defaults, no AID settings and no operation mode unless a swipe is forced.
        /// </summary>
        public static Dictionary<Parameter, string> GetStartTransactionInput(PaymentOptions paymentOptions, EmvFileData emvFileData)
        {
            var terminalDefaults = emvFileData?.TerminalDefaults;
            // An empty dictionary lets every lookup below fall back to its constant without a null
            // check.
            if (terminalDefaults == null) terminalDefaults = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

            DateTime date = DateTime.Today;
            DateTime time = DateTime.Now;

            string exponent = terminalDefaults.ContainsKey("0x5F36") ? terminalDefaults["0x5F36"] : DefaultExponent;
            string currencyCode = terminalDefaults.ContainsKey("0x5F2A") ? terminalDefaults["0x5F2A"] : DefaultCurrencyCode;
            // The country code falls back to DefaultCurrencyCode, the same value as the currency
            // code default.
            string countryCode = terminalDefaults.ContainsKey("0x9F1A") ? terminalDefaults["0x9F1A"] : DefaultCurrencyCode;

            string terminalCapabilities = terminalDefaults.ContainsKey("0x9F33") ? terminalDefaults["0x9F33"] : DefaultTerminalCapabilities;
            string additionalTerminalCapabilities = terminalDefaults.ContainsKey("0x9F40") ? terminalDefaults["0x9F40"] : DefaultAdditionalTerminalCapabilities;
            string terminalIdentification = terminalDefaults.ContainsKey("0x9F1C") ? terminalDefaults["0x9F1C"] : DefaultTerminalIdentification;
            string terminalType = terminalDefaults.ContainsKey("0x9F35") ? terminalDefaults["0x9F35"] : DefaultTerminalType;
            string entryMode = terminalDefaults.ContainsKey("0x9F39") ? terminalDefaults["0x9F39"] : DefaultEntryMode;

            // With no 0xDF65 default, the action code is uint.MaxValue as eight uppercase hex
            // digits, "FFFFFFFF".
            string dummyTerminalActionCode = terminalDefaults.ContainsKey("0xDF65") ? terminalDefaults["0xDF65"] : uint.MaxValue.ToString("x8").ToUpper();

            // The amount is scaled by ten to the power of the exponent, truncated to int, and
            // written twice: as 12 decimal digits and as 8 hex digits. For example, 25.23 with
            // exponent "02" gives 2523, "000000002523" and "000009DB". 25.239 also gives 2523,
            // because the cast drops the fraction.
            decimal? formattedAmount = paymentOptions?.Amount * (decimal)Math.Pow(10, int.Parse(exponent));
            int formattedAmountInt = (int)formattedAmount.Value;
            string formattedAmountString = formattedAmountInt.ToString("D12");
            string amountAuthorizedBinaryString = formattedAmountInt.ToString("X8");

            //Populate TLV with defaults
            Dictionary<Parameter, string> tlvDictionary = new Dictionary<Parameter, string>
            {
                { Parameter.ROAMDATA_TAG, "EMVStartTransaction" },
            };

            // Returns send the refund transaction type plus category code "02"; every other mode
            // is sent as a purchase with no category code.
            if (paymentOptions.PaymentMode == PaymentMode.Return)
            {
                tlvDictionary.Add(Parameter.TLV_TRANSACTION_TYPE, ReturnPaymentMode);
                tlvDictionary.Add(Parameter.TLV_TRANSACTION_CATEGORY_CODE, "02");
            }
            else
            {
                tlvDictionary.Add(Parameter.TLV_TRANSACTION_TYPE, PurchasePaymentMode);
            }

            // Each Parameter is added once, and Dictionary.Add throws on a duplicate key, so a new
            // entry must not reuse a parameter already set in this method.
            tlvDictionary.Add(Parameter.TLV_TRANSACTION_CURRENCY_CODE, currencyCode);
            tlvDictionary.Add(Parameter.TLV_AMOUNT_AUTHORIZED_NUMBER, amountAuthorizedBinaryString);
            tlvDictionary.Add(Parameter.TLV_AMOUNT_AUTHORIZED, formattedAmountString);
            tlvDictionary.Add(Parameter.TLV_AMOUNT_OTHER_NUMERIC, DefaultAmountOtherNumeric);
            tlvDictionary.Add(Parameter.TLV_AMOUNT_OTHER_BINARY, DefaultAmountOtherBinary);
            tlvDictionary.Add(Parameter.TLV_TRANSACTION_CURRENCY_EXPONENT, exponent);
            // Date and time come from two reads of the local clock, formatted as yyMMdd and
            // HHmmss; for example, 14:05:09 becomes "140509".
            tlvDictionary.Add(Parameter.TLV_TRANSACTION_DATE, date.ToString("yyMMdd"));
            tlvDictionary.Add(Parameter.TLV_TERMINAL_COUNTRY_CODE, countryCode);
            tlvDictionary.Add(Parameter.TLV_TERMINAL_IDENTIFICATION, terminalIdentification);
            tlvDictionary.Add(Parameter.TLV_TERMINAL_TIME, time.ToString("HHmmss"));
            tlvDictionary.Add(Parameter.TLV_TERMINAL_CAPABILITIES, terminalCapabilities);
            tlvDictionary.Add(Parameter.TLV_ADDITIONAL_TERMINAL_CAPABILITIES, additionalTerminalCapabilities);
            tlvDictionary.Add(Parameter.TLV_EXTRA_PROGRESS_MESSAGE, DefaultExtraProgressMessageFlag);
            tlvDictionary.Add(Parameter.TLV_TERMINAL_TYPE, terminalType);
            tlvDictionary.Add(Parameter.TLV_ENTRY_MODE, entryMode);
            tlvDictionary.Add(Parameter.TLV_AUTHORIZATION_RESPONSE_CODE_LIST, DefaultAuthorizationResponseCodeList);
            tlvDictionary.Add(Parameter.TLV_DDOL, DefaultValueForDDOL);
            tlvDictionary.Add(Parameter.TLV_MERCHANT_CATEGORY_CODE, DefaultMerchantCategoryCode);
            tlvDictionary.Add(Parameter.TLV_TERMINAL_ACTION_CODE, dummyTerminalActionCode);

            // The QPS, CTQ and forced PIN entries are added only when the EMV file lists this
            // exact AID; otherwise all four are left out.
            AidData selectedAidData = emvFileData != null ? emvFileData.AidData.FirstOrDefault(x => x.Aid == "A0000003330101") : null;
            if (selectedAidData != null)
            {
                tlvDictionary.Add(Parameter.VW_QPS_ENABLE, QpsFlag);
                //Settings for Speed-Up QPS (Quick Payment System)
                tlvDictionary.Add(Parameter.RDR_UNIT_STACK_VW_QPS_TERMINAL_FLOOR_LIMIT, selectedAidData.QpsLimit);

                tlvDictionary.Add(Parameter.RDR_UNIT_STACK_VW_CTQ, CtqFlag);

                tlvDictionary.Add(Parameter.TLV_FOR_PIN, ForceOnlinePinFlag);
            }

            // Fallback from MSR Chip to MSR Swipe
            if (paymentOptions.ForcedEntryMode == "swiped")
            {
                // A forced swipe takes priority. Without it, an EMV file that has no contactless
                // data selects the chip-to-swipe mode; otherwise, including when emvFileData is
                // null, no operation mode is sent.
                tlvDictionary.Add(Parameter.TLV_EMV_OPERATION, SwipeP2Field);
            }
            else if (emvFileData != null && !emvFileData.HasClessData)
            {
                tlvDictionary.Add(Parameter.TLV_EMV_OPERATION, ChipSwipeP2Field);
            }

            return tlvDictionary;
        }

        /// <summary>
        /// GetTransactionDataInput
        /// </summary>
        public static Dictionary<Parameter, string> GetTransactionDataInput(TransactionData transactionData, EmvFileData emvFileData)
        {
            // Needs the start step's response: ResponseMap must hold TLV_OPERATION_RESPONSE, and
            // emvFileData must be non-null.
            Dictionary<Parameter, object> responseMap = transactionData.ResponseMap;
            var aidList = emvFileData.AidData;

            Dictionary<Parameter, string> tlvDictionary = new Dictionary<Parameter, string>();

            ChipData chipData = new ChipData(HexUtil.HexToBytes(responseMap[Parameter.TLV_OPERATION_RESPONSE].ToString()), false);
            var aid = chipData.GetStringValue(0x4F);

            // The card's AID from tag 0x4F picks the configuration entry. The first try is an
            // exact, case-insensitive match; the second is the first configured AID that is a
            // prefix of the card's. For example, card AID "A0000000011234" with no exact entry
            // matches a configured "A000000001". When several entries are prefixes, list order
            // decides, not prefix length.
            var selectedAidData = aidList.FirstOrDefault(x => string.Equals(x.Aid, aid, StringComparison.CurrentCultureIgnoreCase));
            if (selectedAidData == null)
            {
                // Allow for applications derived from the base AID
                selectedAidData = aidList.FirstOrDefault(x => aid.StartsWith(x.Aid, StringComparison.CurrentCultureIgnoreCase));
            }

            // If neither an exact nor a prefix match was found, selectedAidData is null and this
            // dereference throws; a null card AID already makes StartsWith throw above.
            var selectedAidTags = selectedAidData.SelectionData;

            // Only the 0x9F1B value is used as is; the others go through FormatPrintableValue,
            // which strips the wrapping characters. A tag missing from the AID yields null, which
            // either selects a default below or leaves the entry out.
            var terminalVerificationResultsCharInput = selectedAidTags.FirstOrDefault(x => x.TagId == 0x9F1B)?.PrintableValue;
            var otherAmountCharInput = FormatPrintableValue(selectedAidTags.FirstOrDefault(x => x.TagId == 0xDF07)?.PrintableValue);
            var amountAuthorizedCharInput = FormatPrintableValue(selectedAidTags.FirstOrDefault(x => x.TagId == 0xDF08)?.PrintableValue);
            var transactionResultCharInput = FormatPrintableValue(selectedAidTags.FirstOrDefault(x => x.TagId == 0xDF09)?.PrintableValue);
            var cardVerificationResultCharInput = FormatPrintableValue(selectedAidTags.FirstOrDefault(x => x.TagId == 0xDF03)?.PrintableValue);
            var amountTransactionResult1CharInput = FormatPrintableValue(selectedAidTags.FirstOrDefault(x => x.TagId == 0xDF04)?.PrintableValue);
            var amountTransactionResult2CharInput = FormatPrintableValue(selectedAidTags.FirstOrDefault(x => x.TagId == 0xDF05)?.PrintableValue);

            tlvDictionary.Add(Parameter.ROAMDATA_TAG, "EMVTransactionData");
            // Verification results and other amount default to eight hex zeros, and authorization
            // result and referral default to "00". The three result entries that follow are sent
            // only when the AID configures them.
            tlvDictionary.Add(Parameter.TLV_TERMINAL_VERIFICATION_RESULTS, terminalVerificationResultsCharInput ?? DefaultAmountOtherBinary);
            tlvDictionary.Add(Parameter.TLV_OTHER_AMOUNT, (otherAmountCharInput ?? DefaultAmountOtherBinary));
            tlvDictionary.Add(Parameter.TLV_AUTHORIZATION_RESULT, amountAuthorizedCharInput ?? "00");
            tlvDictionary.Add(Parameter.TLV_REFERRAL, transactionResultCharInput ?? "00");

            if (cardVerificationResultCharInput != null)
                tlvDictionary.Add(Parameter.TLV_CARD_VERIFICATION_RESULT, cardVerificationResultCharInput);
            if (amountTransactionResult1CharInput != null)
                tlvDictionary.Add(Parameter.TLV_AMOUNT_FOR_TRANS_RESULT_1, amountTransactionResult1CharInput);
            if (amountTransactionResult2CharInput != null)
                tlvDictionary.Add(Parameter.TLV_AMOUNT_FOR_TRANS_RESULT_2, amountTransactionResult2CharInput);

            return tlvDictionary;
        }

        /// <summary>
        /// EmvSwipeTransactionData
        /// </summary>
        public static Dictionary<Parameter, string> GetSwipeTransactionDataInput(EmvFileData emvFileData)
        {
            // Builds a start command that forces swipe mode. It looks up the same terminal
            // defaults as GetStartTransactionInput but always sends the purchase type and sends no
            // amounts, exponent, action code or AID settings. A null emvFileData means all
            // defaults.
            Dictionary<Parameter, string> tlvDictionary = new Dictionary<Parameter, string>();

            var terminalDefaults = emvFileData?.TerminalDefaults;
            if (terminalDefaults == null) terminalDefaults = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

            DateTime date = DateTime.Today;
            DateTime time = DateTime.Now;

            string currencyCode = terminalDefaults.ContainsKey("0x5F2A") ? terminalDefaults["0x5F2A"] : DefaultCurrencyCode;
            string countryCode = terminalDefaults.ContainsKey("0x9F1A") ? terminalDefaults["0x9F1A"] : DefaultCurrencyCode;

            string terminalCapabilities = terminalDefaults.ContainsKey("0x9F33") ? terminalDefaults["0x9F33"] : DefaultTerminalCapabilities;
            string additionalTerminalCapabilities = terminalDefaults.ContainsKey("0x9F40") ? terminalDefaults["0x9F40"] : DefaultAdditionalTerminalCapabilities;
            string terminalIdentification = terminalDefaults.ContainsKey("0x9F1C") ? terminalDefaults["0x9F1C"] : DefaultTerminalIdentification;
            string terminalType = terminalDefaults.ContainsKey("0x9F35") ? terminalDefaults["0x9F35"] : DefaultTerminalType;
            string entryMode = terminalDefaults.ContainsKey("0x9F39") ? terminalDefaults["0x9F39"] : DefaultEntryMode;

            // Sent under the same command name as GetStartTransactionInput; the swipe operation
            // value below is what sets this request apart.
            tlvDictionary.Add(Parameter.ROAMDATA_TAG, "EMVStartTransaction");

            tlvDictionary.Add(Parameter.TLV_EMV_OPERATION, SwipeP2Field);

            tlvDictionary.Add(Parameter.TLV_TRANSACTION_CURRENCY_CODE, currencyCode);

            tlvDictionary.Add(Parameter.TLV_TRANSACTION_TYPE, PurchasePaymentMode);

            tlvDictionary.Add(Parameter.TLV_TRANSACTION_DATE, date.ToString("yyMMdd"));

            tlvDictionary.Add(Parameter.TLV_TERMINAL_COUNTRY_CODE, countryCode);
            tlvDictionary.Add(Parameter.TLV_TERMINAL_IDENTIFICATION, terminalIdentification);

            tlvDictionary.Add(Parameter.TLV_TERMINAL_TIME, time.ToString("HHmmss"));
            tlvDictionary.Add(Parameter.TLV_TERMINAL_CAPABILITIES, terminalCapabilities);
            tlvDictionary.Add(Parameter.TLV_ADDITIONAL_TERMINAL_CAPABILITIES, additionalTerminalCapabilities);
            tlvDictionary.Add(Parameter.TLV_EXTRA_PROGRESS_MESSAGE, DefaultExtraProgressMessageFlag);
            tlvDictionary.Add(Parameter.TLV_TERMINAL_TYPE, terminalType);
            tlvDictionary.Add(Parameter.TLV_ENTRY_MODE, entryMode);
            tlvDictionary.Add(Parameter.TLV_AUTHORIZATION_RESPONSE_CODE_LIST, DefaultAuthorizationResponseCodeList);
            tlvDictionary.Add(Parameter.TLV_DDOL, DefaultValueForDDOL);
            tlvDictionary.Add(Parameter.TLV_MERCHANT_CATEGORY_CODE, DefaultMerchantCategoryCode);

            return tlvDictionary;
        }

        /// <summary>
        /// responseData and its HostResponseData must be non-null. The host's chip data may be
        /// null, and then only the approval code, a response code derived from the approval result
        /// and the default code list are sent.
        /// </summary>
        public static Dictionary<Parameter, string> GetCompleteTransactionInput(PaymentAuthorizeResponseData responseData)
        {
            HostResponseData hostResponse = responseData.HostResponseData;
            ChipData hostResponseChipData = hostResponse.ChipData;

            Dictionary<Parameter, string> tlvDictionary = new Dictionary<Parameter, string>();

            tlvDictionary.Add(Parameter.ROAMDATA_TAG, "EMVCompleteTransaction");

            // Always reports the online process as completed under this parameter.
            tlvDictionary.Add(Parameter.VW_CONTACTLESS_STOP_AFTER_ONLINE, ResultOfOnlineProcessComplete);

            // Host/Authority Identification Code.
            if (hostResponse.ApprovalCode != null)
                tlvDictionary.Add(Parameter.TLV_AUTHORIZATION_CODE, HexUtil.HexFromBytes(Encoding.ASCII.GetBytes(hostResponse.ApprovalCode)));

            // The host's own 0x8A bytes are preferred; only when they are absent is a response
            // code made from the approval result.
            byte[] responseCodeBytes = hostResponseChipData?.GetRawValue(0x8A);
            if (responseCodeBytes == null)
            {
                if (hostResponse.AuthorizationResult.IsApproved())
                {
                    tlvDictionary.Add(Parameter.TLV_AUTHORIZATION_RESPONSE, "3030"); // ASCII 00
                }
                else
                {
                    tlvDictionary.Add(Parameter.TLV_AUTHORIZATION_RESPONSE, "3035"); // ASCII 05
                }
            }
            else
            {
                tlvDictionary.Add(Parameter.TLV_AUTHORIZATION_RESPONSE, HexUtil.HexFromBytes(responseCodeBytes));
            }

            // Tags 0x71, 0x72 and 0x91 are each forwarded as hex only when the host sent them.
            if (hostResponseChipData?.GetRawValue(0x71) != null)
                tlvDictionary.Add(Parameter.TLV_ARPC, HexUtil.HexFromBytes(hostResponseChipData.GetRawValue(0x71)));
            if (hostResponseChipData?.GetRawValue(0x72) != null)
                tlvDictionary.Add(Parameter.TLV_SCRIPT, HexUtil.HexFromBytes(hostResponseChipData.GetRawValue(0x72)));
            if (hostResponseChipData?.GetRawValue(0x91) != null)
                tlvDictionary.Add(Parameter.TLV_EMV_EVENT_ISSUER_AUTH_DATA, HexUtil.HexFromBytes(hostResponseChipData.GetRawValue(0x91)));
            
            string authResponseList = DefaultAuthorizationResponseCodeList;
            // Uses the host's raw 0x8A bytes, not the approval fallback, so with no 0x8A the
            // default list is kept; Replace changes every "3031" or "3030" in the hex string, not just
            // whole codes.
            switch (HexUtil.HexFromBytes(responseCodeBytes))
            {
                case "3032": // ASCII 02
                    authResponseList = authResponseList.Replace("3031", "3032");
                    break;
                case "3130": // ASCII 10
                    authResponseList = authResponseList.Replace("3030", "3130");
                    break;
            }
            // The code list is always sent, unchanged for any host code other than ASCII 02 or 10.
            tlvDictionary.Add(Parameter.TLV_AUTHORIZATION_RESPONSE_CODE_LIST, authResponseList);

            return tlvDictionary;
        }

        /// <summary>
        /// Sends only the command name; stopping needs no TLV values.
        /// </summary>
        public static Dictionary<Parameter, string> GetStopTransactionInput()
        {
            return new Dictionary<Parameter, string>
            {
                { Parameter.ROAMDATA_TAG, "EMVTransactionStop" },
            };
        }

        /// <summary>
        /// Drops the last character, then the first three. For example, "abcd12e" becomes "d12",
        /// and a four-character string becomes empty. A string shorter than four characters makes
        /// Remove throw ArgumentOutOfRangeException.
        /// </summary>
        static string FormatPrintableValue(string printableValue)
        {
            if (printableValue == null)
                return null;
            return printableValue.Remove(printableValue.Length - 1).Remove(0, 3);
        }
    }
}
