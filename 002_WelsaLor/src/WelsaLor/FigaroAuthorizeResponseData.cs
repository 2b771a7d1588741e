/*
 * Holds an authorization result: a decision and reason code, plus card, token, DCC rate and
 * amount, network and host-error fields, and an optional check result. It has no behavior, so
 * every field is filled by whatever code builds it and read by whatever consumes it.
 */
using MsrLib;

namespace WelsaLor
{
    public class FigaroAuthorizeResponseData
    {
        public string Decision { get; set; }
        public string ReasonCode { get; set; }

        /// <summary>
        /// This will be filled only if the Decision is Approved.
        /// </summary>
        public HostResponseData HostResponseData;

        /// <summary>
        /// This will be filled only if the Decision is Error or Failure
        /// </summary>
        public string RequestId;

        /// <summary>
        /// Nullable, so a missing balance stays distinct from a zero balance.
        /// </summary>
        public decimal? AccountBalance;
        public string token { get; set; }
        public string tokenExpirationDate { get; set; }
        public string accountNumberMasked { get; set; }
        public string cardIssuerName { get; set; }
        public string expiryDate { get; set; }
        public string cardType { get; set; }
        public string CardTypeFromFreeway { get; set; }
        public string CardBrand { get; set; }
        public string chipData { get; set; }
        public string exchangeRate;
        public string foreignCurrency;
        public string foreignCurrencyAlpha;
        public string foreignCurrencyScale;
        public string foreignAmount;
        public string margin;
        public bool useDCC;
        public string receiptMessage;
        public string networkLabel;
        public string networkProgramId;
        public string network;
        public string reconciliationId;
        public string HostErrorCode;

        /// <summary>
        /// These four are internal, so they are visible only inside this assembly, unlike the
        /// public fields around them.
        /// </summary>
        internal string AvsCode;
        internal string CvCode;
        internal string AvsCodeRaw;
        internal string CvCodeRaw;
        /// <summary>
        /// Stays null unless a check result is attached, so readers must test it before use.
        /// </summary>
        public CheckResponse check = null;

        public string Track2;
    }

}
