/*
 * Lists the card types, entry modes and request types that are declined when processing offline.
 * Each property builds a new array on every read.
 */
using PellaRen.StoreAndForwardComponent.Configuration;

namespace WelsaLor.Offline
{
    public class SfcApprovalRules : IApprovalRules
    {
        public string[] OfflineDeclineCardTypes
        {
            get
            {
                // The last entry is worked out from the application's AppSettings on each read.
                return new[]
                           {
                               "alipay",
                               "chinesebarcode",
                               "freedomqr",
                               "moniker",
                               CardType.GetScannedCardType(System.Configuration.ConfigurationManager.AppSettings),
                           };
            }
        }

        public string[] OfflineDeclineEntryModes
        {
            get
            {
                return new[]
                           {
                               "keycard",
                           };
            }
        }

        /// <summary>
        /// Payment requests are declined offline, matched by the enum name of
        /// POSRequestType.Payment.
        /// </summary>
        public string[] OfflineDeclineRequestTypes
        {
            get
            {
                return new[]
                           {
                               POSRequestType.Payment.ToString(),
                           };
            }
        }
    }
}
