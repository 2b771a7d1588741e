using System;
using RbaLib.Upp.Enums;
using MsrLib;
using MsrLib.Util;

namespace RbaLib.Upp
{
    /// <summary>
    /// Decodes one card type's fixed-position settings string; each field is read by character
    /// offset and length, with a default when the string is too short.
    /// </summary>
    internal class UppCardTypeInfo
    {
        // B.3.5 - Index values
        /// <summary>
        /// 0 - This card type is currently disabled. 1 - This card type  is currently enabled.
        /// </summary>
        private const int IsEnabled_Index = 0;
        /// <summary>
        /// Fields sit at even offsets with one separator character between them, so a field of
        /// length L at index i means the next starts at i + L + 1.
        /// </summary>
        private const int IsEnabled_Length = 1;
        private const bool IsEnabled_Default = false;

        /// <summary>
        /// Indicates whether the card type is a payment card type or loyalty card type.
        /// 0x30 – Debit card,
        /// 0x31 – Credit Card,
        /// 0x32 – Gift card,
        /// 0x33 – Prepaid Card,
        /// 0x34 – OTHER,
        /// 0x35 – Stored Value Card
        /// 0x36 – Fleet Card
        /// '0' - this is a payment card. '1' - this is a loyalty card.
        /// </summary>
        private const int IsPaymentCard_Index = 2;
        private const int IsPaymentCard_Length = 1;
        private const bool IsPaymentCard_Default = false;

        /// <summary>
        /// Indicates if account number is for non intrack devices.
        /// '0' - account number fully masked (ex. ************1111). ('0' value is also used if this value received in a local tran type that doesn't support track data).
        /// '1' - send account number masked out only middle digits(ex. 444444****1234).
        /// '2' - send full pan and track data alwasy .
        /// '3' - send full pan and track data based on the value in ISO section.
        /// </summary>
        private const int TrackDataRequired_Index = 4;
        private const int TrackDataRequired_Length = 1;
        /// <summary>
        /// Two is used both when the string is short and when the character is not a digit.
        /// </summary>
        private const int TrackDataRequired_Default = 2;

        /// <summary>
        /// Indicates if the Cashier Display should prompt for chip on insert or tap.
        /// '0' - use what's listed in ISO.
        /// '2' - Timeout 20.
        /// '3' - Timeout 30.
        /// '4' - Timeout 40.
        /// '5' - Timeout 50.
        /// '6' - Timeout 60.
        /// '7' - Timeout 70.
        /// '9' - Prompt for chip entry - For PINPad modes only
        /// </summary>
        private const int CashierDisplayPromptTimeout_Index = 6;
        /// <summary>
        /// Two characters are parsed, so "30" gives 30 and a non-numeric pair gives 0.
        /// </summary>
        private const int CashierDisplayPromptTimeout_Length = 2;
        private const int CashierDisplayPromptTimeout_Default = 0;

        /// <summary>
        /// Identifies the PIN prompt index for this card type.
        /// '000' - no prompt determined by host.
        /// </summary>
        private const int PinPromptIndex_Index = 9;
        private const int PinPromptIndex_Length = 3;
        private const int PinPromptIndex_Default = 0;

        /// <summary>
        /// Cashback limit for the card
        /// '00000' - no cashback for this card type.
        /// $X.XX (max X9999999.99) / Cashback value for this card type.
        /// </summary>
        private const int CashBackLimit_Index = 13;
        /// <summary>
        /// Parsed as a whole number from five characters, so "00500" gives 500; no decimal point is
        /// applied here.
        /// </summary>
        private const int CashBackLimit_Length = 5;
        private const int CashBackLimit_Default = 0;

        /// <summary>
        /// Indicates if the confirm Cashback amount should be displayed 
        /// See 4.3.2 Use RBMT to ask for advanced App to prompt for customer to confirm Cashback amount (RBMT = 5)
        /// '0'Do not prompt for confirm Cashback amount.
        /// '1'Prompt for CSR to verify transaction cashback amount.
        /// </summary>
        private const int ConfirmCashBackAmount_Index = 19;
        private const int ConfirmCashBackAmount_Length = 1;
        /// <summary>
        /// Defaults to 1, so a short or non-numeric value enables the confirm prompt.
        /// </summary>
        private const int ConfirmCashBackAmount_Default = 1;

        /// <summary>
        /// Indicates the index of the transaction amount to be used with this card.
        /// 6A.11 values listed below
        /// </summary>
        private const int AmountIndex_Index = 21;
        private const int AmountIndex_Length = 1;
        private const int AmountIndex_Default = 0;

