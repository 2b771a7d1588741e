using WelsaLor.Utilities;

namespace WelsaLor.ReceiptData
{
    /// <summary>
    /// The settings the receipt formatters read.
    /// </summary>
    public interface IReceiptSettings
    {
        IBinMap GetBinMap(string cardType);

        bool CertificationMode { get; }

        bool DisplayPreAuthTransType { get; }

        string MerchantCurrencyCode { get; }

        bool PrintSignatureLine { get; }

        string SignatureDisclaimer { get; }

        bool ShowTiponReceipt { get; }
    }
}
