/*
 * Presents one RequestStateInfo to the store-and-forward component as an IRequest. The constructor
 * parses the card data block once. Each property then merges the POS request (preq), POS response
 * (prsp), transaction request and response (treq, trsp) and card (cn) parts of the wrapped state,
 * mostly by taking the first non-null source. Floor limit values are delegated to RequestProcessor
 * with the same state.
 */
using System;
using System.Diagnostics;
using PellaRen.StoreAndForwardComponent;
using PellaRen.StoreAndForwardComponent.Enums;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Offline
{
    public class RequestStateInfoOffline : IRequest
    {
        private readonly RequestStateInfo _rsi;
        private readonly CardDataBlockObject _cdb;

        internal RequestStateInfoOffline(RequestStateInfo rsi)
        {
            _rsi = rsi;

            // Uses the request's card block string, else the transaction response's card data; if
            // Parse yields null an empty block is used, so _cdb is never null.
            _cdb = new CardDataBlockObject(
                WelsaLor.CardDataBlock.Parse((rsi.preq.CardDataBlockString ?? rsi.trsp.CardData)) ??
                new WelsaLor.CardDataBlock());
        }

        public SafMode SafMode
        {
            get { return TranslateSafMode(_rsi.preq.SafMode); }
        }

        /// <summary>
        /// Maps the POS enum onto the store-and-forward one; a request the POS stores itself is
        /// held offline, and any other value is forwardable.
        /// </summary>
        private static SafMode TranslateSafMode(PosRequestSafMode posMode)
        {
            switch (posMode)
            {
                case PosRequestSafMode.PosStored:
                    return SafMode.OfflineOnly;
                default:
                    return SafMode.Forwardable;
            }
        }

        public decimal Amount
        {
            get
            {
                // An approved amount above zero wins outright; otherwise the result is charge plus
                // tip, with nulls counted as 0. Example: approved 0, charge 50 and tip 5 give 55,
                // while approved 60 gives 60 whatever the tip.
                return (_rsi.trsp.ApprovedAmount > 0) ? _rsi.trsp.ApprovedAmount : (_rsi.preq.ChargeAmount ?? 0) + (_rsi.trsp.TipAmount ?? 0);
            }
        }

        public string CardType
        {
            // A request with no card type but a check trace id is a check. Otherwise the parsed
            // block, the response and the request are tried in turn, and only null, not an empty
            // string, falls through to the next one.
            get { return (string.IsNullOrEmpty(_rsi.preq.CardType) && !string.IsNullOrEmpty(_rsi.prsp.CheckTraceId)) ? "check" : _cdb.CardType ?? _rsi.prsp.CardType ?? _rsi.preq.CardType; }
        }

        public string EntryMode
        {
            get { return _cdb.EntryMode ?? _rsi.prsp.EntryMode; }
        }

        public bool HasOnlinePin
        {
            get { return !string.IsNullOrEmpty(_rsi.preq.pinBlock) || !string.IsNullOrEmpty(_cdb.PinBlock); }
        }

        public bool HasUnencryptedCardInfo
        {
            get
            {
                // True only when a card number is present and neither the resolved CardType nor
                // the request's own card type is token, moniker or atoken. Both are checked
                // because CardType may come from the card block or the response instead of the
                // request.
                return
                    _rsi.treq.CardNumber != null && CardType != "token" && CardType != "moniker" && CardType != "atoken" &&
                    _rsi.preq.CardType != "token" && _rsi.preq.CardType != "moniker" && _rsi.preq.CardType != "atoken";
            }
        }

        public decimal FloorLimit
        {
            get
            {
                return RequestProcessor.CurrentFloorLimit(_rsi);
            }
        }

        public DateTime ExpiryDate
        {
            get
            {
                System.Diagnostics.Debug.Assert((_cdb != null));
                string strYear = null;
                string strMonth = null;
                if (string.IsNullOrEmpty(_rsi.cn.ExpiryYear))
                {   // Try to get the expiry date from the track 2 data
                    // Track 2 holds the card number, then '=', then YYMM, so with '...=2712...'
                    // the year string is "27" and the month string is "12".
                    if (_cdb.Track2e?.Contains("=") == true)
                    {
                        var tokens = _cdb.Track2e.Split('=');
                        // Indexes in the middle of the expression use substrings strings because they represent 2 digits representing the month and year.
                        // Please refer to ISO-7813 for more informations.
                        strYear = tokens[1].Substring(0, 2);
                        strMonth = tokens[1].Substring(2, 2);
                    }
                }
                else
                {   // Get the expiry date from the initial request
                    strYear = _rsi.cn?.ExpiryYear;
                    strMonth = _rsi.cn?.ExpiryMonth;
                }

                int expYear;
                // A missing or non-numeric year or month yields DateTime.MinValue rather than an
                // exception.
                if (!(strYear != null && int.TryParse(strYear, out expYear)))
                {
                    return DateTime.MinValue;
                }


                int expMonth;
                if (!(strMonth != null && int.TryParse(strMonth, out expMonth)))
                {
                    return DateTime.MinValue;
                }


                // Get expYear in YYYY format
                if (expYear < 100)
                {
                    // Two-digit years take the current century. Example: 27 in 2025 becomes 2027.
                    expYear += (DateTime.Now.Year) / 100 * 100;
                }
                // A month outside 1–12 returns MinValue.
                if (expMonth < 1 || expMonth > 12)
                {
                    return DateTime.MinValue;
                }
                return new DateTime(expYear, expMonth, 1);
            }
        }

        public string RequestType
        {
            get { return _rsi.preq.RequestType.ToString(); }
        }

        public bool ApplyFloorLimit
        {
            get
            {
                return RequestProcessor.TransactionRequiresFloorLimitCheck(_rsi);
            }
        }
    }
}
