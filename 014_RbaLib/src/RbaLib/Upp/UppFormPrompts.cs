/*
 * Holds a prompt field name, a total label, and integer prompt numbers for messages and buttons
 * shown on device forms.
 */
namespace RbaLib.Upp
{
    internal static class UppFormPrompts
    {
        internal const string LINE_1 = "PROMPTLINE1";
        internal const string TOTAL_LABEL = "TOTAL";
        /// <summary>
        /// Message numbers run in strictly ascending order from 2 to 420 with none repeated, so a
        /// new number can be checked for clashes by its place in the list; C# would accept a
        /// duplicate silently.
        /// </summary>
        internal const int PROCESSING_PLEASE_WAIT = 2;
        internal const int SWIPE_CARD = 3;
        internal const int CARD_READ_ERROR = 5;
        internal const int SELECT_PAYMENT = 6;
        internal const int CONFIRM_AMOUNT = 10;
        internal const int INVALID_CARD_TYPE_FOR_PAYMENT = 12;
        internal const int CASHBACK_LIMIT = 17;
        internal const int APPROVED = 21;
        internal const int DECLINED = 22;
        internal const int CARD_NOT_ACCEPTED = 25;
        internal const int CONFIRM_AMOUNT_CASHBACK = 41;
        internal const int INSERT_CARD = 100;
        internal const int REMOVE_CARD = 101;
        internal const int HAND_CARD_TO_CASHIER = 126;
        internal const int SCAN_BARCODE = 127;
        internal const int SIGNATURE = 165;
        internal const int SWIPE_TAP = 166;
        internal const int WAIT_FOR_CASHIER = 171;
        internal const int APPROVED_WITH_AMOUNT = 207;
        internal const int CALL_FOR_AUTHORIZATION = 284;
        internal const int INCORRECT_PIN = 300;
        internal const int APP_NOT_SUPPORTED = 305;
        internal const int CHIP_INSERT_REQUIRED = 306;
        internal const int TAP_FAILED_INSERT_OR_SWIPE = 307;
        internal const int AUTHORIZING = 309;
        internal const int INSERT_SWIPE = 311;
        internal const int INSERT_SWIPE_TAP = 312;
        internal const int TRANSACTION_CANCELED = 353;
        internal const int PRESENT_ONE_CARD_ONLY = 374;
        internal const int PLEASE_RE_TAP_CARD = 383;
        internal const int TOO_MANY_TAPS = 420;
        /// <summary>
        /// The button numbers 104, 105, 118 and 113 fall between REMOVE_CARD at 101 and
        /// HAND_CARD_TO_CASHIER at 126, and they are out of order, so a clash check must include
        /// them.
        /// </summary>
        internal const int BUTTON_CREDIT = 104;
        internal const int BUTTON_DEBIT = 105;
        internal const int BUTTON_YES = 118;
        internal const int BUTTON_NO = 113;
    }
}
