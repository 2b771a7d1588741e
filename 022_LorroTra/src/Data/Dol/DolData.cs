/*
 * Supplies the lists of reader Parameter values requested at each transaction stage: the amount
 * stage, the online stage and the response stage, with contactless variants of the last two. Each
 * contactless list is built from the matching contact list plus extra items, so an entry added to
 * GetOnlineDols or GetResponseDols also appears in its contactless variant. Every method builds
 * and returns a new list, so a caller may change its copy without affecting other callers or later
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using melmelor;

namespace LorroTra.Data.Dol
{
    /// <summary>
    /// Lists of reader Parameter values for the data items requested at each transaction stage.
    /// </summary>
    public class DolData
    {
        /// <summary>
        /// Items requested at the amount stage, kept in the order written here. Unlike the online
        /// and response lists, it includes LanguagePreference, ApplicationCurrencyCode,
        /// ApplicationCurrencyExponent and ApplicationPriorityIndicator.
        /// </summary>
        public static List<Parameter> GetAmountDols()
        {
            return new List<Parameter>
            {
                Parameter.AmountAuthorizedNumeric,
                Parameter.ApplicationExpirationDate,
                Parameter.ApplicationIdentifier,
                Parameter.TerminalApplicationIdentifier,
                Parameter.ApplicationInterchangeProfile,
                Parameter.ApplicationLabel,
                Parameter.ApplicationPreferredName,
                Parameter.PAN,
                Parameter.PANSequenceNumber,
                Parameter.ApplicationUsageControl,
                Parameter.CardHolderName,
                Parameter.DedicatedFileName,
                Parameter.InterfaceDeviceSerialNumber,
                Parameter.IssuerCodeTableIndex,
                Parameter.IssuerCountryCode,
                Parameter.LanguagePreference,
                Parameter.ServiceCode,
                Parameter.TerminalCountryCode,
                Parameter.TerminalFloorLimit,
                Parameter.TerminalVerificationResults,
                Parameter.Track2EquivalentData,
                Parameter.ApplicationCurrencyCode,
                Parameter.ApplicationCurrencyExponent,
                Parameter.TransactionStatusInformation,
                Parameter.ApplicationPriorityIndicator,
                Parameter.ApplicationEffectiveDate,
                Parameter.ApplicationTransactionCounter,
                Parameter.OnGuardKSN,
            };
        }

        /// <summary>
        /// Items requested at the online stage. Compared with the amount list, it adds
        /// ApplicationCryptogram, CryptogramInformationData, IssuerApplicationData,
        /// UnpredictableNumber and the transaction date, time, type and currency items. It does not
        /// include IssuerCountryCode or LanguagePreference.
        /// </summary>
        public static List<Parameter> GetOnlineDols()
        {
            return new List<Parameter>
            {
                Parameter.AdditionalTerminalCapabilities,
                Parameter.AmountAuthorizedNumeric,
                Parameter.AmountOtherNumeric,
                Parameter.ApplicationCryptogram,
                Parameter.ApplicationExpirationDate,
                Parameter.ApplicationIdentifier,
                Parameter.TerminalApplicationIdentifier,
                Parameter.ApplicationInterchangeProfile,
                Parameter.ApplicationLabel,
                Parameter.ApplicationPreferredName,
                Parameter.PAN,
                Parameter.PANSequenceNumber,
                Parameter.ApplicationTransactionCounter,
                Parameter.TerminalApplicationVersionNumber,
                Parameter.CardHolderName,
                Parameter.CardholderNameExtended,
                Parameter.CardholderVerificationMethodResult,
                Parameter.CryptogramInformationData,
                Parameter.DedicatedFileName,
                Parameter.InterfaceDeviceSerialNumber,
                Parameter.IssuerApplicationData,
                Parameter.IssuerCodeTableIndex,
                Parameter.POSEntryMode,
                Parameter.ServiceCode,
                Parameter.TerminalCapabilities,
                Parameter.TerminalCountryCode,
                Parameter.TerminalFloorLimit,
                Parameter.TerminalType,
                Parameter.TerminalVerificationResults,
                Parameter.Track2EquivalentData,
                Parameter.TransactionCurrencyCode,
                Parameter.TransactionCurrencyExponent,
                Parameter.TransactionDate,
                Parameter.TransactionSequenceCounter,
                Parameter.ApplicationUsageControl,
                Parameter.TransactionStatusInformation,
                Parameter.TransactionTime,
                Parameter.TransactionType,
                Parameter.UnpredictableNumber,
                Parameter.ApplicationEffectiveDate,
                Parameter.OnGuardKSN,
                Parameter.TransactionCategoryCode,
            };
        }

        /// <summary>
        /// The contactless online list is the online list plus contactless-only items such as
        /// ContactlessInformationOut, FormFactorIndicator and CardTransactionQualifiers.
        /// </summary>
        public static List<Parameter> GetContactlessOnlineDols()
        {
            // Enumerable.Union keeps the online items in their order and then appends each extra
            // item. Duplicate values are dropped, so an item listed in both places appears only
            // once.
            var result = GetOnlineDols().Union(new List <Parameter> 
            {
                Parameter.ContactlessInformationOut,
                Parameter.Track2DataMasterCard,
                Parameter.FormFactorIndicator,
                Parameter.VisaContactlessOfflineAvailableSpendingAmount,
                Parameter.CustomerExclusiveData,
                Parameter.CardTransactionQualifiers,
            }).ToList();
            // ToList has already materialised the union, so the caller receives a concrete list
            // rather than a query that would re-run on each enumeration.
            return result;
        }

        /// <summary>
        /// Items read back after the transaction. Beyond the online items, it asks for the issuer
        /// action codes, AuthorizationResponseCode, CardholderVerificationMethodList,
        /// ApplicationVersionNumber, TerminalDecisionafterGenerateAC, CVMOUTresult and
        /// IssuerScriptResults. It does not include ServiceCode, CardHolderName,
        /// CardholderNameExtended or TransactionCategoryCode.
        /// </summary>
        public static List<Parameter> GetResponseDols()
        {
            return new List<Parameter>
            {
                Parameter.PAN,
                Parameter.AdditionalTerminalCapabilities,
                Parameter.AmountAuthorizedNumeric,
                Parameter.AmountOtherNumeric,
                Parameter.ApplicationCryptogram,
                Parameter.ApplicationIdentifier,
                Parameter.TerminalApplicationIdentifier,
                Parameter.ApplicationInterchangeProfile,
                Parameter.ApplicationLabel,
                Parameter.ApplicationPreferredName,
                Parameter.PANSequenceNumber,
                Parameter.ApplicationTransactionCounter,
                Parameter.ApplicationUsageControl,
                Parameter.ApplicationVersionNumber,
                Parameter.TerminalApplicationVersionNumber,
                Parameter.AuthorizationResponseCode,
                Parameter.CardholderVerificationMethodList,
                Parameter.CardholderVerificationMethodResult,
                Parameter.CryptogramInformationData,
                Parameter.DedicatedFileName,
                Parameter.InterfaceDeviceSerialNumber,
                Parameter.IssuerActionCodeDefault,
                Parameter.IssuerActionCodeDenial,
                Parameter.IssuerActionCodeOnline,
                Parameter.IssuerApplicationData,
                Parameter.IssuerCodeTableIndex,
                Parameter.IssuerCountryCode,
                Parameter.POSEntryMode,
                Parameter.TerminalCapabilities,
                Parameter.TerminalCountryCode,
                Parameter.TerminalFloorLimit,
                Parameter.TerminalType,
                Parameter.TerminalVerificationResults,
                Parameter.Track2EquivalentData,
                Parameter.TransactionCurrencyCode,
                Parameter.TransactionDate,
                Parameter.TransactionSequenceCounter,
                Parameter.TransactionStatusInformation,
                Parameter.TransactionTime,
                Parameter.TransactionType,
                Parameter.UnpredictableNumber,
                Parameter.TerminalDecisionafterGenerateAC,
                Parameter.CVMOUTresult,
                Parameter.IssuerScriptResults,
                Parameter.ApplicationExpirationDate,
                Parameter.ApplicationEffectiveDate,
                Parameter.OnGuardKSN,
            };

        }

        /// <summary>
        /// Builds the contactless response list with the same Union step as
        /// GetContactlessOnlineDols, but on top of GetResponseDols. Unlike the contactless online
        /// list, it does not add FormFactorIndicator or CustomerExclusiveData.
        /// </summary>
        public static List<Parameter> GetContactlessResponseDols()
        {
            return GetResponseDols().Union(new List<Parameter>
            {
                Parameter.ContactlessInformationOut,
                Parameter.Track2DataMasterCard,
                Parameter.VisaContactlessOfflineAvailableSpendingAmount,
                Parameter.CardTransactionQualifiers
            }).ToList();
        }
    }
}
