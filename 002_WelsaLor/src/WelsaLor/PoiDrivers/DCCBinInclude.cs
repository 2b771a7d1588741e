/*
 * Decides on a DCC lookup by BIN inclusion: only a card whose first six PAN characters make
 * GetBinRange().getBin return true gets a lookup.
 */
using MsrLib;

namespace WelsaLor.PoiDrivers
{
    public class DCCBinInclude : DCCHandler
    {
        public DCCBinInclude(IMsrDeviceInstance device, bool allowRefunds, bool allowNonCreditCardTypes) : base(device, allowRefunds, allowNonCreditCardTypes)
        {
        }

        internal override bool ShouldDoDccLookup_Internal(MsrOperationEventArgs e)
        {
            bool shouldShowList = false;

            string pan = e.GetMaskedPan(6, 4, '0');
            // With no PAN there is nothing to test, so no lookup is made.
            if (string.IsNullOrEmpty(pan))
            {
                _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, "No PAN to look up, don't show.");
                return shouldShowList;
            }

            // Unlike DCCBinExclude, getBin's answer is used as is.
            shouldShowList = GetBinRange().getBin(pan.Substring(0, 6));
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, "Based on BIN show DCC? {0}", shouldShowList.ToString());
            return shouldShowList;
        }
    }
}
