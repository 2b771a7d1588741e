/*
 * Presents a card swipe and its payment state as a store-and-forward request that is always
 * forwardable and never subject to a floor limit. Amount, card type, entry mode, PIN and
 * encryption come from the swipe, and the request type comes from the payment mode. The expiry
 * date is parsed from Track2e.
 */
using System;
using PellaRen.StoreAndForwardComponent;
using PellaRen.StoreAndForwardComponent.Enums;

namespace WelsaLor.TransFlow.Offline
{
    public class DpoiTransactionOffline : IRequest
    {
        #region Private fields
        private CardSwipeEvents _cse;
        private PaymentStateData _psd;
        #endregion

        #region Public methods
        public DpoiTransactionOffline(CardSwipeEvents cse, PaymentStateData psd)
        {
            _cse = cse;
            _psd = psd;
        }
        #endregion

        #region IRequest Members
        public SafMode SafMode
        {
            get
            {
                return SafMode.Forwardable;
            }
        }

        public decimal Amount
        {
            get
            {
                // A missing amount counts as zero.
                return (_cse.TransactionAmount ?? 0.00m);
            }
        }
        public string CardType
        {
            get
            {
                return _cse.CardType;
            }
        }
        public string EntryMode
        {
            get
            {
                return _cse.EntryMode;
            }
        }
        public bool HasOnlinePin
        {
            get
            {
                return !string.IsNullOrEmpty(_cse.PinBlock);
            }
        }
        public bool HasUnencryptedCardInfo
        {
            get
            {
                // Card data counts as unencrypted when EncMode is null or empty.
                return string.IsNullOrEmpty(_cse.EncMode);
            }
        }
        public decimal FloorLimit
        {
            get
            {
                return 0.00m;
            }
        }
        public bool ApplyFloorLimit
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the two digits after the first '=' in Track2e as the year and the next two as the
        /// month, then adds the current century base, DateTime.Now.Year / 100 * 100. So =3107 gives
        /// day 1 of month 7 of year 31 plus that base. A null track, no '=' or non-numeric digits
        /// give DateTime.MinValue.
        /// </summary>
        public DateTime ExpiryDate
        {
            get
            {
                string strYear = null, strMonth = null;
                // The == true comparison treats a null Track2e like one without '='.
                if (_cse.Track2e?.Contains("=") == true)
                {
                    var arrStr = _cse.Track2e.Split(new[] { '=' });
                    strYear = arrStr[1].Substring(0, 2);
                    strMonth = arrStr[1].Substring(2, 2);
                }

                int yr;
                int mth;
                if (strYear == null || !int.TryParse(strYear, out yr))
                {
                    return DateTime.MinValue;
                }
                if (strMonth == null || !int.TryParse(strMonth, out mth))
                {
                    return DateTime.MinValue;
                }
                if (yr < 100)
                {
                    yr += DateTime.Now.Year / 100 * 100;
                }
                // A month outside 1-12 returns MinValue.
                if (mth < 1 || mth > 12)
                {
                    return DateTime.MinValue;
                }
                return new DateTime(yr, mth, 1);
            }
        }

        public string RequestType
        {
            get
            {
                // The payment mode's enum name serves as the request type string.
                return _psd.PaymentMode.ToString();
            }
        }
        #endregion
    }
}
