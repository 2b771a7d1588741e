using System;
using System.Configuration;
using System.Collections.Generic;

namespace WelsaLor.Util
{
    /// <summary>
    /// Handler that evaluates a transaction's currency codes to determine its margin type.
    /// </summary>
    public class DccMarginTypeHandler
    {
        /// <summary>
        /// Stays null when the setting is missing or empty, which turns off the EEA check and makes
        /// every call return the default margin type.
        /// </summary>
        private static HashSet<string> _eeaCurrencies;

        static DccMarginTypeHandler()
        {
            string eeaCodes = System.Configuration.ConfigurationManager.AppSettings["dcc.EeaCurrencyCodes"] ?? "";
            if (!String.IsNullOrEmpty(eeaCodes))
            {
                // Codes are split on commas only, with no trimming and case-sensitive matching, so
                // "EUR, SEK" stores " SEK" and a lookup of "SEK" will not find it.
                _eeaCurrencies = new HashSet<string>(eeaCodes.Split(','));
            }
        }

        /// <summary>
        /// Evaluate DCC payment and determine margin type based on currency codes.
        /// </summary>
        /// <param name="localCurrencyAlpha">The local (transaction) currency code</param>
        /// <param name="foreignCurrencyAlpha">The foreign (settlement) currency code</param>
        /// <returns>margin type code used by Opera</returns>
        public static string GetMarginType(string localCurrencyAlpha,
                                           string foreignCurrencyAlpha)
        {
            if (_eeaCurrencies != null)
            {
                // Both currencies must be in the list. For example, with "EUR,SEK", EUR to SEK
                // gives AboveEcbRate while EUR to USD gives Default.
                if (_eeaCurrencies.Contains(localCurrencyAlpha) && _eeaCurrencies.Contains(foreignCurrencyAlpha))
                {
                    return MarginType.AboveEcbRate;
                }
            }

            // GetMarginType never returns BelowEcbRate.
            return MarginType.Default; // default
        }

        #region Supporting Types

        /// <summary>
        /// Static class that holds margin type constants.
        /// </summary>
        public static class MarginType
        {
            /// <summary>
            /// Margin = 1; indicates undetermined/not EEA/default/leave Opera with no action
            /// </summary>
            public const string Default = "1";

            /// <summary>
            /// Margin = 2; margin rate is above ECB reference rate
            /// </summary>
            public const string AboveEcbRate = "2";

            /// <summary>
            /// Margin = 3; margin rate is below ECB reference rate
            /// </summary>
            public const string BelowEcbRate = "3";
        }

        #endregion
    }
}
