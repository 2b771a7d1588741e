/*
 * Gathers the DCC selection, foreign amount, foreign currency and exchange rate into one read-only
 * set of values. They are built either from a POSResponse or from a stored OpiDataRow, and the
 * parameterless constructor leaves all four null.
 */
using WelsaLor;
using System.Globalization;
using System.Linq;

namespace OperaServiceLibrary.OpiAdapter
{
    class DCCDataTransalator
    {
        public bool? DccSelected { get; private set; }

        public decimal? ForeignAmount { get; private set; }

        public string ForeignCurrency { get; private set; }

        public string ExchangeRate { get; private set; }

        public DCCDataTransalator(POSResponse source)
        {
           DccSelected = source.DCCAccepted;
            decimal foreignAmount;
            // Parsing uses the invariant culture and NumberStyles.Any, so "1,234.50" reads as
            // 1234.50; null or unparsable text leaves ForeignAmount null instead of throwing.
            if (decimal.TryParse(source.ForeignAmount, NumberStyles.Any, CultureInfo.InvariantCulture, out foreignAmount))
            {
                ForeignAmount = foreignAmount;
            }

            ForeignCurrency = source.ForeignCurrency;
            ExchangeRate = source.ExchangeRate;
        }

        public DCCDataTransalator(OpiDataRow source)
        {
            DccSelected = source.dccSelected;
            ForeignAmount = source.foreignAmount;
            ForeignCurrency = source.foreignCurrency;
            ExchangeRate = source.exchangeRate;
        }

        public DCCDataTransalator() { }
    }
}
