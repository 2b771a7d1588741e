/*
 * Chooses which receipt text formatter to build for one payment request. The request's own
 * ReceiptFormat is used when it is set. When it is unspecified, the "receiptFormatter" app setting
 * is parsed instead, with "us" used if that key is missing. The request passed to the constructor
 * backs both getters.
 */
using System;
using System.Configuration;
using WelsaLor.ReceiptData;
using WelsaLor.Utilities;
using MsrLib.Logging;

namespace WelsaLor.TransFlow
{
    class DirectPoiReceiptFormat : IReceiptFormatProvider
    {
        private BeginPaymentRequest _paymentRequest = null;

        public IReceiptTextFormatter GetReceiptResponseFormatter(DirectPoiReceiptSettings settings, IMsrLogger _logger)
        {
            ReceiptDataFormat requestedReceiptFormat = ReceiptDataFormat.unspecified;
            // Enum.TryParse here is case-sensitive. If it fails, it sets the out value to the
            // enum's zero value.
            if (_paymentRequest.ReceiptFormat == ReceiptDataFormat.unspecified)
                Enum.TryParse<ReceiptDataFormat>(ConfigurationManager.AppSettings["receiptFormatter"] ?? "us", out requestedReceiptFormat);
            else
                requestedReceiptFormat = _paymentRequest.ReceiptFormat;

            switch (requestedReceiptFormat)
            {
                // europe, uk and global1 share one formatter setup. global2 builds the same
                // formatter class with an extra true argument.
                case ReceiptDataFormat.europe:
                case ReceiptDataFormat.uk:
                case ReceiptDataFormat.global1:
                    return new GlobalReceiptResponseFormatter(settings, _logger);
                case ReceiptDataFormat.global2:
                    return new GlobalReceiptResponseFormatter(settings, _logger, true);
                case ReceiptDataFormat.gpehcan:
                    return new GlobalEastCanadaReceiptResponseFormatter(settings, _logger);
                case ReceiptDataFormat.us:
                    return new UsReceiptResponseFormatter(settings, _logger);
                // Any value not listed, unspecified included, gets the US formatter.
                default:
                    return new UsReceiptResponseFormatter(settings, _logger);
            }
        }

        public DirectPoiReceiptFormat(BeginPaymentRequest _paymentRequest)
        {
            this._paymentRequest = _paymentRequest;
        }
        public ReceiptFormatter GetReceiptFormatter()
        {
            return ReceiptUtil.GetReceiptFormatter(_paymentRequest);
        }
    }
}
