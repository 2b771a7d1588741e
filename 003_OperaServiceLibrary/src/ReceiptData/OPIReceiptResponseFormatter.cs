/*
 * Contract for turning OPI request, OPI response and POS response into receipt text.
 */
using OperaServiceLibrary.OpiAdapter;
using WelsaLor;

namespace OperaServiceLibrary.ReceiptData
{
    public interface OPIReceiptResponseFormatter
    {
        string PopulateReceiptData(OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse);

        string FormatCurrency(decimal amount);
    }
}
