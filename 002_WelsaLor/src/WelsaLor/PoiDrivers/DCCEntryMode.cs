/*
 * Decides whether a card read qualifies for a currency conversion offer based on how the card was
 * entered. It is the entry-mode variant of the shared handler: the base class applies the common
 * refund, card-type and entry-mode filters first, then calls the override here. Keyed and swiped
 * reads always qualify. Contactless reads depend on CVM and a setting. Chip reads qualify only
 * when the card's currency differs from the configured local currency.
 */
using MsrLib;
using MsrLib.Logging;
using System;
using System.Configuration;

namespace WelsaLor.PoiDrivers
{
    public class DCCEntryMode : DCCHandler
    {
        public DCCEntryMode(IMsrDeviceInstance device, bool allowRefunds, bool allowNonCreditCardTypes)
            : base(device, allowRefunds, allowNonCreditCardTypes)
        {
        }

        internal override bool ShouldDoDccLookup_Internal(MsrOperationEventArgs e)
        {
            // Starts false, so any entry mode not listed in the switch (including ones the base
            // class already rejects) yields no offer.
            bool showDCC = false;

            _logger.LogMessage(MsrLogLevel.Debug, "Show DCC based on Entry Mode logic:");
            _logger.LogMessage(MsrLogLevel.Debug, "EntryMode       : {0}", e.EntryMode);

            switch (e.EntryMode)
            {
                case "keyed":
                case "swiped":
                    showDCC = true;
                    break;
                // Both contactless modes land here, but the base class applies its CVM and
                // form-factor checks only to "ricc"; "rfid" reaches this case without them.
                case "rfid":
                case "ricc":
                    // Contactless with CVM required is always offered; without CVM it is offered
                    // only while the contactless-only-when-CVM-required setting is off.
                    showDCC = (e.CvmOption == MsrLib.Enums.CvmRequiredSetting.Required ? true : !dccContactlessOnlyAllowedWhenCvmRequired);
                    break;
                case "icc":
                    // A missing key falls back to "840", so the check below throws only when the
                    // key is present but set to an empty string.
                    string localCurrencyCode = ConfigurationManager.AppSettings["dcc.LocalCurrencyCode"] ?? "840"; // default to USD
                    if (string.IsNullOrEmpty(localCurrencyCode))
                    {
                        _logger.LogMessage(MsrLogLevel.Error, "Configuration setting dcc.LocalCurrencyCode is not set and required for DCC Chip transactions");
                        throw new NullReferenceException("dcc.LocalCurrencyCode configuration setting needs to be set");
                    }

                    // Looks up the element logged as "Card Currency". A null result means the chip
                    // did not supply it.
                    ChipDataElement cardCurrencyCode = e.ChipData.FindByTagId(0x9F42);

                    _logger.LogMessage(MsrLogLevel.Debug, "Local Currency  : {0}", localCurrencyCode);
                    _logger.LogMessage(MsrLogLevel.Debug, "Card Currency   : {0}", cardCurrencyCode == null ? "none(null)" : cardCurrencyCode.PrintableValue);

                    // With a local code of "840", card code "840" leaves showDCC false. A
                    // different code, "000", or no element at all sets it true, so an unknown card
                    // currency still gets the offer.
                    if (cardCurrencyCode == null || cardCurrencyCode.StringValue == "000" || (cardCurrencyCode.StringValue != localCurrencyCode))
                    {
                        showDCC = true;
                    }

                    break;
            }

            _logger.LogMessage(MsrLogLevel.Debug, "Based on EntryMode show DCC? {0}", showDCC.ToString());

            return showDCC;
        }
    }
}
