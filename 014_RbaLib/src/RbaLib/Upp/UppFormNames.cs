/*
 * Holds the device form file names used for messages, cashback, amount confirmation, card removal,
 * account and language selection, signature capture, PIN entry, the idle screen and the camera.
 * Every name ends in .K3Z.
 */
namespace RbaLib.Upp
{
    internal static class UppFormNames
    {
        internal const string DISPLAY_MESSAGE = "MSGTHICK.K3Z";
        internal const string PELLAREN_AD = "AD1.K3Z";
        /// <summary>
        /// The three cashback constants name three different files, so each can be renamed on its
        /// own.
        /// </summary>
        internal const string CASH_BACK = "CASHB.K3Z";
        internal const string CASH_BACK_SELECT_AMOUNT = "CASHBA.K3Z";
        internal const string CASH_BACK_ENTER_AMOUNT = "CASHBO.K3Z";
        internal const string CONFIRM_AMOUNT = "ECONFIRM.K3Z";
        internal const string REMOVE = "ECARDREMOVE.K3Z";
        internal const string SELECT_ACCOUNT = "EACCOUNT.K3Z";
        internal const string SELECT_LANGUAGE = "ELANG.K3Z";
        internal const string SIGNATURE_CAPTURE = "SIGN.K3Z";
        internal const string PIN_ENTRY = "PIN.K3Z";
        /// <summary>
        /// Shares "AD1.K3Z" with PELLAREN_AD. Changing one name without the other splits the two
        /// screens.
        /// </summary>
        internal const string IDLE = "AD1.K3Z";
        internal const string BARCODE_IMAGER = "CAMERAB.K3Z";
    }
}
