using System;
using System.Configuration;
using MsrLib;
using MsrLib.Logging;

namespace WelsaLor.Util
{
    /// <summary>
    /// Provides helper functions for various Validation Mode features.
    /// </summary>
    internal static class ValidationModeHelper
    {
        #region Internal methods

        /// <summary>
        /// Fill in the appropriate supplemental data according to the validation mode enabled.
        /// </summary>
        /// <param name="paymentOptions"></param>
        /// <param name="transReq"></param>
        internal static void FillRequestSupplementalData(PaymentOptions paymentOptions, TransactionRequest transReq)
        {
            FillRequestSupplementalData(paymentOptions, transReq.StoreId, transReq.TerminalId, transReq.InvoiceNumber);
        }
        
        /// <summary>
        /// Fill in the appropriate supplemental data according to the validation mode enabled.
        /// </summary>
        /// <param name="paymentOptions"></param>
        /// <param name="posRequest"></param>
        internal static void FillRequestSupplementalData(this PaymentOptions paymentOptions, POSRequest posRequest)
        {
            FillRequestSupplementalData(paymentOptions, posRequest.StoreId, posRequest.TerminalId, posRequest.InvoiceNumber);
        }
        
        /// <summary>
        /// Fill in the appropriate supplemental data according to the validation mode enabled.
        /// </summary>
        /// <param name="paymentOptions"></param>
        /// <param name="storeId"></param>
        /// <param name="terminalId"></param>
        /// <param name="invoiceNumber"></param>
        internal static void FillRequestSupplementalData(PaymentOptions paymentOptions, string storeId, string terminalId, string invoiceNumber)
        {
            if (paymentOptions.ValidationMode == ValidationMode.Automatic)
            {
                // The leading "1" is a constant placed before the values. A null ID is kept in its
                // slot, so the array always has 4 elements.
                paymentOptions.SupplementalMacData = new string[] { "1", storeId, terminalId, invoiceNumber };
            }
        }

        /// <summary>
        /// Fill in the appropriate supplemental data according to the validation mode enabled.
        /// </summary>
        /// <param name="validationMode"></param>
        /// <param name="hostResponseData"></param>
        /// <param name="requestId"></param>
        /// <param name="invoiceNumber"></param>
        /// <param name="decision"></param>
        /// <param name="responseCode"></param>
        internal static void FillResponseSupplementalData(ValidationMode validationMode, HostResponseData hostResponseData,
            string requestId, string invoiceNumber, string decision, string responseCode)
        {
            if (validationMode == ValidationMode.Automatic)
            {
                // Only the first character of the decision is sent. For example, "Approved" gives
                // "A", and null or empty gives null.
                string decisionIndicator = (decision == null || decision.Length == 0 ?
                    null : decision.Substring(0, 1));

                // This array always has 5 elements: the constant "1" first, then the values in the
                // order shown.
                hostResponseData.SupplementalMacData = new string[] { "1", requestId, invoiceNumber,
                    decisionIndicator, responseCode };
            }
        }

        /// <summary>
        /// Get the configured validation mode.  If the setting is not found or is invalid, validation
        /// mode will be disabled.
        /// </summary>
        /// <param name="logger"></param>
        /// <returns></returns>
        internal static ValidationMode GetValidationMode(IMsrLogger logger, ConfigHelper cfg = null)
        {
            // The ConfigHelper takes precedence and AppSettings is read only when that lookup
            // gives null. A missing setting becomes "", which fails to parse and turns validation
            // off.
            string setting = cfg?.GetStringSetting("ValidationMode") ?? (ConfigurationManager.AppSettings["ValidationMode"] ?? String.Empty);

            ValidationMode validationMode;

            // Parsing ignores case. Numeric text also parses, even when it matches no named
            // member.
            if (Enum.TryParse(setting, true, out validationMode))
            {
                logger.LogMessage(MsrLogLevel.Config, "ValidationMode configured to {0}", validationMode);
                return validationMode;
            }
            else
            {
                logger.LogMessage(MsrLogLevel.Warn, "Invalid ValidationMode configured ({0}), disabling setting.", setting);
                return ValidationMode.None;
            }
        }

        #endregion
    }
}
