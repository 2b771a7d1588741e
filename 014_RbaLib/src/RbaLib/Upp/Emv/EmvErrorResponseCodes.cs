/*
 * Holds string constants for EMV error response codes, so code that compares or emits them shares
 * one spelling instead of repeating literals. The class holds nothing but these constants.
 */
namespace RbaLib.Upp.Emv
{
    internal sealed class EmvErrorResponseCodes
    {
        public const string ApplicationBlocked = "APBLK";
        public const string ApplicationNotSelected = "APNSL";
        public const string AuthorizationResponseReceivedTimeout = "ARRT";
        public const string AuthorizationResponseSendFailed = "ARSF";
        public const string CardBlocked = "CABLK";
        public const string Canceled = "CAN";
        public const string CardDataInvalid = "CDIV";
        public const string CardDataInvalidNoFallback = "CDIVN";
        public const string CardExpired = "CEXP";
        public const string CardNotSupported = "CNSUP";
        public const string CardRemovedPrematurely = "CRPRE";
        public const string ConfirmationResponseSendFailed = "CRSF";
        public const string Fatal = "FATAL";
        public const string LanguageNotSelected = "LGNSL";
        public const string PinNotEntered = "PINNE";
        /// <summary>
        /// Codes are not fixed-length: they run from three letters (CAN) to eight (NOPINKEY), so no
        /// fixed field width can be assumed.
        /// </summary>
        public const string InvalidPinKey = "NOPINKEY";
        public const string Track2ConsistencyCheckFailed = "T2CF";
        public const string TransactionPreparationSendFailed = "TPSF";
        public const string UserInterfaceTimeout = "UITMO";
    }
}