        /// <summary>
        /// Indicates if the confirm transaction amount should be displayed. Prompt for CSR to verify amount.
        /// '0'do not prompt for confirm transaction amount (Default)
        /// '1'Prompt for CSR to verify transaction amount
        /// '2'Prompt CSR to verify transaction amount only when Cashback is greater than zero.
        /// </summary>
        private const int ConfirmAmount_Index = 23;
        private const int ConfirmAmount_Length = 1;
        public enum ConfirmAmountMode
        {
            DoNotVerify = 0,
            AlwaysVerify = 1,
            VerifyIfCashback = 2
        }
        /// <summary>
        /// Any digit is cast straight to the enum, so a value such as 7 yields an undefined
        /// ConfirmAmountMode instead of the default.
        /// </summary>
        private const ConfirmAmountMode ConfirmAmount_Default = ConfirmAmountMode.DoNotVerify;

        /// <summary>
        /// Indicates if a signature is required for this card type.
        /// '0' - signature prompt not required.
        /// '1' - prompt for signature for transaction.
        /// </summary>
        private const int IsSignatureRequired_Index = 25;
        private const int IsSignatureRequired_Length = 1;
        private const int IsSignatureRequired_Default = 0;

        /// <summary>
        /// Indicates that this transaction over a certain amount requires the printing of a signature slip.
        /// '000000' - No threshold (Default)
        /// X (max 9999.99) - specified threshold
        /// </summary>
        private const int SignatureRequiredThreshold_Index = 27;
        /// <summary>
        /// Six digits parsed as an integer, for example "001500" gives 1500.
        /// </summary>
        private const int SignatureRequiredThreshold_Length = 6;
        private const int SignatureRequiredThreshold_Default = 0;

        /// <summary>
        /// An index into the GRP message set displayed on the multi-function display when the card for this type is swiped.
        /// '000' - none
        /// </summary>
        private const int CardDescriptionPromptIndex_Index = 34;
        private const int CardDescriptionPromptIndex_Length = 3;
        private const int CardDescriptionPromptIndex_Default = 0;

        /// <summary>
        /// Indicates if the terminal displays an expiration date prompt prior to Track 2 decryption. Add for non track decryption only.
        /// '0' - Do not prompt for expiry date (Default)
        /// '1' - Validate expiry date
        ///
        /// Fixed in Hasp as of 2018-01-11; there was an incorrect offset of 37 that was fixed to 38.
        /// </summary>
        private const int VerifyExpiryDate_Index = 38;
        private const int VerifyExpiryDate_Length = 1;
        private const bool VerifyExpiryDate_Default = false;

        /// <summary>
        /// Indicates what the terminal should do upon a PIN Entry Cancel action.
        /// '0' - Respond protocol CLEAR with a user cancel error.
        /// '1' - Attempt PINless transaction.
        /// '9' - Prompt cashier device (for PIN Pad)
        /// </summary>
        private const int PinEntryCancelAction_Index = 40;
        private const int PinEntryCancelAction_Length = 1;
        private const string PinEntryCancelAction_Default = "0";

        /// <summary>
        /// Indicates if the terminal allows partial payments(s) when a customer has insufficient funds on the card, cash and check.
        /// '0' - Partial payments are not supported.
        /// '1' - Use partial payments for a gift card(s).
        /// </summary>
        private const int IsPartialPaymentAllowed_Index = 42;
        private const int IsPartialPaymentAllowed_Length = 1;
        private const bool IsPartialPaymentAllowed_Default = false;

        /// <summary>
        /// Indicates what channel encrytpion will be applied: KID 
        /// 0 = OPEN
        /// 1 – Device encryption
        /// 2 – Always Encryption
        /// 3 – Always Encryption Always Prompt for carry
        /// 4 – Always Encryption Always Prompt for PIN
        /// 5 – Always Encryption Always Prompt # of Digits In PIN
        /// 6 – Always Encryption Always Prompt # of Digits In PIN, PIN Bypass on ENTER
        ///
        /// Fixed in Hasp as of 2018-01-11; there was an incorrect offset of 43 that was fixed to 44.
        /// </summary>
        private const int EncryptionIndex_Index = 44;
        private const int EncryptionIndex_Length = 1;
        /// <summary>
        /// The default is "D", which is not among the listed digits; callers must handle that
        /// value.
        /// </summary>
        private const string EncryptionIndex_Default = "D";

