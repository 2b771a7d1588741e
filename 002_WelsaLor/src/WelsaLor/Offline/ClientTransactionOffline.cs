using System;
using PellaRen.StoreAndForwardComponent;
using PellaRen.StoreAndForwardComponent.Enums;
using MsrLib;

namespace WelsaLor.Offline
{
    /// <summary>
    /// Request to store on client workstation
    /// </summary>
    public class ClientTransactionOffline : IRequest
    {
        private readonly TransactionRequest _treq;
        private readonly MsrOperationEventArgs _msrArgs;

        private readonly CardDataBlockObject _cdb;

        /// <summary>
        /// Create a SAF request given a transaction request. If DisableSaf is not true, the request will be store/forwardable.
        /// </summary>
        /// <param name="treq"></param>
        /// <param name="trsp"></param>
        /// <param name="e"></param>
        internal ClientTransactionOffline(TransactionRequest treq, TransactionResponse trsp, MsrOperationEventArgs e)
        {
            _treq = treq;
            _msrArgs = e;

            var cardData = CardDataBlock.Parse(trsp.CardData) ?? new CardDataBlock();
            _cdb = new CardDataBlockObject(cardData);
        }

        /// <summary>
        /// SAF mode. Will be OfflineOnly if DisableSaf is true.
        /// </summary>
        public SafMode SafMode
        {
            get
            {
                // DisableSAF keeps the transaction offline only, never forwarded later.
                return _treq.DisableSAF ? SafMode.OfflineOnly : SafMode.Forwardable;
            }
        }

        /// <summary>
        /// The transaction amount.
        /// </summary>
        public decimal Amount
        {
            get { return _treq.TransactionAmount; }
        }

        /// <summary>
        /// The cardtype, prefers receipt from client, uses data card block otherwise falls back to transaction request.
        /// </summary>
        public string CardType
        {
            // First non-null wins: MSR event, then card data block, then request. An empty string
            // still wins over later sources.
            get { return _msrArgs.CardType ?? _cdb.CardType ?? _treq.CardType; }
        }

        /// <summary>
        /// EntryMode, prefers the MSR event data, then the card data block, otherwise falls back to the transaction request.
        /// </summary>
        public string EntryMode
        {
            get
            {
                return _msrArgs.EntryMode ?? _cdb.EntryMode ?? _treq.EntryMode;
            }
        }

        /// <summary>
        /// Whether it has an online pin
        /// </summary>
        public bool HasOnlinePin
        {
            get
            {
                // A PIN block in either the MSR data or the card data block counts as an online
                // PIN.
                return !string.IsNullOrEmpty(_msrArgs.PinBlock) || !string.IsNullOrEmpty(_cdb.PinBlock);
            }
        }

        /// <summary>
        /// Whether the card has an unencrypted card number.
        /// </summary>
        public bool HasUnencryptedCardInfo
        {
            get
            {
                // Clear-text status comes only from the MSR event flag, not from the card data
                // block.
                return !_msrArgs.Encrypted;
            }
        }

        /// <summary>
        /// The floor limit. Uses the FloorLimit in the transaction request.
        /// </summary>
        public decimal FloorLimit
        {
            // No floor limit on the request means zero.
            get { return _treq.FloorLimit ?? 0.00m; }
        }

        /// <summary>
        /// The expiration date from the card (in YYMM format). It is converted into a standard DateTime by adding the current century to the year.
        /// </summary>
        public DateTime ExpiryDate
        {
            get
            {
                // Only a four-digit YYMM string is accepted; anything else returns MinValue.
                string strDate = _msrArgs.GetCardExpiration();

                if (strDate == null || strDate.Length != 4)
                {
                    return DateTime.MinValue;
                }
                int yr;
                int mth;
                if (!int.TryParse(strDate.Substring(0, 2), out yr))
                {
                    return DateTime.MinValue;
                }
                if (!int.TryParse(strDate.Substring(2, 2), out mth))
                {
                    return DateTime.MinValue;
                }
                // A year under 100 gets the current century: 27 read in 2024 becomes 2027.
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
        /// <summary>
        /// The Request Type.
        /// </summary>
        public string RequestType
        {
            get { return _treq.TransactionType.ToString(); }
        }

        /// <summary>
        /// Whether the floor limit passed on the request should be applied.
        /// </summary>
        public bool ApplyFloorLimit
        {
            get
            {
                // The floor limit applies to every type except payments, returns and voids.
                return _treq.TransactionType != TransactionType.Payment
                       && _treq.TransactionType != TransactionType.Return
                       && _treq.TransactionType != TransactionType.Void
                    ;
            }
        }
    }
}
