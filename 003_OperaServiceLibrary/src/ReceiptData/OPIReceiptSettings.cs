/*
 * Exposes receipt options as properties that read app settings on every access, so the object
 * caches no values.
 */
using WelsaLor;
using WelsaLor.Utilities;
using System;
using System.Configuration;

namespace OperaServiceLibrary.ReceiptData
{
    public class OPIReceiptSettings
    {
        public IBinMap GetBinMap(string cardType) { return BinMapManager.GetBinMap(cardType) ; }

        /// <summary>
        /// These flags are false unless the value is "true" in any letter case. PrintSignatureLine
        /// works the other way: it is true unless the value is "false", so a missing key prints the
        /// signature line.
        /// </summary>
        public bool CertificationMode { get { return "true".Equals(ConfigurationManager.AppSettings["certificationMode"], StringComparison.OrdinalIgnoreCase); } }
        public bool DisplayPreAuthTransType { get { return "true".Equals(ConfigurationManager.AppSettings["displayPreAuthTransType"], StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// Defaults to "USD" when the key is absent.
        /// </summary>
        public string MerchantCurrencyCode { get { return ConfigurationManager.AppSettings["merchantCurrencyCode"] ?? "USD"; } }
        public bool PrintSignatureLine { get { return !"false".Equals(ConfigurationManager.AppSettings["printSignatureLine"], StringComparison.OrdinalIgnoreCase); } }
        public string SignatureDisclaimer { get { return ConfigurationManager.AppSettings["signatureDisclaimer"]; } }
        public bool ShowTiponReceipt { get { return "true".Equals(ConfigurationManager.AppSettings["showTipOnReceipt"], StringComparison.OrdinalIgnoreCase) ; } }

        public bool PrintRefundSignatureLine { get { return "true".Equals(ConfigurationManager.AppSettings["Opi.PrintRefundSignatureLine"], StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Defaults to true when the setting is absent.
        /// </summary>
        public bool HotelReceiptPrettyPrint { get { return ConfigurationManagerEx.GetBooleanSetting("opi.ReceiptPrettyPrint", defaultValue: true); } }
    }
}
