using System;

namespace melmelor
{
    /// <summary>
    /// Values are grouped by explicit restarts. Success through SuccessVASDataNotActivated run 0 to
    /// 15. Members from ErrorParametersNotSet begin at 20, those from ErrorVASDataNotFound at 40,
    /// and those from SwipeDetected at 101. Inserting a member inside a group shifts only the rest
    /// of that group.
    /// </summary>
    public enum VasResponseCode
    {
        /*
        * Success message.
        */
        Success,

        /*
        * NFC error message sent whenever the Android system return a NFC error.
        */
        NFCError,

        /*
        * Bad value error, generated whenever there is an unexpected invalid data return during the transaction.
        */
        BadValue,

        /*
        * Bad length error, generated when there is a length error during the VAS data exchange.
        */
        BadLength,

        /*
        * Security error generated during the security calculation in the device firmwares.
        */
        SECError,

        /*
        * Time out error.
        */
        NFCTimeout,

        /*
        * The device has read two or more cards when only one is expected.
        */
        NFCTooManyCards,

        /*
        * Unable to select the WS.
        */
        NFCSelectErr,

        /*
        * Canceled.
        */
        Canceled,

        /*
        * Success, the maximum VAS Merchants reach, no further data is added in the VAS directory.
        */
        MaxMerchantsNumberReachedErr,

        /*
        * Success, end of the VAS flow.
        */
        SuccessEndOfVAS,

        /*
        * Success, the payment must be done. Only used when VAS and payment are combined (dual modes).
        */
        SuccessPayMustBePerformed,

        /*
        * Success, user intervention required: customer was presented a popup on the mobile. Payment must not be done.
        */
        SuccessUserInterventionRequired,

        /*
        * Success, signup complete.
        */
        SuccessSignUpComplete,

        /*
        * Bad Mobile Capabilities send by BASE.
        */
        ErrorBadMobileCapability,

        /*
        * Success, no VAS Data is stored on mobile, Default data is sent as part of response
        */
        SuccessVASDataNotActivated,

        /*
        * PaySDK Parameters erroneous/Not set.
        */
        ErrorParametersNotSet = 20,

        /*
        * Invalid PLSE response.
        */
        ErrorPLSEFail,

        /*
        * Invalid SW response to an OSE.
        */
        ErrorSelectOSEFail,

        /*
        * Wrong P1P2.
        */
        ErrorSelectWSWrongP1P2,

        /*
        * Mandatory data missing in the VAS Select response.
        */
        ErrorSelectMandatoryDataMissed,

        /*
        * Wrong SW.
        */
        ErrorSWOther,

        /*
        * Invalid or Missing tag 6F in the VAS SELECT response WS.
        */
        ErrorTag6F,

        /*
        * Invalid or Missing Application Label in the VAS SELECT response.
        */
        ErrorMissingAppLabel,

        /*
        * Invalid or Missing Application Version number in the VAS SELECT response.
        */
        ErrorMissingAppVersionNumber,

        /*
        * Invalid or Missing UN for Mobile in the VAS SELECT response.
        */
        ErrorMissingUNMobile,

        /*
        * Invalidor Missing Mobile Capabilities in the VAS SELECT response.
        */
        ErrorMissingMobileCapabilities,

        /*
        * Mobile Capabilities do not comply with specification.
        */
        ErrorMobileCapabilitiesFormat,

        /*
        * The APP versions returned by the fingerprint and the SELECT response are different.
        */
        ErrorMobileAppVersion,

        /*
        * VAS Data not found. This is returned if there is no matching merchant, no VAS Directory or no Format-ID.
        */
        ErrorVASDataNotFound = 40,

        /*
        * P2 not set to 04.
        */
        ErrorVASDataWrongP2,

        /*
        * SW1SW2 is not 90 00 during a Sign-Up.
        */
        ErrorVASDataSignUpWrongSW,

        /*
        * Mobile response template not empty during a Sign-Up VAS flow.
        */
        ErrorVASDataSignUpTemplateNotEmpty,

        /*
        * Wrong P1 P2.
        */
        ErrorVASDataWrongP1P2,

        /*
        * Command data Length too long.
        */
        ErrorVASDataWrongLength,

        /*
        * VAS Requestor Tag 70 missing or invalid in the GPO response.
        */
        ErrorVASDataTag70,

        /*
        * Bad value or length for other data in the VAS Data TLVs.
        */
        ErrorVASDataIncorrectData,

        /*
        * Bad Value or length for ‘9F2A’.
        */
        ErrorVASData9F2AMissing,

        /*
        * Secure / Integrity values mssing in VAR Data.
        */
        ErrorVASData9F27Missing,

        /*
        * MSR
        * Mag-stripe has been obtained from the device, no condition for transaction evaluation has been received.
        */
        SwipeDetected = 101,

        /*
        * Chip has been detected.
        */
        ChipDetected,

        /*
        * Special one for Spain
        */
        KeyboardDetected
    }
}
