using System;
using MsrLib;
using RbaLib.Upp.Emv;

namespace RbaLib.Upp.Utilities
{
   /// <summary>
  /// Helper functions for Dynamic Currency Conversion.
  /// </summary>
  internal static class DccTools
  {
    /// <summary>
    /// Checks whether a PaymentOptions instance represents a Dynamic Currency Conversion
    /// </summary>
    /// <param name="options">The options to analyze</param>
    /// <returns>True if the options have a DCC exchange rate set</returns>
    public static Boolean IsDccPayment(PaymentOptions options)
    {
      if (options == null) throw new ArgumentNullException("options");
      // A null or zero exchange rate both mean a non-DCC payment.
      return ((options.DccExchangeRate != null) && (options.DccExchangeRate != 0));
    }

    /// <summary>
    /// Encodes DCC info from a PaymentOptions instance as a set of EMV tags.
    /// </summary>
    /// <param name="options">The options to encode</param>
    /// <param name="config">The configuration providing the default currency exponent</param>
    /// <returns>A collection of tags with encoded data</returns>
    public static EmvTagData GetDccTags(PaymentOptions options, UppConfigurationManager config)
    {
      if (options == null) throw new ArgumentNullException("options");

      if (!IsDccPayment(options))
        return new EmvTagData(); // no DCC info, so we're done...

      EmvTagData tags = new EmvTagData();

      // Currency code and exponent tags are only added when the option is set.
      if (options.DccCurrencyCode != null)
        tags.AddElement(ChipDataElement.CreateBcd(0x5F2A, options.DccCurrencyCode));

      Int32 currencyExp;
      if (options.DccCurrencyScale != null)
      {
        currencyExp = options.DccCurrencyScale.Value;
        tags.AddElement(ChipDataElement.CreateBin(0x5F36, currencyExp, 1));
      }
      else
      {
        // Without a scale, the configured default exponent drives the amount conversion but no
        // exponent tag is sent.
        currencyExp = config.DefaultCurrencyExponent;
      }

      // A null or zero amount adds no amount tag.
      if (options.Amount.GetValueOrDefault() != 0)
      {
        Int32 result;
        // Converts to minor units, e.g. 12.34 with exponent 2 gives 1234; casting to Int32
        // truncates any further decimals, and exponent 1 or above 4 uses the loop.
        switch (currencyExp)
        {
          case 0:
            result = (Int32) options.Amount.Value;
            break;
          case 2:
            result = (Int32) (options.Amount.Value*100);
            break;
          case 3:
            result = (Int32) (options.Amount.Value*1000);
            break;
          case 4:
            result = (Int32) (options.Amount.Value*10000);
            break;
          default:
            Decimal tmpVal = options.Amount.Value;

            for (; currencyExp > 0; currencyExp--)
            {
              tmpVal *= 10;
            }
            result = (Int32) tmpVal;
            break;
        }
        // The minor-unit amount is encoded as 12 BCD digits.
        tags.AddElement(ChipDataElement.CreateBcd(0x9F02, result, 12));
      }

      return tags;
    }
  }
}