        /// <summary>
        /// Indicates if the terminal should prompt the operator to prompt for expiry date on a manually-entered card.
        /// '0' - Do not prompt 
        /// '1' – Prompt 
        ///
        /// Fixed in Hasp as of 2018-01-11; there was an incorrect offset of 45 that was fixed to 46.
        /// </summary>
        private const int IsPromptExpiryDateOnManualEntry_Index = 46;
        private const int IsPromptExpiryDateOnManualEntry_Length = 1;
        private const bool IsPromptExpiryDateOnManualEntry_Default = false;

        /// <summary>
        /// Indicates if the terminal should prompt for CVV2 on manually entered card if the value is included in the KB_tag.
        /// '0' – Do not prompt 
        /// '1' – Prompt
        ///
        /// Fixed in Hasp as of 2018-01-11; there was an incorrect offset of 46 that was fixed to 48.
        /// </summary>
        private const int IsPromptCvvOnManualEntry_Index = 48;
        private const int IsPromptCvvOnManualEntry_Length = 1;
        private const bool IsPromptCvvOnManualEntry_Default = false;

        /// <summary>
        /// Indicates the allowed input sources for this card type, each input source being specified by a character:
        /// M   Manually keyed
        /// 8   Contactless
        /// 8L  Contactless plain payWave
        /// 8M  Contactless plain payWave with Amex ending card data prefix
        /// S   Swipe
        /// E   Chip, EMV
        /// H   Chip, HYBRID
        ///
        /// Fixed in Hasp as of 2018-01-11; there was an incorrect offset of 47 that was fixed to 50.
        /// </summary>
        private const int CardSources_Index = 50;
        private const int CardSources_Length = 3;
        /// <summary>
        /// Three characters are read, so a source list longer than three is cut, and "8L" counts as
        /// two characters within it.
        /// </summary>
        private const string CardSources_Default = "88E";

        /// <summary>
        /// Indicates if EMV IP on refund is allowed for this card.
        /// '0' - Do not allow EMV IP on refund for this card. HDT will not do a balace read on refunds
        /// '1' - Allow EMV IP on refunds for this card. HDT will do a balance read on refunds to determine if it needs to generate a value for tag 9F02 (Amount Authorized)
        /// </summary>
        private const int IsFullEmvOnRefund_Index = 54;
        private const int IsFullEmvOnRefund_Length = 1;
        private const bool IsFullEmvOnRefund_Default = false;

        // Properties
        // The long data configuration string
        public string Data { get; }
        
        // Irrespecitve of source, get some info about the card to make using some functions easier
        internal UppPaymentType CardType { get; }

