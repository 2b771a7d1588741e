/*
 * Exposes receipt settings that are read from the application's appSettings on every property
 * access, and hands BIN map lookups to BinMapManager.
 */
using System;
using System.Configuration;
using WelsaLor.ReceiptData;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.ReceiptData
{
    public class FigaroReceiptSettings : IReceiptSettings
    {
        public IBinMap GetBinMap(string cardType)
        {
            return BinMapManager.GetBinMap(cardType);
        }

        /// <summary>
        /// Only the string "true", in any letter case, turns a flag on; a missing key, "1" or "yes"
        /// all give false. The other boolean flags follow the same rule.
        /// </summary>
        public bool CertificationMode => string.Equals("true", ConfigurationManager.AppSettings["certificationMode"], StringComparison.OrdinalIgnoreCase);

        public bool DisplayPreAuthTransType => string.Equals("true", ConfigurationManager.AppSettings["displayPreAuthTransType"], StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Falls back to USD only when the key is absent.
        /// </summary>
        public string MerchantCurrencyCode => ConfigurationManager.AppSettings["merchantCurrencyCode"] ?? "USD";

        public bool PrintSignatureLine => string.Equals("true", ConfigurationManager.AppSettings["printSignatureLine"], StringComparison.OrdinalIgnoreCase);

        public string SignatureDisclaimer => ConfigurationManager.AppSettings["signatureDisclaimer"];

        public bool ShowTiponReceipt => string.Equals("true", ConfigurationManager.AppSettings["showTipOnReceipt"], StringComparison.OrdinalIgnoreCase);
    }
}
