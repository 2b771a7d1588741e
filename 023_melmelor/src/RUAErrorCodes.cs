/*
 * Maps the library's ErrorCode values to numeric codes and to their text names, in both
 * directions, through four static dictionaries. Each public lookup first calls initialize, which
 * fills all four maps from one table while any of them is empty. The lookup then scans the
 * relevant map and falls back to a default when nothing matches. Each table row goes through
 * roam_addErrorCode, which fills the maps in a fixed order and swallows duplicate-key errors, so a
 * row whose code, name or ErrorCode is already taken is stored only in the maps reached before the
 * clash.
 */
using System.Collections.Generic;

namespace melmelor
{
    public static class RUAErrorCodes
    {
        /// <summary>
        /// This is the forward map from ErrorCode to numeric code; roam_addErrorCode fills the four
        /// maps in the order these fields are declared.
        /// </summary>
        private static Dictionary<ErrorCode, long> ErrorDescToCodeMapping = new Dictionary<ErrorCode, long>();
        /// <summary>
        /// Keyed by code: when two rows share a code, the row added first keeps it.
        /// </summary>
        private static Dictionary<long, ErrorCode> codeToErrorDescMapping = new Dictionary<long, ErrorCode>();
        /// <summary>
        /// Keyed by the name text, which a lookup must match exactly, including case.
        /// </summary>
        private static Dictionary<string, ErrorCode> stringtoErrorDescMapping = new Dictionary<string, ErrorCode>();
        /// <summary>
        /// A row reaches this last map only if none of its three earlier Adds clashed.
        /// </summary>
        private static Dictionary<ErrorCode, string> errorDesctoStringMapping = new Dictionary<ErrorCode, string>();

        /// <summary>
        /// Adds one row to the four maps in the order ErrorCode to code, code to ErrorCode, name to
        /// ErrorCode, then ErrorCode to name. Add throws ArgumentException on a key already
        /// present, and the catch ends the row there. The maps before the clash keep the new entry
        /// and the maps after it never get it, so a row that reuses only a code lands in the first
        /// map alone.
        /// </summary>
        private static void roam_addErrorCode(ErrorCode errorCode, string strValue, long code)
        {
            try
            {
                ErrorDescToCodeMapping.Add(errorCode, code);
                codeToErrorDescMapping.Add(code, errorCode);
                stringtoErrorDescMapping.Add(strValue, errorCode);
                errorDesctoStringMapping.Add(errorCode, strValue);
            }
            catch (System.ArgumentException ex)
            {
                //The duplicated key exception do nothing here.
            }
        }

        /// <summary>
        /// Returns the row's name text, or "&lt;unknown&gt;" when the ErrorCode has no entry in the
        /// last map, which includes any row cut off by a clash before its final Add.
        /// </summary>
        public static string getStringFromErrorDesc(ErrorCode errDesc)
        {
            initialize();

            // Every pair is scanned instead of using the key lookup; the result is the same, at a
            // cost that grows with the table size.
            foreach (KeyValuePair<ErrorCode, string> e in errorDesctoStringMapping)
            {
                if (e.Key == errDesc)
                {
                    return e.Value;
                }
            }
            return "<unknown>";
        }

        /// <summary>
        /// The text must equal a stored name exactly, with case, so "readertimeout", null or any
        /// unlisted text yields ErrorCode.Unknown.
        /// </summary>
        public static ErrorCode getErrorDescFromString(string s)
        {
            initialize();

            foreach (KeyValuePair<string, ErrorCode> e in stringtoErrorDescMapping)
            {
                if (e.Key == s)
                {
                    return e.Value;
                }
            }
            return ErrorCode.Unknown;
        }

        /// <summary>
        /// Returns -1 when the ErrorCode has no forward entry. That is also the code stored for
        /// DOWNLOAD_ERROR_NOT_SURPPORT_FILE_TYPE, so a result of -1 alone does not say which case
        /// occurred.
        /// </summary>
        public static long getCodeFromErrorDesc(ErrorCode errDesc)
        {
            initialize();

            foreach (KeyValuePair<ErrorCode, long> e in ErrorDescToCodeMapping)
            {
                if (e.Key == errDesc)
                {
                    return e.Value;
                }
            }
            return -1;
        }