        // Irrespective of source, get some specific data from that config string
        internal bool IsEnabled => Data.Length >= (IsEnabled_Index + IsEnabled_Length) ? Data.Substring(IsEnabled_Index, IsEnabled_Length) == "1" : false;
        /// <summary>
        /// Payment means the character is "0"; any other character, or a short string, gives false.
        /// </summary>
        internal bool IsPaymentCard => Data.Length >= (IsPaymentCard_Index + IsPaymentCard_Length) ? Data.Substring(IsPaymentCard_Index, IsPaymentCard_Length) == "0" : false;
        internal int TrackDataRequired => Data.Length >= (TrackDataRequired_Index + TrackDataRequired_Length) ? (int.TryParse(Data.Substring(TrackDataRequired_Index, TrackDataRequired_Length), out var val) ? val : TrackDataRequired_Default) : TrackDataRequired_Default;
        internal int CashierDisplayPromptTimeout => Data.Length >= (CashierDisplayPromptTimeout_Index + CashierDisplayPromptTimeout_Length) ? (int.TryParse(Data.Substring(CashierDisplayPromptTimeout_Index, CashierDisplayPromptTimeout_Length), out var val) ? val : CashierDisplayPromptTimeout_Default) : CashierDisplayPromptTimeout_Default;
        internal int PinPromptIndex => Data.Length >= (PinPromptIndex_Index + PinPromptIndex_Length) ? (int.TryParse(Data.Substring(PinPromptIndex_Index, PinPromptIndex_Length), out var val) ? val : PinPromptIndex_Default) : PinPromptIndex_Default;
        internal int CashBackLimit => Data.Length >= (CashBackLimit_Index + CashBackLimit_Length) ? (int.TryParse(Data.Substring(CashBackLimit_Index, CashBackLimit_Length), out var val) ? val : CashBackLimit_Default) : CashBackLimit_Default;
        internal int ConfirmCashBackAmount => Data.Length >= (ConfirmCashBackAmount_Index + ConfirmCashBackAmount_Length) ? (int.TryParse(Data.Substring(ConfirmCashBackAmount_Index, ConfirmCashBackAmount_Length), out var val) ? val : ConfirmCashBackAmount_Default) : ConfirmCashBackAmount_Default;
        internal int AmountIndex => Data.Length >= (AmountIndex_Index + AmountIndex_Length) ? (int.TryParse(Data.Substring(AmountIndex_Index, AmountIndex_Length), out var val) ? val : AmountIndex_Default) : AmountIndex_Default;
        internal ConfirmAmountMode ConfirmAmount => Data.Length >= (ConfirmAmount_Index + ConfirmAmount_Length) ? (int.TryParse(Data.Substring(ConfirmAmount_Index, ConfirmAmount_Length), out var val) ? (ConfirmAmountMode)val : ConfirmAmount_Default) : ConfirmAmount_Default;
        internal int IsSignatureRequired => Data.Length >= (IsSignatureRequired_Index + IsSignatureRequired_Length) ? (int.TryParse(Data.Substring(IsSignatureRequired_Index, IsSignatureRequired_Length), out var val) ? val : IsSignatureRequired_Default) : IsSignatureRequired_Default;
        internal int SignatureRequiredThreshold => Data.Length >= (SignatureRequiredThreshold_Index + SignatureRequiredThreshold_Length) ? (int.TryParse(Data.Substring(SignatureRequiredThreshold_Index, SignatureRequiredThreshold_Length), out var val) ? val : SignatureRequiredThreshold_Default) : SignatureRequiredThreshold_Default;
        internal int CardDescriptionPromptIndex => Data.Length >= (CardDescriptionPromptIndex_Index + CardDescriptionPromptIndex_Length) ? (int.TryParse(Data.Substring(CardDescriptionPromptIndex_Index, CardDescriptionPromptIndex_Length), out var val) ? val : CardDescriptionPromptIndex_Default) : CardDescriptionPromptIndex_Default;
        /// <summary>
        /// Boolean fields treat only "1" as true; any other character is false, not the default.
        /// </summary>
        internal bool VerifyExpiryDate => Data.Length >= (VerifyExpiryDate_Index + VerifyExpiryDate_Length) ? Data.Substring(VerifyExpiryDate_Index, VerifyExpiryDate_Length) == "1" : VerifyExpiryDate_Default;
        /// <summary>
        /// String fields return the raw character without checking it against the listed values.
        /// </summary>
        internal string PinEntryCancelAction => Data.Length >= (PinEntryCancelAction_Index + PinEntryCancelAction_Length) ? Data.Substring(PinEntryCancelAction_Index, PinEntryCancelAction_Length) : PinEntryCancelAction_Default;
        internal bool IsPartialPaymentAllowed => Data.Length >= (IsPartialPaymentAllowed_Index + IsPartialPaymentAllowed_Length) ? Data.Substring(IsPartialPaymentAllowed_Index, IsPartialPaymentAllowed_Length) == "1" : IsPartialPaymentAllowed_Default;
        internal string EncryptionIndex => Data.Length >= (EncryptionIndex_Index + EncryptionIndex_Length) ? Data.Substring(EncryptionIndex_Index, EncryptionIndex_Length) : EncryptionIndex_Default;
        internal bool IsPromptExpiryDateOnManualEntry => Data.Length >= (IsPromptExpiryDateOnManualEntry_Index + IsPromptExpiryDateOnManualEntry_Length) ? Data.Substring(IsPromptExpiryDateOnManualEntry_Index, IsPromptExpiryDateOnManualEntry_Length) == "1" : IsPromptExpiryDateOnManualEntry_Default;
        internal bool IsPromptCvvOnManualEntry => Data.Length >= (IsPromptCvvOnManualEntry_Index + IsPromptCvvOnManualEntry_Length) ? Data.Substring(IsPromptCvvOnManualEntry_Index, IsPromptCvvOnManualEntry_Length) == "1" : IsPromptCvvOnManualEntry_Default;
        internal string CardSources => Data.Length >= (CardSources_Index + CardSources_Length) ? Data.Substring(CardSources_Index, CardSources_Length) : CardSources_Default;
        internal bool IsFullEmvOnRefund => Data.Length >= (IsFullEmvOnRefund_Index + IsFullEmvOnRefund_Length) ? Data.Substring(IsFullEmvOnRefund_Index, IsFullEmvOnRefund_Length) == "1" : IsFullEmvOnRefund_Default;

        internal UppCardTypeInfo(UppPaymentType cardType, string data)
        {
            CardType = cardType;
            // A null settings string becomes empty, so every property returns its default instead
            // of throwing.
            Data = data ?? string.Empty;
        }
    }
}
