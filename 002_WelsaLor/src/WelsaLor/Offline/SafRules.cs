/*
 * Adds two offline decline rules ahead of the base store-and-forward rules: FreewayMac validation
 * mode and any cashback are declined offline whatever the request holds.
 */
using PellaRen.StoreAndForwardComponent;
using MsrLib;

namespace WelsaLor.Offline
{
    public class SafRules : StoreAndForwardRules
    {
        #region Private fields
        private ValidationMode _validationMode;
        private bool _hasCashback;
        #endregion
        #region Public methods
        public SafRules(ValidationMode validationMode, bool hasCashback, OfflineLimitTracker offlineLimitTracker = null)
            : base(offlineLimitTracker)
        {
            _validationMode = validationMode;
            _hasCashback = hasCashback;
        }

        /// <summary>
        /// Validation mode is checked first, then cashback. Only when neither applies does the base
        /// class decide and set reason.
        /// </summary>
        public override bool DeclineOffline(IRequest request, out string reason)
        {
            if (_validationMode == ValidationMode.FreewayMac)
            {
                reason = "FreewayMAC Validation not supported offline";
                return true;
            }
            if (_hasCashback)
            {
                reason = "Request with Cashback not supported offline";
                return true;
            }
            return base.DeclineOffline(request, out reason);
        }
        #endregion
    }
}
