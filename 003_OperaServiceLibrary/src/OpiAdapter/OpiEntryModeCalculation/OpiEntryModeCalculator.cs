/*
 * Maps a POS response to an OPI entry mode by delegating to a version-specific calculator chosen
 * on first use. An Opi.Version setting of exactly "6.2" selects the 6.2 rules, and any other
 * value, including the default "6.1", selects the 6.1 rules.
 */
using WelsaLor;

namespace OperaServiceLibrary.OpiAdapter.OpiEntryModeCalculation
{
    internal class OpiEntryModeCalculator
    {
        private OpiEntryModeCalculatorBase _calculator;

        public EntryMode Calculate(POSResponse posResponse)
        {
            return Calculator.Calculate(posResponse);
        }

        private OpiEntryModeCalculatorBase Calculator
        {
            get {
                // Cached per instance, so a later Opi.Version change does not affect an instance
                // that has already chosen its calculator.
                if (_calculator == null)
                {
                    var setting = WelsaLor.Utilities.ConfigurationManagerEx.GetStringSetting("Opi.Version", OPI_VERSION_DEFAULT);
                    _calculator = (setting == OPI_VERSION_6_2) ? (OpiEntryModeCalculatorBase)new OpiEntryMode_6_2_Calculator() : new OpiEntryMode_6_1_Calculator();
                }
                return _calculator;
            }
        }

        private string OPI_VERSION_DEFAULT = "6.1";
        private string OPI_VERSION_6_2 = "6.2";
    }
}
