using MsrLib.Logging;
using WelsaLor.TransFlow;

namespace WelsaLor.ReceiptData
{
    /// <summary>
    /// Chooses the receipt text formatter and the receipt layout for one payment request.
    /// </summary>
    public interface IReceiptFormatProvider
    {
        IReceiptTextFormatter GetReceiptResponseFormatter(DirectPoiReceiptSettings settings, IMsrLogger logger);

        ReceiptFormatter GetReceiptFormatter();
    }
}
