/*
 * Maps OPI 6.1 entry modes: the response's entry mode string and PIN flag choose a controller
 * mode. When signature suppression is on, every mode produced without a PIN collapses to Others.
 */
using WelsaLor;

namespace OperaServiceLibrary.OpiAdapter.OpiEntryModeCalculation
{
    internal class OpiEntryMode_6_1_Calculator : OpiEntryModeCalculatorBase
    {
        public override EntryMode Calculate(POSResponse posResponse)
        {
            var controllerEntryMode = EntryMode.Unknown;
            switch (posResponse.EntryMode)
            {
                case "swiped":
                    // PinVerified is nullable and only true counts, so null is treated as no PIN.
                    controllerEntryMode = posResponse.PinVerified == true
                        ? EntryMode.SwipingWithPIN
                        : EntryMode.SwipingWithoutPIN;
                    break;
                case "icc":
                    controllerEntryMode = posResponse.PinVerified == true
                        ? EntryMode.EMVWithOnlinePIN
                        : EntryMode.EMVWithoutPIN;
                    break;
                case "rfid":
                    controllerEntryMode = EntryMode.ProximityViaMagneticStripe;
                    break;
                default:
                    // Any other string, null included, becomes Others.
                    controllerEntryMode = EntryMode.Others;
                    break;
            }

            if (OpiSuppressSignatureCheck)
            {
                // Example: "icc" with PinVerified true gives EMVWithOnlinePIN, which is kept,
                // while "rfid" gives ProximityViaMagneticStripe, which becomes Others.
                switch (controllerEntryMode)
                {
                    case EntryMode.Unknown:
                    case EntryMode.EMVFallback:
                    case EntryMode.SwipingWithoutPIN:
                    case EntryMode.Manual:
                    case EntryMode.EMVWithoutPIN:
                    case EntryMode.ProximityViaMagneticStripe:
                    case EntryMode.ProximityViaICC:
                        controllerEntryMode = EntryMode.Others;
                        break;
                }
            }

            return controllerEntryMode;
        }
    }
}
