/*
 * Works out from chip data whether a card acts as a contact card or as a consumer device, and
 * reports it as a FormFactorCapabilities. GetFormFactor dispatches on CardBrand. Each brand reader
 * looks up one element by tag id and falls back to a contact-card result when the element is
 * missing or too short. FormFactorCapabilities derives its FormFactor from its flags, and a
 * consumer device takes priority over insert support.
 */
using MsrLib;
using MsrLib.Enums;

namespace RbaLib.Utilities
{
    internal class FormFactorCapabilities
    {
        public readonly bool SupportsInsert;
        public readonly bool IsConsumerDevice;
        public readonly bool SupportsConsumerDeviceCVM;
        public readonly MsrLib.FormFactor FormFactor;

        public FormFactorCapabilities(bool supportsInsert, bool isConsumerDevice, bool supportsCdCvm)
        {
            SupportsInsert = supportsInsert;
            IsConsumerDevice = isConsumerDevice;
            SupportsConsumerDeviceCVM = supportsCdCvm;
            // A consumer device gives Contactless even when insert is also set. Otherwise insert
            // support gives Chip, and neither flag gives Magstripe.
            FormFactor = isConsumerDevice ? MsrLib.FormFactor.Contactless :
                supportsInsert ? MsrLib.FormFactor.Chip : MsrLib.FormFactor.Magstripe;
        }
    }

    internal static class ChipDataHelper
    {
        public static FormFactorCapabilities GetFormFactor(ChipData chipData, CardBrand brand, bool isInserted)
        {
            switch (brand)
            {
                case CardBrand.Visa:
                    return GetVisaFormFactor(chipData);
                case CardBrand.MasterCard:
                    return GetMastercardFormFactor(chipData);
                case CardBrand.AmericanExpress:
                    return GetAmExFormFactor(chipData);
                case CardBrand.Interac:
                    return GetInteracFormFactor(chipData, isInserted);
                // Brands without a reader of their own, including Unknown, use the inserted flag
                // alone.
                case CardBrand.DinersClub:
                case CardBrand.Discover:
                    return GetDiscoverFormFactor(chipData);
                // Unknown, and other brands
                case CardBrand.Unknown:
                default:
                    return GetGenericFormFactor(chipData, isInserted);
            }   
        }

        private static FormFactorCapabilities GetVisaFormFactor(ChipData chipData)
        {
            ChipDataElement aip = chipData.FindByTagId(40814);
            // A missing or empty element is treated as a plain contact card.
            if (aip == null || aip.Value == null || aip.Value.Length < 1)
            {
                return new FormFactorCapabilities(true, false, false);
            }
            
            byte b0 = aip.Value[0];
            // The top 3 bits of the first byte give formFactor and the low 5 bits give
            // transactionProfile. For example, 0x25 gives formFactor 1 and profile 5, which is
            // reported as a consumer device.
            int formFactor = b0 >> 5;
            int transactionProfile = b0 & 31;

            byte b1 = aip.Value[1];
            // CVM support for the consumer device is true if either bit 128 or bit 2 of the second
            // byte is set.
            bool supportsOfflinePin  = (b1 & 128) == 128;
            bool supportsOnlinePin = (b1 & 2) == 2;
            // A profile of zero means a contact card regardless of formFactor.
            if (transactionProfile == 0)
            {
                return new FormFactorCapabilities(true, false, false);
            }

            if (formFactor == 1)
            {
                return new FormFactorCapabilities(false, true, supportsOfflinePin || supportsOnlinePin);
            }

            return new FormFactorCapabilities(true, false, false);
        }

        private static FormFactorCapabilities GetMastercardFormFactor(ChipData chipData)
        {
            ChipDataElement aip = chipData.FindByTagId(40814);
            if (aip == null || aip.Value == null || aip.Value.Length < 6)
            {
                return new FormFactorCapabilities(true, false, false);
            }

            // Based on PayPass Device Support Identification document
            switch (new string(new char[] { (char)aip.Value[4], (char)aip.Value[5] }))
            {
                case "00": // not issued
                    return new FormFactorCapabilities(true, false, false);
                case "01": // magstripe impact - not valid
                case "09": // magstripe impact - valid
                case "07": // magstripe noimpact - valid
                case "02": // contact
                case "03": // chip
                case "04":
                case "05":
                case "06":
                case "08":
                case "10": // contactless - confirmed
                case "11": // contactless - confirmed
                case "12": // contactless - confirmed
                case "13":
                default:
                    return new FormFactorCapabilities(false, true, true);
            }
        }

        private static FormFactorCapabilities GetAmExFormFactor(ChipData chipData)
        {
            ChipDataElement aip = chipData.FindByTagId(130);

            if (aip == null || aip.Value == null || aip.Value.Length < 2)
            {
                return new FormFactorCapabilities(true, false, false);
            }

            // Only the second byte is tested. Bit 64 or bit 32 set, as in 0x40 or 0x20, means a
            // consumer device with CVM support; neither bit gives a contact card.
            byte b0 = aip.Value[1];
            bool smartCardInDataExchangeWithIssuer = (b0 & 64) == 64;
            bool supportsModePXXX = (b0 & 32) == 32; // supports cRFID NFC device mode 
            if (smartCardInDataExchangeWithIssuer || supportsModePXXX)
            {
                return new FormFactorCapabilities(false, true, true);
            }

            return new FormFactorCapabilities(true, false, false);
        }

        private static FormFactorCapabilities GetInteracFormFactor(ChipData chipData, bool isInserted)
        {
            ChipDataElement intFormFactor = chipData.FindByTagId(40816);
            if (intFormFactor == null)
            {
                return GetGenericFormFactor(chipData, isInserted);
            }

            // The element is compared by its string form. Unlisted values fall back to the generic
            // rule, as does a missing element.
            switch (intFormFactor.StringValue)
            {
                case "00": // Contact
                case "01": // Magstripe
                case "02": // Contact
                    return new FormFactorCapabilities(true, false, false);
                case "03": // Contactless
                    // A consumer device on this path is reported without CVM support.
                    return new FormFactorCapabilities(false, true, false);
                default: // Unknown
                    return GetGenericFormFactor(chipData, isInserted);
            }
        }

        private static FormFactorCapabilities GetDiscoverFormFactor(ChipData chipData)
        {
            // Always a contact card, whatever the chip data holds.
            return new FormFactorCapabilities(true, false, false);
        }


        private static FormFactorCapabilities GetGenericFormFactor(ChipData chipData, bool isInserted)
        {
            // With no brand-specific data, the card counts as insertable only if it was inserted.
            // The result is Chip or Magstripe, never Contactless.
            return new FormFactorCapabilities(isInserted, false, false);
        }
    }
}
