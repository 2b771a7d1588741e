/*
 * Base for the version-specific entry mode calculators, giving them a per-instance cached
 * Opi.SuppressSignatureCheck flag that the subclasses apply after their main mapping.
 */
using WelsaLor;

namespace OperaServiceLibrary.OpiAdapter.OpiEntryModeCalculation
{
    internal abstract class OpiEntryModeCalculatorBase
    {
        private bool? _opiSuppressSignatureCheck;
        public abstract EntryMode Calculate(POSResponse posResponse);

        protected bool OpiSuppressSignatureCheck
        {
            get {
                // Read once per instance, so later setting changes are not seen.
                if (_opiSuppressSignatureCheck == null)
                {
                    // Defaults to true, so signature detail is stripped unless the setting turns it
                    // off.
                    _opiSuppressSignatureCheck =
                        WelsaLor.Utilities.ConfigurationManagerEx.GetBooleanSetting("Opi.SuppressSignatureCheck", true);
                }

                return _opiSuppressSignatureCheck.Value;
            }
        }
    }
}
