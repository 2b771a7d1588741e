/*
 * Identifies states numbered 0 through 93 in declaration order with no gaps. They fall into groups
 * for card reads, payments, language and card type choice, cashback, PIN, EMV contact and
 * contactless steps, non-EMV, barcode and token payments, signature capture, user input, display
 * and abort.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppStateId
    {
        /// <summary>
        /// None is zero, the value of an unassigned UppStateId field, so a fresh field reads None
        /// rather than Idle.
        /// </summary>
        None = 0,
        Idle = 1,
        /// <summary>
        /// Many states come as an action state followed by a WaitFor state for its reply; for
        /// example, CardReadStartCardRead at 2 is followed by CardReadWaitForCardReadResponse at 3.
        /// </summary>
        CardReadStartCardRead = 2,
        CardReadWaitForCardReadResponse = 3,
        CardReadStartBarcodeScan = 4,
        CardReadWaitForBarcodeScanResponse = 5,
        PaymentStartCardRead = 6,
        PaymentWaitForCardReadResponse = 7,
        SelectLanguage = 8,
        WaitForLanguageSelectionResponse = 9,
        SelectCardType = 10, // 0x0000000A
        WaitForCardTypeSelectionResponse = 11, // 0x0000000B
        WaitForEmvCardTypeSelectionResponse = 12, // 0x0000000C
        /// <summary>
        /// Cashback appears in four parallel groups: here at 13 to 15, QuickChip at 28 to 30,
        /// contactless at 32 to 34 and EMV contact at 39 to 41. Each group has a select state and
        /// separate waits for a chosen amount and an entered amount.
        /// </summary>
        SelectCashBackAmount = 13, // 0x0000000D
        WaitForSelectCashbackAmountResponse = 14, // 0x0000000E
        WaitForEnterCashBackAmountResponse = 15, // 0x0000000F
        ConfirmAmount = 16, // 0x00000010
        WaitForConfirmAmountResponse = 17, // 0x00000011
        RequestPin = 18, // 0x00000012
        WaitForPinEntryResponse = 19, // 0x00000013
        WaitForEmvContactStartTransactionResponse = 20, // 0x00000014
        WaitForEmvAidSelectionNotification = 21, // 0x00000015
        WaitForEmvContactSuspendStepV = 22, // 0x00000016
        EmvSelectDebitOrCredit = 23, // 0x00000017
        WaitForEmvAidSelectionResponse = 24, // 0x00000018
        WaitForEmvContactSuspendStepG = 25, // 0x00000019
        WaitForEmvTrack2Equivalent = 26, // 0x0000001A
        WaitForQuickChipAuthOrTrack2EquivalentOrStatus = 27, // 0x0000001B
        QuickChipSelectCashbackAmount = 28, // 0x0000001C
        WaitForQuickChipSelectCashbackAmountResponse = 29, // 0x0000001D
        WaitForQuickChipEnterCashBackAmountResponse = 30, // 0x0000001E
        /// <summary>
        /// Only the QuickChip and EMV contact cashback groups add resume states: 31 here, and 42
        /// with its wait at 43.
        /// </summary>
        QuickChipResumeAfterCashbackSuspendStep = 31, // 0x0000001F
        ContactlessSelectCashbackAmount = 32, // 0x00000020
        WaitForContactlessSelectCashbackAmountResponse = 33, // 0x00000021
        WaitForContactlessEnterCashBackAmountResponse = 34, // 0x00000022
        WaitForEmvContactSuspendStepH = 35, // 0x00000023
        EmvSendCardReadEvent = 36, // 0x00000024
        EmvCompleteCardReadEvent = 37, // 0x00000025
        ValidateEmvCashbackPaymentOptions = 38, // 0x00000026
        EmvContactSelectCashbackAmount = 39, // 0x00000027
        WaitForEmvContactSelectCashbackAmountResponse = 40, // 0x00000028
        WaitForEmvContactEnterCashBackAmountResponse = 41, // 0x00000029
        EmvResumeAfterCashback = 42, // 0x0000002A
        WaitForEmvContactCashbackSuspendStep = 43, // 0x0000002B
        EmvContactSendDccTagsAndResume = 44, // 0x0000002C
        EmvTriggerAuthorizationRequest = 45, // 0x0000002D
        WaitForEmvAuthorizationRequest = 46, // 0x0000002E
        WaitForEmvRefundAuthorizationMessage = 47, // 0x0000002F
        EmvSendHostAuthorizationRequest = 48, // 0x00000030
        WaitForEmvHostAuthorizationResponse = 49, // 0x00000031
        WaitForEmvOnlinePinEntryResponse = 50, // 0x00000032
        WaitForEmvHostReferralResult = 51, // 0x00000033
        WaitForEmvContactAuthorizationResponse = 52, // 0x00000034
        WaitForEmvContactlessAuthorizationConfirmation = 53, // 0x00000035
        WaitForEmvContactlessCompletionStep = 54, // 0x00000036
        WaitForEmvCardRemoval = 55, // 0x00000037
        WaitForEmvContactHostReferralResult = 56, // 0x00000038
        /// <summary>
        /// Card removal after a bad read has its own wait state, 57, separate from the normal
        /// removal wait at 55.
        /// </summary>
        WaitForEmvCardRemovalOnBadCardRead = 57, // 0x00000039
        NonEmvSendCardReadEvent = 58, // 0x0000003A
        AuthorizeNonEmvPayment = 59, // 0x0000003B
        WaitForNonEmvHostAuthorizationResponse = 60, // 0x0000003C
        WaitForNonEmvHostReferralResult = 61, // 0x0000003D
        EmvRestartCreditRequired = 62, // 0x0000003E
        /// <summary>
        /// Barcode payments at 63 to 70 and token payments at 72 to 80 follow the same order: read,
        /// send a card read event, confirm the amount and wait, authorize, wait for the host
        /// response, and wait for the referral result.
        /// </summary>
        PaymentStartBarcodeScan = 63, // 0x0000003F
        PaymentWaitForBarcodeScanResponse = 64, // 0x00000040
        PaymentBarcodeSendCardReadEvent = 65, // 0x00000041
        PaymentBarcodeConfirmAmount = 66, // 0x00000042
        PaymentBarcodeWaitForConfirmAmountResponse = 67, // 0x00000043
        PaymentBarcodeAuthorizePayment = 68, // 0x00000044
        PaymentBarcodeWaitForHostAuthorizationResponse = 69, // 0x00000045
        PaymentBarcodeWaitForHostReferralResult = 70, // 0x00000046
        /// <summary>
        /// KeycardInitiateAbort at 71 sits between the barcode and token groups, apart from the
        /// abort states at 92 and 93.
        /// </summary>
        KeycardInitiateAbort = 71, // 0x00000047
        PaymentTokenReadHeader = 72, // 0x00000048
        PaymentTokenReadToken = 73, // 0x00000049
        PaymentTokenWaitForCardReadResponse = 74, // 0x0000004A
        PaymentTokenSendCardReadEvent = 75, // 0x0000004B
        PaymentTokenConfirmAmount = 76, // 0x0000004C
        PaymentTokenWaitForConfirmAmountResponse = 77, // 0x0000004D
        PaymentTokenAuthorizePayment = 78, // 0x0000004E
        PaymentTokenWaitForHostAuthorizationResponse = 79, // 0x0000004F
        PaymentTokenWaitForHostReferralResult = 80, // 0x00000050
        DisplayPaymentResult = 81, // 0x00000051
        PaymentSignature = 82, // 0x00000052
        WaitForPaymentSignatureResponse = 83, // 0x00000053
        WaitForPaymentSignatureBlocks = 84, // 0x00000054
        /// <summary>
        /// The standalone signature capture states 85 to 87 mirror the payment signature states 82
        /// to 84: start, wait for a response, wait for signature blocks.
        /// </summary>
        SigCapOpStart = 85, // 0x00000055
        SigCapOpWaitForSignatureResponse = 86, // 0x00000056
        SigCapOpWaitForSignatureBlocks = 87, // 0x00000057
        BeginUserInputOperation = 88, // 0x00000058
        WaitForUserInputResponse = 89, // 0x00000059
        WaitForUserInputSignatureBlocks = 90, // 0x0000005A
        RunDisplayOperation = 91, // 0x0000005B
        Abort = 92, // 0x0000005C
        /// <summary>
        /// Every member has an explicit value, so inserting one renumbers nothing; C# also accepts
        /// duplicate enum values silently, so a new state needs an unused number such as 94.
        /// </summary>
        AbortWaitForCardRemoval = 93, // 0x0000005D
    }
}
