/*
 * Maps OPI 6.2 entry modes from the response's entry mode string together with its PIN, signature
 * and customer device flags. When signature suppression is on, it then rewrites the
 * signature-verified results. Unrecognised strings, including null, map to Unknown.
 */
using WelsaLor;

namespace OperaServiceLibrary.OpiAdapter.OpiEntryModeCalculation
{
    // OPI 6.2 represents additional characteristics that will affect the entry mode such as whether PIN or customer device was verified, or whether signature verification is required

    internal class OpiEntryMode_6_2_Calculator : OpiEntryModeCalculatorBase
    {
        public override EntryMode Calculate(POSResponse posResponse)
        {
            // Collapsing each nullable flag to a bool up front makes a missing flag behave exactly
            // like false in every branch below.
            bool pinVerified = posResponse.PinVerified == true;
            bool signatureRequired = posResponse.SignatureRequired == true;
            bool deviceVerified = posResponse.DeviceVerified == true;

            EntryMode controllerEntryMode = EntryMode.Unknown;
            switch (posResponse.EntryMode)
            {
                case "swiped":
                    if (pinVerified)
                    {
                        controllerEntryMode = EntryMode.SwipingWithPIN_PINVerification;
                    }
                    else
                    {
                        // Without a PIN, a required signature decides between signature
                        // verification and no CVM.
                        controllerEntryMode = (signatureRequired) ? EntryMode.SwipingWithoutPIN_SignatureVerification : EntryMode.Swiping_NoCVM;
                    }
                    break;
                case "fswipe":
                    // Fallback swipes map to signature verification whatever the flags, and the
                    // suppression switch below leaves this mode unchanged.
                    controllerEntryMode = EntryMode.EMVFallback_SignatureVerification;
                    break;
                case "ricc":
                    // Checked in priority order: device verification beats PIN, which beats
                    // signature. Example: DeviceVerified and PinVerified both true give
                    // ProximityViaICC_CustomerDeviceVerified.
                    if (deviceVerified)
                    {
                        controllerEntryMode = EntryMode.ProximityViaICC_CustomerDeviceVerified;
                    }
                    else if (pinVerified)
                    {
                        controllerEntryMode = EntryMode.ProximityViaICC_PINVerification;
                    }
                    else if (signatureRequired)
                    {
                        controllerEntryMode = EntryMode.ProximityViaICC_SignatureVerification;
                    }
                    else
                    {
                        controllerEntryMode = EntryMode.ProximityViaICC_NoCVM;
                    }
                    break;
                case "icc":
                    // For chip cards a required signature takes precedence over PIN. PIN verified
                    // with signature required gives EMV_SignatureVerification, PIN verified alone
                    // gives EMV_PINVerification, and neither flag gives ICC_NoCVM.
                    if (pinVerified)
                    {
                        controllerEntryMode = (signatureRequired) ? EntryMode.EMV_SignatureVerification : EntryMode.EMV_PINVerification;
                    }
                    else
                    {
                        controllerEntryMode = (signatureRequired) ? EntryMode.EMV_SignatureVerification : EntryMode.ICC_NoCVM;
                    }
                    break;
                case "rfid":
                    // Contactless magnetic stripe has no PIN branch, so only the signature flag
                    // matters.
                    controllerEntryMode = (signatureRequired) ? EntryMode.ProximityViaMagneticStripe_SignatureVerification : EntryMode.ProximityViaMagneticStripe_NoCVM;
                    break;
                case "keyed":
                    // Keyed entry likewise depends only on the signature flag.
                    controllerEntryMode = (signatureRequired) ? EntryMode.Manual_SignatureVerification : EntryMode.Manual_NoCVM;
                    break;
                case "scanned":
                    // Scanned payments ignore every flag.
                    controllerEntryMode = EntryMode.EWalletPayment;
                    break;
                default:
                    controllerEntryMode = EntryMode.Unknown;
                    break;
            }

            // With suppression on, signature-verified modes drop to their NoCVM form. PIN
            // verification is kept, as in the swipe and contactless modes. Modes not listed stay
            // unchanged.
            if (OpiSuppressSignatureCheck)
            {
                switch (controllerEntryMode)
                {
                    case EntryMode.SwipingWithPIN_PINVerification:
                    case EntryMode.EMV_PINVerification:
                    case EntryMode.Swiping_NoCVM:
                    case EntryMode.Manual_NoCVM:
                        break;
                    case EntryMode.ProximityViaICC_SignatureVerification:
                        controllerEntryMode = EntryMode.ProximityViaICC_NoCVM;
                        break;
                    // Example: "icc" with both PIN verified and signature required reaches here as
                    // EMV_SignatureVerification and leaves as ICC_NoCVM.
                    case EntryMode.EMV_SignatureVerification:
                        controllerEntryMode = EntryMode.ICC_NoCVM;
                        break;
                    case EntryMode.ProximityViaMagneticStripe_SignatureVerification:
                        controllerEntryMode = EntryMode.ProximityViaMagneticStripe_NoCVM;
                        break;
                    case EntryMode.SwipingWithoutPIN_SignatureVerification:
                        // Example: a swipe without PIN but with signature required ends as
                        // Swiping_NoCVM.
                        controllerEntryMode = EntryMode.Swiping_NoCVM;
                        break;
                    case EntryMode.Manual_SignatureVerification:
                        controllerEntryMode = EntryMode.Manual_NoCVM;
                        break;
                }
            }

            return controllerEntryMode;
        }
    }
}
