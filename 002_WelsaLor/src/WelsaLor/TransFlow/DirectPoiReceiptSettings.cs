/*
 * Supplies receipt settings from app config. Each property reads its key again on every get. Bin
 * maps are looked up by card type through BinMapManager.
 */
using System;
using System.Configuration;
using WelsaLor.ReceiptData;
using WelsaLor.Utilities;

namespace WelsaLor.TransFlow
{
    public class DirectPoiReceiptSettings : IReceiptSettings
    {
        public IBinMap GetBinMap(string cardType)
        {
            return BinMapManager.GetBinMap(cardType);
        }

        public bool CertificationMode
        {
            get
            {
                // This is true only for a case-insensitive "true". A missing key or any other text
                // gives false.
                return "true".Equals(ConfigurationManager.AppSettings["certificationMode"], StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool DisplayPreAuthTransType
        {
            get
            {
                return "true".Equals(ConfigurationManager.AppSettings["displayPreAuthTransType"], StringComparison.OrdinalIgnoreCase);
            }
        }

        public string MerchantCurrencyCode
        {
            get
            {
                // Uses "USD" only when the key is absent. An empty value is returned as it is.
                return ConfigurationManager.AppSettings["merchantCurrencyCode"] ?? "USD";
            }
        }

        public bool PrintSignatureLine
        {
            get
            {
                // The signature line is printed whatever the configuration says.
                return true;
            }
        }

        public string SignatureDisclaimer
        {
            get
            {
                // Returns null when the key is not configured.
                return ConfigurationManager.AppSettings["signatureDisclaimer"];
            }
        }

        public bool ShowTiponReceipt
        {
            get
            {
                // Defaults to true when showTipOnReceipt is not set.
                return ConfigurationManagerEx.GetBooleanSetting("showTipOnReceipt", true);
            }
        }
    }
}
