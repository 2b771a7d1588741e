/*
 * Decides on a DCC lookup by BIN exclusion: a card whose first six PAN characters make
 * GetBinRange().getBin return true gets no lookup.
 */
using MsrLib;

namespace WelsaLor.PoiDrivers
{
    public class DCCBinExclude : DCCHandler
    {
        public DCCBinExclude(IMsrDeviceInstance device, bool allowRefunds, bool allowNonCreditCardTypes) : base(device, allowRefunds, allowNonCreditCardTypes)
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

            // The result is inverted: getBin true gives false, and any prefix outside the range
            // gives true.
            shouldShowList = !GetBinRange().getBin(pan.Substring(0, 6));
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, "Based on BIN do DCC lookup? {0}", shouldShowList.ToString());
            return shouldShowList;
        }
    }
}