        /// <summary>
        /// For a code that several rows share, the row added first wins; for example, 0x8e0b,
        /// listed for both CommandCancelledUponReceiptOfACancelWaitCommand and PIN_ENTRY_CANCELLED,
        /// resolves to the earlier row. An unlisted code gives ErrorCode.Unknown.
        /// </summary>
        public static ErrorCode getErrorDescFromCode(long code)
        {
            initialize();

            foreach (KeyValuePair<long, ErrorCode> e in codeToErrorDescMapping)
            {
                if (e.Key == code)
                {
                    return e.Value;
                }
            }
            return ErrorCode.Unknown;
        }


        /// <summary>
        /// This method is public so callers can fill the tables up front, and every lookup also
        /// calls it. If it ran again over filled maps, every row would clash on its first Add and
        /// be swallowed, leaving the maps unchanged.
        /// </summary>
        public static void initialize()
        {
            // The fill runs while any of the four maps is empty; once each holds at least one row,
            // it never runs again.
            if (
                (ErrorDescToCodeMapping.Count == 0 || codeToErrorDescMapping.Count == 0 || stringtoErrorDescMapping.Count == 0) ||
                errorDesctoStringMapping.Count == 0

                )
            {
                // Rows are added in this order, so where two rows clash the earlier one keeps the
                // contested key. These first rows use small codes from 3 to 18.
                roam_addErrorCode(ErrorCode.FailedToDecodeAudioWaveform,  "FailedToDecodeAudioWaveform", 3 );
                roam_addErrorCode(ErrorCode.NotEnoughMemory,  "NotEnoughMemory", 4 );
                roam_addErrorCode(ErrorCode.ReaderTimeout,  "ReaderTimeout", 5 );
                roam_addErrorCode(ErrorCode.ByteFormatError,  "ByteFormatError", 6 );
                roam_addErrorCode(ErrorCode.FrameFormatError,  "FrameFormatError", 7 );
                roam_addErrorCode(ErrorCode.UnknownError,  "UnknownError", 8 );
                roam_addErrorCode(ErrorCode.AudioTrackWriteDataError,  "AudioTrackWriteDataError", 9 );
                roam_addErrorCode(ErrorCode.AudioRecordReadDataError,  "AudioRecordReadDataError", 16 );
                roam_addErrorCode(ErrorCode.ExchangeStateError,  "ExchangeStateError", 17 );
                roam_addErrorCode(ErrorCode.InvalidCommandResponse,  "InvalidCommandResponse", 18 );
                // From here the codes run from 0x9901 to 0x9921 and are listed out of numeric
                // order; order matters only for clashes, and none of these codes repeats.
                roam_addErrorCode(ErrorCode.NOT_SUPPORTED_BY_READER,  "NOT_SUPPORTED_BY_READER", 0x9901 );
                roam_addErrorCode(ErrorCode.MISSING_MANDATORY_PARAMETERS,  "MISSING_MANDATORY_PARAMETERS", 0x9902 );
                roam_addErrorCode(ErrorCode.ERROR_READING_KSN,  "ERROR_READING_KSN", 0x9903 );
                roam_addErrorCode(ErrorCode.ERROR_READING_VERSION,  "ERROR_READING_VERSION", 0x9904 );
                roam_addErrorCode(ErrorCode.G4X_FAILED_TO_GET_KSN,  "G4X_FAILED_TO_GET_KSN", 0x9910 );
                roam_addErrorCode(ErrorCode.G4X_DECODE_SWIPE_FAIL,  "G4X_DECODE_SWIPE_FAIL", 0x9911 );
                roam_addErrorCode(ErrorCode.G4X_DECODE_TAP_FAIL,  "G4X_DECODE_TAP_FAIL", 0x9912 );
                roam_addErrorCode(ErrorCode.G4X_DECODE_CRC_ERROR,  "G4X_DECODE_CRC_ERROR", 0x9913 );
                roam_addErrorCode(ErrorCode.G4X_DECODE_COMM_ERROR,  "G4X_DECODE_COMM_ERROR", 0x9914 );
                roam_addErrorCode(ErrorCode.G4X_DECODE_CARD_NOT_SUPPORTED,  "G4X_DECODE_CARD_NOT_SUPPORTED", 0x9915 );
                roam_addErrorCode(ErrorCode.G4x_DECODE_UNKNOWN_ERROR,  "G4x_DECODE_UNKNOWN_ERROR", 0x9916 );
                roam_addErrorCode(ErrorCode.ReaderInterrupted,  "ReaderInterrupted", 0x9917 );
                roam_addErrorCode(ErrorCode.ReaderGeneralError,  "ReaderGeneralError", 0x9918 );
                roam_addErrorCode(ErrorCode.ReaderNotInitialized,  "ReaderNotInitialized", 0x9921 );
                roam_addErrorCode(ErrorCode.CardReaderNotConnected,  "CardReaderNotConnected", 0x9919 );
                // Codes in the 0x8e00 range follow; 0x8e0b here is reused later by
                // PIN_ENTRY_CANCELLED.
                roam_addErrorCode(ErrorCode.InvalidTransmittedDataLength,  "InvalidTransmittedDataLength", 0x8e02 );
                roam_addErrorCode(ErrorCode.InstructionNotSupportedByThisReader,  "InstructionNotSupportedByThisReader", 0x8e04 );
                roam_addErrorCode(ErrorCode.InvalidParameters,  "InvalidParameters", 0x8e05 );
                roam_addErrorCode(ErrorCode.CommandNotValidAtThisPoint,  "CommandNotValidAtThisPoint", 0x8e09 );
                roam_addErrorCode(ErrorCode.TimeoutExpired,  "TimeoutExpired", 0x8e0a );
                roam_addErrorCode(ErrorCode.CommandCancelledUponReceiptOfACancelWaitCommand,  "CommandCancelledUponReceiptOfACancelWaitCommand", 0x8e0b );
                roam_addErrorCode(ErrorCode.CardReaderGeneralError,  "CardReaderGeneralError", 0x8e81 );
                roam_addErrorCode(ErrorCode.CardNotPresentOrNotFullyInserted,  "CardNotPresentOrNotFullyInserted", 0x8e84 );
                roam_addErrorCode(ErrorCode.CardInterfaceGeneralError,  "CardInterfaceGeneralError", 0x8e86 );
                roam_addErrorCode(ErrorCode.BackgroundMagneticCardReadingIsInTheWrongStateForTheCommandThatWasIssued,  "BackgroundMagneticCardReadingIsInTheWrongStateForTheCommandThatWasIssued", 0x8e0c );
                roam_addErrorCode(ErrorCode.NoBackgroundMagneticCardDataAvailable,  "NoBackgroundMagneticCardDataAvailable", 0x8e0d );
                // This is the 0xc100 block; 0xc180 and 0xc181 are added further down, next to the
                // PIN rows.
                roam_addErrorCode(ErrorCode.MandatoryEMVTLVDataMissing,  "MandatoryEMVTLVDataMissing", 0xc100 );
                roam_addErrorCode(ErrorCode.StorageFull,  "StorageFull", 0xc101 );
                roam_addErrorCode(ErrorCode.NonEMVCardOrCardError,  "NonEMVCardOrCardError", 0xc102 );
                roam_addErrorCode(ErrorCode.NoMutuallySupportedAIDs,  "NoMutuallySupportedAIDs", 0xc103 );
                roam_addErrorCode(ErrorCode.AIDNotInListOfMutuallySupportedAIDs,  "AIDNotInListOfMutuallySupportedAIDs", 0xc104 );
                roam_addErrorCode(ErrorCode.DOLNotConfigured,  "DOLNotConfigured", 0xc105 );
                roam_addErrorCode(ErrorCode.RSAKeyNotFound,  "RSAKeyNotFound", 0xc106 );
                roam_addErrorCode(ErrorCode.NoRSAKeysAvailable,  "NoRSAKeysAvailable", 0xc107 );
                roam_addErrorCode(ErrorCode.DuplicateRSAKey,  "DuplicateRSAKey", 0xc108 );
                roam_addErrorCode(ErrorCode.DuplicateAID,  "DuplicateAID", 0xc109 );
                roam_addErrorCode(ErrorCode.ApplicationBlocked,  "ApplicationBlocked", 0xc10a );
                roam_addErrorCode(ErrorCode.CardBlocked,  "CardBlocked", 0xc10b );
                roam_addErrorCode(ErrorCode.ExceededAllowedCardInsertions,  "ExceededAllowedCardInsertions", 0xc10c );
                roam_addErrorCode(ErrorCode.NonCertifiedEMVKernelConfiguration,  "NonCertifiedEMVKernelConfiguration", 0xc10d );
                roam_addErrorCode(ErrorCode.RevertedContactlessTransactionHasFailedButMayBeAttemptedOverAContactInterface,  "RevertedContactlessTransactionHasFailedButMayBeAttemptedOverAContactInterface", 0xc184 );
                roam_addErrorCode(ErrorCode.ICCHasBeenInsertedButInsertionWasDisabled,  "ICCHasBeenInsertedButInsertionWasDisabled", 0xc185 );
                roam_addErrorCode(ErrorCode.ContactlessNotPermitted,  "ContactlessNotPermitted", 0xc186 );
                roam_addErrorCode(ErrorCode.ContactlessApplicationError,  "ContactlessApplicationError", 0xc187 );
                roam_addErrorCode(ErrorCode.ExternalDeviceShouldUpdateTheDisplayAndRestartContactlessProcessing,  "ExternalDeviceShouldUpdateTheDisplayAndRestartContactlessProcessing", 0xc188 );
                roam_addErrorCode(ErrorCode.ErrorsExistInTheRiskParameterRecordsSubmittedUsingTagDF6B,  "ErrorsExistInTheRiskParameterRecordsSubmittedUsingTagDF6B", 0xc189 );
                roam_addErrorCode(ErrorCode.RevertedContactlessTransactionHasFailedAndMayBeAttemptedUsingContactICCOnlyButPINPadICCProcessingIsNotEnabled,  "RevertedContactlessTransactionHasFailedAndMayBeAttemptedUsingContactICCOnlyButPINPadICCProcessingIsNotEnabled", 0xc18a );
                roam_addErrorCode(ErrorCode.BatteryTooLowError,  "BatteryTooLowError", 0xc1a0 );
                roam_addErrorCode(ErrorCode.CardExpired,  "CardExpired", 0x8e90 );
                roam_addErrorCode(ErrorCode.CardNotYetValid,  "CardNotYetValid", 0x8e91 );
                roam_addErrorCode(ErrorCode.InvalidTrackData,  "InvalidTrackData", 0x8e92 );
                roam_addErrorCode(ErrorCode.CommandNotValidAtThisPointE2E,  "CommandNotValidAtThisPointE2E", 0x8e93 );
                roam_addErrorCode(ErrorCode.FleetCardPINVerificationFailed,  "FleetCardPINVerificationFailed", 0x8f01 );
                // FleetCardEncryptionKeyNotAvailable with 0x8f02 is listed again further down;
                // that second row clashes on its first Add and changes nothing.
                roam_addErrorCode(ErrorCode.FleetCardEncryptionKeyNotAvailable,  "FleetCardEncryptionKeyNotAvailable", 0x8f02 );
                roam_addErrorCode(ErrorCode.TDESDUKPTKeyNotFound,  "TDESDUKPTKeyNotFound", 0x8f03 );
                roam_addErrorCode(ErrorCode.TDESDUKPTPINEncryptionORMACCalculationFailed,  "TDESDUKPTPINEncryptionORMACCalculationFailed", 0x8f04 );
                roam_addErrorCode(ErrorCode.TDESDUKPTKeyInjectionFailed,  "TDESDUKPTKeyInjectionFailed", 0x8f05 );
                roam_addErrorCode(ErrorCode.TDESDUKPTPINChangeFailedToCompleteSuccessfully,  "TDESDUKPTPINChangeFailedToCompleteSuccessfully", 0x8f06 );
                roam_addErrorCode(ErrorCode.SecureAreaAlreadyExists,  "SecureAreaAlreadyExists", 0x8f07 );
                roam_addErrorCode(ErrorCode.MasterOrSessionKeyNotFound,  "MasterOrSessionKeyNotFound", 0x8f0a );
                roam_addErrorCode(ErrorCode.MasterOrSessionPINEncryptionFailed,  "MasterOrSessionPINEncryptionFailed", 0x8f0b );
                roam_addErrorCode(ErrorCode.MasterOrSessionKCVDoesnotMatch,  "MasterOrSessionKCVDoesnotMatch", 0x8f0c );
                roam_addErrorCode(ErrorCode.SHA1ChecksumDoesnotMatch,  "SHA1ChecksumDoesnotMatch", 0x8f0d );
                roam_addErrorCode(ErrorCode.SHA1CalculationFailed,  "SHA1CalculationFailed", 0x8f0e );
                roam_addErrorCode(ErrorCode.PANDecryptionFailed,  "PANDecryptionFailed", 0x8f10 );
                roam_addErrorCode(ErrorCode.AESDUKPTKeyNotFound,  "AESDUKPTKeyNotFound", 0x8f11 );
                // TRACK_READ_ERROR takes 0x9920, the value between 0x9919 and 0x9921 above.
                roam_addErrorCode(ErrorCode.TRACK_READ_ERROR,  "TRACK_READ_ERROR", 0x9920 );

                roam_addErrorCode(ErrorCode.TransmittedLengthNotMatchLC,  "TransmittedLengthNotMatchLC", (0x8e06));
                roam_addErrorCode(ErrorCode.PIN_PAD_FAILURE,  "PIN_PAD_FAILURE", (0x8E00));
                // The literal 0xffff is stored as the long 65535, not as -1, so it does not clash
                // with DOWNLOAD_ERROR_NOT_SURPPORT_FILE_TYPE.
                roam_addErrorCode(ErrorCode.PIN_ENTRY_ABORTED,  "PIN_ENTRY_ABORTED", (0xffff));
                roam_addErrorCode(ErrorCode.NO_SSAHANDLE,  "NO_SSAHANDLE", (0xc181));
                roam_addErrorCode(ErrorCode.TIMEOUT_SSAHANDLE,  "TIMEOUT_SSAHANDLE", (0xc180));
                roam_addErrorCode(ErrorCode.PIN_VERIFICATION_FAILED,  "PIN_VERIFICATION_FAILED", (0x63CF));
                roam_addErrorCode(ErrorCode.PIN_TRY_LIMIT_EXCEEDED1,  "PIN_TRY_LIMIT_EXCEEDED1", (0x6983));
                roam_addErrorCode(ErrorCode.PIN_TRY_LIMIT_EXCEEDED2,  "PIN_TRY_LIMIT_EXCEEDED2", (0x6984));
                // Code 0x8e0b is already taken by CommandCancelledUponReceiptOfACancelWaitCommand,
                // so getErrorDescFromCode(0x8e0b) keeps the earlier row. The name
                // "PIN_ENTRY_CANCELLED" never reaches the string maps, so getErrorDescFromString
                // returns ErrorCode.Unknown for it.
                roam_addErrorCode(ErrorCode.PIN_ENTRY_CANCELLED,  "PIN_ENTRY_CANCELLED", (0x8e0b));
                roam_addErrorCode(ErrorCode.StopContactlessInterface,  "StopContactlessInterface", (0x6986));
                roam_addErrorCode(ErrorCode.P2PEncryptionError,  "P2PEncryptionError", (0x8ea2));
                // Repeats an earlier row with the same ErrorCode, name and code; its first Add
                // throws and the maps stay as they were.
                roam_addErrorCode(ErrorCode.FleetCardEncryptionKeyNotAvailable,  "FleetCardEncryptionKeyNotAvailable", (0x8f02));
                // Negative codes -1 to -15 and -100 hold the first DOWNLOAD_ERROR_ series,
                // followed by 0, 101 to 112 and 199 for a second series.
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_NOT_SURPPORT_FILE_TYPE,  "DOWNLOAD_ERROR_NOT_SURPPORT_FILE_TYPE", (-1));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_NOT_SURPPORT_FILE_TYPE_IN_UNS,  "DOWNLOAD_ERROR_NOT_SURPPORT_FILE_TYPE_IN_UNS", (-2));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_HANDSHAKE_FAILED,  "DOWNLOAD_ERROR_HANDSHAKE_FAILED", (-3));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_FILEPATH_WRONG,  "DOWNLOAD_ERROR_FILEPATH_WRONG", (-4));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_FILE_OPERATE_FAILED,  "DOWNLOAD_ERROR_FILE_OPERATE_FAILED", (-5));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_DEVICE_NOT_OPEN,  "DOWNLOAD_ERROR_DEVICE_NOT_OPEN", (-6));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_IS_DOWNLOADING_STATE,  "DOWNLOAD_ERROR_IS_DOWNLOADING_STATE", (-7));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_NO_RESPOND_ACK,  "DOWNLOAD_ERROR_NO_RESPOND_ACK", (-8));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_WRONG_FRAM,  "DOWNLOAD_ERROR_WRONG_FRAM", (-9));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_EXCHANGE_ERROR_STATE,  "DOWNLOAD_ERROR_EXCHANGE_ERROR_STATE", (-10));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_BLUETOOTH_DISCONNECTED,  "DOWNLOAD_ERROR_BLUETOOTH_DISCONNECTED", (-11));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_HANDSHAKE_TIMEOUT,  "DOWNLOAD_ERROR_HANDSHAKE_TIMEOUT", (-12));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_UNS_FILE_CRC_ERROR,  "DOWNLOAD_ERROR_UNS_FILE_CRC_ERROR", (-13));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_SUSPEND_OK,  "DOWNLOAD_ERROR_SUSPEND_OK", (-14));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_SUSPEND_FAILED,  "DOWNLOAD_ERROR_SUSPEND_FAILED", (-15));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_UNKNOWN_ERROR,  "DOWNLOAD_ERROR_UNKNOWN_ERROR", (-100));
                // Code 0 belongs to DOWNLOAD_ERROR_SUCCESS, so getErrorDescFromCode(0) returns
                // this row's ErrorCode.
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_SUCCESS,  "DOWNLOAD_ERROR_SUCCESS", (0));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_FILE_TYPE_UNSUPPORT,  "DOWNLOAD_ERROR_FILE_TYPE_UNSUPPORT", (101));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_FILE_CONTENT_ERROR,  "DOWNLOAD_ERROR_FILE_CONTENT_ERROR", (102));
                // The -3 row already maps the text "DOWNLOAD_ERROR_HANDSHAKE_FAILED", so the name
                // Add throws here. That text still resolves to DOWNLOAD_ERROR_HANDSHAKE_FAILED,
                // and this row adds no name entry for DOWNLOAD_ERROR_HANDSHAKE_FAILED2.
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_HANDSHAKE_FAILED2,  "DOWNLOAD_ERROR_HANDSHAKE_FAILED", (103));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_FILE_LOAD_FAILED,  "DOWNLOAD_ERROR_FILE_LOAD_FAILED", (104));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_DEVICE_OPEN_FAILED,  "DOWNLOAD_ERROR_DEVICE_OPEN_FAILED", (105));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_DEVICE_DISCONNECTED,  "DOWNLOAD_ERROR_DEVICE_DISCONNECTED", (106));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_LAUNCHUPDATE_FAILED,  "DOWNLOAD_ERROR_LAUNCHUPDATE_FAILED", (107));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_DOWNLOAD_COMM_FAILED,  "DOWNLOAD_ERROR_DOWNLOAD_COMM_FAILED", (108));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_DOWNLOAD_PARAM_ERROR,  "DOWNLOAD_ERROR_DOWNLOAD_PARAM_ERROR", (109));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_ROUTINE_START_FAILED,  "DOWNLOAD_ERROR_ROUTINE_START_FAILED", (110));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_USER_CANCEL,  "DOWNLOAD_ERROR_USER_CANCEL", (111));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_FILE_FILTER_ERROR,  "DOWNLOAD_ERROR_FILE_FILTER_ERROR", (112));
                roam_addErrorCode(ErrorCode.DOWNLOAD_ERROR_UNKNOWN,  "DOWNLOAD_ERROR_UNKNOWN", (199));

                // Rows -200 to -202 and -208 to -213 follow, with 0x2008 among them; none of these
                // codes repeats an earlier one.
                roam_addErrorCode(ErrorCode.RkiModeNotEnabled,  "RkiModeNotEnabled", (-200));
                roam_addErrorCode(ErrorCode.TriggerRkiFailed,  "TriggerRkiFailed", (-201));
                roam_addErrorCode(ErrorCode.CertificateFilesVersionInfoNotAvailable, "CertificateFilesVersionInfoNotAvailable", (-202));
                roam_addErrorCode(ErrorCode.PowerNotAppliedToCard, "PowerNotAppliedToCard", (0x2008));
                roam_addErrorCode(ErrorCode.CardReaderBusy,  "CardReaderBusy", (-208));
                roam_addErrorCode(ErrorCode.CustomMenuSelectionAborted,  "CustomMenuSelectionAborted", (-209));
                roam_addErrorCode(ErrorCode.VASBadValue,  "VASBadValue", (-210));
                roam_addErrorCode(ErrorCode.VASBadLength,  "VASBadLength", (-211));
                roam_addErrorCode(ErrorCode.VASParameterNotSet,  "VASParameterNotSet", (-212));
                // This is the last row of the fill; a new row must keep its code, name and
                // ErrorCode unused above, or it is stored only in the maps reached before the
                // clash.
                roam_addErrorCode(ErrorCode.VASMaxMerchantLimitReached,  "VASMaxMerchantLimitReached", (-213));

            }
        }
    }



}
