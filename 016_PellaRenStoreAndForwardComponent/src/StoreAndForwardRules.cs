using System;
using System.Linq;
using PellaRen.StoreAndForwardComponent.Configuration;
using PellaRen.StoreAndForwardComponent.Enums;

namespace PellaRen.StoreAndForwardComponent
{
    /// <summary>
    /// Decides whether a request that cannot reach the host may be approved offline. Subclasses
    /// add their own declines in front of DeclineOffline.
    /// </summary>
    public class StoreAndForwardRules
    {
        private readonly OfflineLimitTracker _offlineLimitTracker;

        /// <summary>
        /// Without a tracker the offline day and amount limits are not checked.
        /// </summary>
        public StoreAndForwardRules(OfflineLimitTracker offlineLimitTracker = null)
        {
            _offlineLimitTracker = offlineLimitTracker;
        }

        /// <summary>
        /// Declines past the offline limits, with an online PIN (the host must verify it), with
        /// clear card data (it cannot be stored), or with an expired card.
        /// </summary>
        public virtual bool DeclineOffline(IRequest request, out string reason)
        {
            if (_offlineLimitTracker != null && _offlineLimitTracker.ExceedsOfflineFailureHistory())
            {
                reason = "Offline day limit exceeded";
                return true;
            }
            if (_offlineLimitTracker != null && _offlineLimitTracker.ExceedsOfflineFailureAmount(request.Amount))
            {
                reason = "Offline amount limit exceeded";
                return true;
            }
            if (request.HasOnlinePin)
            {
                reason = "Online PIN not supported offline";
                return true;
            }
            if (request.HasUnencryptedCardInfo)
            {
                reason = "Unencrypted card data not supported offline";
                return true;
            }
            if (request.ExpiryDate != DateTime.MinValue && request.ExpiryDate.AddMonths(1) <= DateTime.Today)
            {
                reason = "Card expired";
                return true;
            }
            reason = null;
            return false;
        }

        /// <summary>
        /// Declines first (DeclineOffline, then the configured card types, entry modes and request
        /// types, then an amount above an applied floor limit). What passes is held when it is
        /// offline only, approved without check within an applied floor limit, else approved.
        /// </summary>
        public SafResponse ApproveOffline(IRequest request, IApprovalRules approvalRules, out string message)
        {
            if (DeclineOffline(request, out message))
            {
                return SafResponse.Declined;
            }
            if (Matches(approvalRules?.OfflineDeclineCardTypes, request.CardType))
            {
                message = "Card type " + request.CardType + " not supported offline";
                return SafResponse.Declined;
            }
            if (Matches(approvalRules?.OfflineDeclineEntryModes, request.EntryMode))
            {
                message = "Entry mode " + request.EntryMode + " not supported offline";
                return SafResponse.Declined;
            }
            if (Matches(approvalRules?.OfflineDeclineRequestTypes, request.RequestType))
            {
                message = "Request type " + request.RequestType + " not supported offline";
                return SafResponse.Declined;
            }
            if (request.ApplyFloorLimit && request.Amount > request.FloorLimit)
            {
                message = "Amount above floor limit";
                return SafResponse.Declined;
            }
            if (request.SafMode == SafMode.OfflineOnly)
            {
                message = "Held offline";
                return SafResponse.Held;
            }
            if (request.ApplyFloorLimit)
            {
                message = "Within floor limit";
                return SafResponse.ApprovedWithoutCheck;
            }
            message = "Approved offline";
            return SafResponse.Approved;
        }

        private static bool Matches(string[] list, string value)
        {
            return value != null && list != null &&
                   list.Any(s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
