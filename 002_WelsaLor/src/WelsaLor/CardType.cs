using System;
using System.Collections.Specialized;
using WelsaLor.Util;

namespace WelsaLor
{
    /// <summary>
    /// The card type that scanned payments (bar and QR codes read by the terminal) carry, from the
    /// "scannedCardType" setting ("scanned" when it is not set), and the one-time-use token card type.
    /// </summary>
    public static class CardType
    {
        public const string OtuToken = "otutoken";

        private const string ScannedCardTypeSetting = "scannedCardType";
        private const string DefaultScannedCardType = "scanned";

        public static string GetScannedCardType(NameValueCollection settings)
        {
            string cardType = settings?[ScannedCardTypeSetting];
            return string.IsNullOrEmpty(cardType) ? DefaultScannedCardType : cardType;
        }

        public static string GetScannedCardType(ConfigHelper cfg)
        {
            return cfg.GetStringSetting(ScannedCardTypeSetting, DefaultScannedCardType);
        }

        public static bool IsScannedCardType(string cardType, NameValueCollection settings)
        {
            return !string.IsNullOrEmpty(cardType) && string.Equals(cardType, GetScannedCardType(settings), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsScannedCardType(string cardType, ConfigHelper cfg)
        {
            return !string.IsNullOrEmpty(cardType) && string.Equals(cardType, GetScannedCardType(cfg), StringComparison.OrdinalIgnoreCase);
        }
    }
}
