/*
 * Produces receipt print data for an OPI transaction by choosing a formatter and running it under
 * the receipt's culture. The format comes from the POS response, or from the opireceiptFormatter
 * setting when the response leaves it unspecified; any value the switch does not match falls back
 * to the legacy formatter. The thread's culture and UI culture are changed for the call and
 * restored afterward, and any failure is logged and turned into a null result.
 */
using WelsaLor;
using WelsaLor.Utilities;
using WelsaLor.Util;
using System;
using System.Globalization;
using System.Threading;    // for cultures
using static OperaServiceLibrary.ReceiptData.OPIReceiptResponseFormatterBase;
using OperaServiceLibrary.OpiAdapter;

namespace OperaServiceLibrary.ReceiptData
{
    public class OPIPrintData
    {
        public Logger logger;
        private readonly HttpRequestContext context;

        private static T GetEnumSetting<T>(string name, T defaultValue, IConfigProvider configProv)
        {
            return ConfigHelper.ConvertEnumSetting(configProv.GetSetting(name), name, defaultValue);
        }

        private readonly IConfigProvider configProvider = new AppSettingsConfigProvider();

        /// <summary>
        /// configProv lets a caller supply the settings source; when it is null, app settings are
        /// used. Either way, the provider set by the field initializer is replaced here.
        /// </summary>
        public OPIPrintData(HttpRequestContext context, IConfigProvider configProv = null)
        {
            this.context = context;
            this.logger = context.Logger;
            this.configProvider = configProv ?? new AppSettingsConfigProvider();
        }

        public ReceiptDataFormat ReceiptFormat { get; private set; }    // format used (useful for test)

        public string ReturnPrintData(OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse)
        {
            // A response format of europe, for example, is used as it is. Unspecified, with no
            // setting present, stays unspecified and selects the legacy formatter.
            this.ReceiptFormat = (posResponse.ReceiptFormat != ReceiptDataFormat.unspecified)
                                ? posResponse.ReceiptFormat
                                : GetEnumSetting("opireceiptFormatter", ReceiptDataFormat.unspecified, this.configProvider);

            OPIReceiptResponseFormatter formatter;
            switch (this.ReceiptFormat)
            {
                case ReceiptDataFormat.us:
                    formatter = new OPIUSReceiptResponseFormatter(this.context);
                    break;
                case ReceiptDataFormat.gpehcan:
                    formatter = new OPIGlobalEastCanadaReceiptResponseFormatter(this.context, this.context.Logger);
                    break;
                case ReceiptDataFormat.europe:
                    formatter = new OPIEuropeReceiptResponseFormatter(this.context);
                    break;
                case ReceiptDataFormat.unspecified:
                default:
                    formatter = new OPILegacyReceiptResponseFormatter(this.context);
                    break;
            }

            // get culture info
            CultureInfo saveCC = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Both cultures are saved before any change so that the finally block can restore
            // them, because amount formatting in the formatters depends on the current culture.
            CultureInfo saveCUIC = System.Threading.Thread.CurrentThread.CurrentUICulture;

            try
            {
                // modify culture info for # of receipt
                if (!String.IsNullOrEmpty(posResponse.ReceiptCulture))
                {
                    // An unknown culture name is logged, and the receipt is then built under the
                    // thread's existing culture.
                    try
                    {
                        var rci = CultureInfo.GetCultureInfo(posResponse.ReceiptCulture);
                        System.Threading.Thread.CurrentThread.CurrentCulture = rci;
                        System.Threading.Thread.CurrentThread.CurrentUICulture = rci;
                    }
                    catch (CultureNotFoundException cnf)
                    {
                        logger.LogMessage(string.Format("{0}", cnf));
                    }
                }
                return formatter.PopulateReceiptData(opiRequest, opiResponse, posResponse);
            }
            catch (Exception e)    // Log OPI print data errors
            {
                // Callers get null instead of an exception for any formatter failure.
                logger.LogMessage(null, e);
                return null;
            }
            finally
            {
                // restore culture info
                if (saveCC != null)
                    System.Threading.Thread.CurrentThread.CurrentCulture = saveCC;
                if (saveCUIC != null)
                    System.Threading.Thread.CurrentThread.CurrentUICulture = saveCUIC;
            }

        }
    }   // OPIPrintData
}
