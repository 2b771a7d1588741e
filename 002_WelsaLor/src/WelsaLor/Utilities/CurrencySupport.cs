/*
 * Returns 10 to the power of unit for 0, 2 and 3, for example 3 gives 1000; any other unit falls
 * back to 100.
 */
namespace WelsaLor.Utilities
{
    public class CurrencySupport
    {
        public static decimal GetValue(int unit)
        {
            decimal factor = 100.0m;

            switch (unit)
            {
                case 2: factor = 100.0m; break; // USD
                case 0: factor = 1.0m; break; // YEN
                case 3: factor = 1000.0m; break;
                default: factor = 100.0m; break;
            }

            return factor;
        }
    }
}
