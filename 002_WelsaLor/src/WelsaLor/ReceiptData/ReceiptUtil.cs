/*
 * Provides receipt helpers for issuer lookup by card-number prefix, for building a
 * ReceiptFormatter from format parameters, and for currency text. The issuer helpers fetch a bin
 * map from the receipt settings by card type and return null when the number, the map or a
 * matching prefix is missing. The currency helpers clone a culture's NumberFormatInfo, set its
 * symbol and decimal digits, and then rewrite its patterns so a space separates symbol and number.
 * The FormatDccInfo overloads convert string inputs step by step and all end in the decimal
 * overload.
 */
using System;
using System.Globalization;
using System.Linq;
using WelsaLor.Utilities;

namespace WelsaLor.ReceiptData
{
    public static class ReceiptUtil
    {
        #region Bin Preset

        /// <summary>
        /// A null pan returns null. The null-conditional chain also yields null when GetBinMap or
        /// LookupPrefix returns null.
        /// </summary>
        public static string GetIssuerName(
            IReceiptSettings receiptSettings, string freewayCardType, string pan)
        {
            if (pan == null)
            {
                return null;
            }

            return receiptSettings
                .GetBinMap(freewayCardType)
                ?.LookupPrefix(pan)
                ?.IssuerName;
        }

        public static string GetIssuerEntryName(
            IReceiptSettings receiptSettings, string freewayCardType, string pan)
        {
            if (pan == null)
            {
                return null;
            }

            return receiptSettings
                .GetBinMap(freewayCardType)
                ?.LookupPrefix(pan)
                ?.IssuerEntryName;
        }

