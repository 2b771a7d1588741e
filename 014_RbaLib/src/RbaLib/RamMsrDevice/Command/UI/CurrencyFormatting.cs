/*
 * Chooses a currency format; None is -1, below the 0 to 3 choices.
 */
namespace RbaLib.RamMsrDevice.Command.UI
{
    internal enum CurrencyFormatting
    {
        None = -1,
        UseEmvL2ConfiguredCurrencyOptions = 0,
        DefaultFormat = 1,
        UseLanguageCode = 2,
        UseCountryCode = 3,
    }
}
