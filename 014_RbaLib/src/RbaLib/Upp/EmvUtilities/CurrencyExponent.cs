/*
 * Picks the currency exponent for a transaction: the configured default unless the card's EMV tags
 * supply one, with tag 9F44 taking precedence over 5F36.
 */
using MsrLib;
using MsrLib.Enums;

namespace RbaLib.Upp.EmvUtilities
{
    internal sealed class CurrencyExponent
    {
        internal static int Get(UppTransactionContext transactionContext, UppConfigurationManager ConfigurationManager)
        {
            int currencyExp = ConfigurationManager.DefaultCurrencyExponent;

            ChipDataElement chipData;
            if (transactionContext.CardData.EmvTags.TryGetElement(0x9F44, out chipData))//try application currency exponent first
            {
                // Once 9F44 is found, 5F36 is never consulted, even if the two values differ.
                currencyExp = chipData.GetTagInfo(true).GetNumericValue(chipData);
            }
            else
            {
                //try currency exponent
                if (transactionContext.CardData.EmvTags.TryGetElement(0x5F36, out chipData))
                {
                    currencyExp = chipData.GetTagInfo(true).GetNumericValue(chipData);
                } 
            }

            return currencyExp;
        }
        



    }
}