        /// <summary>
        /// Parses the card data only to get the card type, using "credit" when that field is null,
        /// then looks up the masked number. Null from Parse gives a null result.
        /// </summary>
        public static string TryGetIssuerName(
            IReceiptSettings receiptSettings,
            string cardDataStr,
            string maskedCardNumber)
        {
            CardDataBlock cardData = CardDataBlock.Parse(cardDataStr);

            if (cardData != null)
            {
                string freewayCardType = cardData[CardDataField.cardType] ?? "credit";

                return GetIssuerName(receiptSettings, freewayCardType, maskedCardNumber);
            }
            else
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Missing parameters default to no margin, 40 columns and "\n". Passing colWidth +
        /// leftMargin as the print width with a right margin of 0 keeps the effective width equal
        /// to colWidth: margin 2 and width 40 give 42 and 40.
        /// </summary>
        public static ReceiptFormatter GetReceiptFormatter(IReceiptFormatParams preq)
        {
            var margin = preq.ReceiptMargin;
            var width = preq.ReceiptWidth;
            var eol = preq.ReceiptEol;

            int leftMargin = margin ?? 0;
            int colWidth = width ?? 40;
            string newLine = eol ?? "\n";

            ReceiptFormatter receiptFormatter = new ReceiptFormatter
            {
                EOL = newLine
            };

            receiptFormatter.SetPrintWidth(colWidth + leftMargin, leftMargin, 0);

            return receiptFormatter;
        }

        #region Currency Formatting

        /// <summary>
        /// Attempts to convert the given currency isolcode to a symbol.
        /// </summary>
        /// <returns>True if symbol was found, false otherwise (in which case,
        /// symbol is set to the ISO code).</returns>
        public static bool TryGetCurrencySymbol(string ISOCurrencySymbol, out string symbol)
        {
            // Builds a RegionInfo from each non-neutral culture's LCID, and the catch drops
            // cultures that cannot produce one. The first region whose ISO code matches supplies
            // the symbol, and a null or unknown code finds no match.
            symbol = CultureInfo.GetCultures(CultureTypes.AllCultures)
                .Where(c => !c.IsNeutralCulture)
                .Select(culture =>
                {
                    try
                    {
                        return new RegionInfo(culture.LCID);
                    }
                    catch
                    {
                        return null;
                    }
                })
                .Where(ri => ri != null &&
                    ri.ISOCurrencySymbol == ISOCurrencySymbol)
                .Select(ri => ri.CurrencySymbol)
                .FirstOrDefault();

            if (symbol == null)
            {
                symbol = ISOCurrencySymbol;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to convert the given currency isolcode to a name.
        /// </summary>
        /// <returns>True if name was found, false otherwise (in which case,
        /// the name is set to the ISO code).</returns>
        public static bool TryGetCurrencyName(string ISOCurrencySymbol, out string currencyName)
        {
            // Uses the same region scan as TryGetCurrencySymbol but returns the English currency
            // name.
            currencyName = CultureInfo.GetCultures(CultureTypes.AllCultures)
                .Where(c => !c.IsNeutralCulture)
                .Select(culture =>
                {
                    try
                    {
                        return new RegionInfo(culture.LCID);
                    }
                    catch
                    {
                        return null;
                    }
                })
                .Where(ri => ri != null &&
                    ri.ISOCurrencySymbol == ISOCurrencySymbol)
                .Select(ri => ri.CurrencyEnglishName)
                .FirstOrDefault();

            if (currencyName == null)
            {
                currencyName = ISOCurrencySymbol;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null argument reads the configuration setting, which defaults to false. When the
        /// result is false, the current culture's currency format is used unchanged.
        /// </summary>
        public static string FormatCurrency(decimal amount, bool? replaceSymbolWithIsoCode = null)
        {
            if (replaceSymbolWithIsoCode == null)
            {
                replaceSymbolWithIsoCode = ConfigurationManagerEx.GetBooleanSetting(
                    "poi.DisplayCurrencyIsoCodeOnDevice", false);
            }

            NumberFormatInfo numberFormat = CultureInfo.CurrentCulture.NumberFormat;

            if (replaceSymbolWithIsoCode != null && replaceSymbolWithIsoCode == true)
            {
                // Cloning keeps the culture's own format untouched. The current region's ISO code
                // then replaces the symbol, and the rewrite turns positive pattern 0 output such
                // as "USD5.00" into "USD 5.00".
                numberFormat = (NumberFormatInfo)numberFormat.Clone();
                numberFormat.CurrencySymbol = RegionInfo.CurrentRegion.ISOCurrencySymbol;

                ReformatCurrencyFormatToIncludeSpaceBeforeOrAfterSymbol(numberFormat, false);
            }

            return amount.ToString("C", numberFormat);
        }

        /// <summary>
        /// Explicit uses the scale as the digit count. Minimum uses the digits the amount itself
        /// needs, but never fewer than the scale.
        /// </summary>
        public enum ScalingMode
        {
            Explicit,
            Minimum
        }

        public static string FormatForeignCurrency(decimal amount, string isoCode, int? scale = null, bool forceCurrencySymbolToEnd = false, ScalingMode scalingMode = ScalingMode.Explicit, CultureInfo cultureInfo = null)
        {
            NumberFormatInfo numberFormat = (NumberFormatInfo)(cultureInfo ?? CultureInfo.CurrentCulture).NumberFormat.Clone();

            if (scale == null || scalingMode == ScalingMode.Minimum)
            {
                // The digit count comes from the amount's invariant text after trailing zeros are
                // removed. Example: for the text "1.2345" the point is at index 1, giving 6 - 1 -
                // 1 = 4 digits, and text without a point, such as "12", gives 0.
                string trimmedstr = ParseUtil.RemoveTrailingZero(amount.ToString(CultureInfo.InvariantCulture));
                int decimalPlaceIndex =  trimmedstr.IndexOf(".");
           
                if(decimalPlaceIndex == -1)
                {
                    numberFormat.CurrencyDecimalDigits = 0;
                }
                else
                {
                    numberFormat.CurrencyDecimalDigits = trimmedstr.Length - decimalPlaceIndex - 1;
                }

                if(scalingMode == ScalingMode.Minimum && scale != null)
                {
                    // Example: 1 derived digit with scale 2 gives 2, while 4 derived digits with
                    // scale 2 keep 4.
                    numberFormat.CurrencyDecimalDigits = Math.Max(numberFormat.CurrencyDecimalDigits, (int)scale);
                }
            }
            else
            {
                numberFormat.CurrencyDecimalDigits = (int)scale;
            }

            // Only a null isoCode falls back to the region's code. An empty one, as the margin
            // formatting passes, stays the symbol, and Trim removes the space the pattern leaves
            // beside it at either end.
            numberFormat.CurrencySymbol = isoCode ?? RegionInfo.CurrentRegion.ISOCurrencySymbol;
            ReformatCurrencyFormatToIncludeSpaceBeforeOrAfterSymbol(numberFormat, forceCurrencySymbolToEnd);

            return amount.ToString("C", numberFormat).Trim();
        }

        /// <summary>
        /// The foreign amount uses the explicit scale, or its own digits when scale is null, and
        /// the culture's symbol position. The rate keeps its significant digits but at least scale,
        /// with the symbol at the end. The margin has no symbol and only its own significant
        /// digits. A null amount formats as zero.
        /// </summary>
        public static void FormatDccInfo(decimal? foreignAmount, string foreignCurrencyAlpha, int? scale, decimal rate, decimal margin, out string formattedForeignAmount, out string formattedRate, out string formattedMargin, CultureInfo overrideCulture = null)
        {
            formattedForeignAmount = FormatForeignCurrency(foreignAmount ?? 0.00m, foreignCurrencyAlpha, scale, false, ScalingMode.Explicit, overrideCulture);
            formattedRate = FormatForeignCurrency(rate, foreignCurrencyAlpha, scale, true, ScalingMode.Minimum, overrideCulture);
            formattedMargin = FormatForeignCurrency(margin, string.Empty, null, true, ScalingMode.Explicit, overrideCulture);
        }

        public static void FormatDccInfo(decimal? foreignAmountDecimal, string foreignCurrencyAlpha, string foreignCurrencyScale, string exchangeRate, string margin, out string formattedForeignAmount, out string formattedRate, out string formattedMargin, CultureInfo overrideCulture = null)
        {
            int? scale = null;

            int scaleInt;

            // A missing or non-numeric scale string leaves scale null, so the amount and rate fall
            // back to their own significant digits.
            if(int.TryParse(foreignCurrencyScale, out scaleInt))
            {
                scale = scaleInt;
            }


            FormatDccInfo(foreignAmountDecimal, foreignCurrencyAlpha, scale, exchangeRate, margin, out formattedForeignAmount, out formattedRate, out formattedMargin, overrideCulture);
        }

        public static void FormatDccInfo(decimal? foreignAmountDecimal, string foreignCurrencyAlpha, int? foreignCurrencyScale, string exchangeRate, string margin, out string formattedForeignAmount, out string formattedRate, out string formattedMargin, CultureInfo overrideCulture = null)
        {
            decimal _exchangeRate;

            // A failed parse leaves the rate or margin at 0 instead of throwing. NumberStyles.Any
            // with the invariant culture accepts forms such as "1,234.50".
            decimal.TryParse(exchangeRate, NumberStyles.Any, CultureInfo.InvariantCulture, out _exchangeRate);

            string marginTrimmedZero = margin?.ToString()?.RemoveTrailingZero();

            decimal _margin;

            decimal.TryParse(marginTrimmedZero, NumberStyles.Any, CultureInfo.InvariantCulture, out _margin);

            FormatDccInfo(foreignAmountDecimal, foreignCurrencyAlpha, foreignCurrencyScale, _exchangeRate, _margin, out formattedForeignAmount, out formattedRate, out formattedMargin, overrideCulture);
        }

        public static void FormatDccInfo(string foreignAmountString, string foreignCurrencyAlpha, string foreignCurrencyScale, string exchangeRate, string margin, out string formattedForeignAmount, out string formattedRate, out string formattedMargin, CultureInfo overrideCulture = null)
        {
            // The amount is parsed with decimal.Parse, so a null or non-numeric amount string
            // throws instead of becoming zero.
            FormatDccInfo(decimal.Parse(foreignAmountString, CultureInfo.InvariantCulture), foreignCurrencyAlpha, foreignCurrencyScale, exchangeRate, margin, out formattedForeignAmount, out formattedRate, out formattedMargin, overrideCulture);
        }

        /// <summary>
        /// Adds a space between symbol and number. Positive "$n" (0) becomes "$ n" (2), and "n$"
        /// (1) becomes "n $" (3). Forcing the symbol to the end sets pattern 3 whatever the culture
        /// uses.
        /// </summary>
        private static void ReformatCurrencyFormatToIncludeSpaceBeforeOrAfterSymbol(NumberFormatInfo numberFormat,
            bool forceCurrencySymbolToEnd)
        {
            if (forceCurrencySymbolToEnd || numberFormat.CurrencyPositivePattern == 1)
            {
                numberFormat.CurrencyPositivePattern = 3;
            }
            else if (numberFormat.CurrencyPositivePattern == 0)
            {
                numberFormat.CurrencyPositivePattern = 2;
            }
            // Negative patterns 0 to 7 map to their spaced forms, for example "($n)" (0) to "($
            // n)" (14) and "-n$" (5) to "-n $" (8). Patterns 8 and above are left as they are.
            if (numberFormat.CurrencyNegativePattern == 0)
            {
                numberFormat.CurrencyNegativePattern = 14;
            }
            else if (numberFormat.CurrencyNegativePattern == 1)
            {
                numberFormat.CurrencyNegativePattern = 9;
            }
            else if (numberFormat.CurrencyNegativePattern == 2)
            {
                numberFormat.CurrencyNegativePattern = 12;
            }
            else if (numberFormat.CurrencyNegativePattern == 3)
            {
                numberFormat.CurrencyNegativePattern = 11;
            }
            else if (numberFormat.CurrencyNegativePattern == 4)
            {
                numberFormat.CurrencyNegativePattern = 15;
            }
            else if (numberFormat.CurrencyNegativePattern == 5)
            {
                numberFormat.CurrencyNegativePattern = 8;
            }
            else if (numberFormat.CurrencyNegativePattern == 6)
            {
                numberFormat.CurrencyNegativePattern = 13;
            }
            else if (numberFormat.CurrencyNegativePattern == 7)
            {
                numberFormat.CurrencyNegativePattern = 10;
            }

            // Spaced forms with a leading symbol move it to the end: "($ n)" becomes "(n $)", "-$
            // n" becomes "n- $", "$ -n" becomes "-n $", and "$ n-" becomes "n $-".
            if (forceCurrencySymbolToEnd)
            {
                if (numberFormat.CurrencyNegativePattern == 14)
                {
                    numberFormat.CurrencyNegativePattern = 15;
                }
                else if (numberFormat.CurrencyNegativePattern == 9)
                {
                    numberFormat.CurrencyNegativePattern = 13;
                }
                else if (numberFormat.CurrencyNegativePattern == 12)
                {
                    numberFormat.CurrencyNegativePattern = 8;
                }
                else if (numberFormat.CurrencyNegativePattern == 11)
                {
                    numberFormat.CurrencyNegativePattern = 10;
                }
            }
        }
        #endregion
    }
}
