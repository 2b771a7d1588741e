/*
 * Keeps the merchandise and offer lines of one transaction, keyed by LINE_ITEM_ID, and applies
 * add, remove, remove-all and override requests to them, answering each with a response XML
 * string. Running totals are copied from each request, not computed from the lines. HasChanges and
 * ClearLines tell a reader of Merchandises whether anything changed and whether the whole list
 * must be taken. Merchandises returns either every line or only the lines added since the last
 * Showed call. A caller reads Merchandises after changes and then calls Showed, which clears both
 * flags and the appended set.
 */
using System;
using System.Collections.Generic;

namespace OperaServiceLibrary.VSCA
{
    /// <summary>
    /// Line items and offers of the current transaction
    /// </summary>
    internal class LineItemManager
    {
        /// <summary>
        /// Every current merchandise line, keyed by ID; override and remove requests look IDs up
        /// only here.
        /// </summary>
        Dictionary<int, VscaLineItemMerchandise> _merchandises;

        internal LineItemManager()
        {
            HasChanges = false;
            SubTotal = Decimal.Zero;
            TaxTotal = Decimal.Zero;
            Total = Decimal.Zero;
            _merchandises = new Dictionary<int, VscaLineItemMerchandise>();
            _merchandisesAppend = new Dictionary<int, VscaLineItemMerchandise>();
            Offers = new Dictionary<int, VscaLineItemOffer>();
        }

        internal bool HasChanges { get; set; }
        /// <summary>
        /// Set by Reset, a remove, a remove-all or an override, and cleared by Showed; it is false
        /// at construction, so the first additions are also recorded in the append set.
        /// </summary>
        internal bool ClearLines { get; private set; }
        internal decimal SubTotal { get; set; }
        internal decimal TaxTotal { get; private set; }
        internal decimal Total { get; private set; }
        /// <summary>
        /// Lines added while ClearLines is false; cleared by Showed, Reset and remove-all.
        /// </summary>
        private Dictionary<int, VscaLineItemMerchandise> _merchandisesAppend { get; set; }
        /// <summary>
        /// Example: after Showed, adding IDs 7 and 8 makes this return only {7, 8}; removing 7 then
        /// sets ClearLines, so it returns the full set {8}.
        /// </summary>
        internal Dictionary<int, VscaLineItemMerchandise> Merchandises
        {
            get
            {
                if (ClearLines) { return _merchandises; }
                return _merchandisesAppend;
            }
        }
        internal Dictionary<int, VscaLineItemOffer> Offers { get; private set; }

        /// <summary>
        /// Empties everything like remove-all, but leaves HasChanges false while ClearLines is set,
        /// so the next read of Merchandises gives the full, empty list.
        /// </summary>
        internal void Reset()
        {
            HasChanges = false;
            ClearLines = true;
            SubTotal = Decimal.Zero;
            TaxTotal = Decimal.Zero;
            Total = Decimal.Zero;
            _merchandises.Clear();
            _merchandisesAppend.Clear();
            Offers.Clear();
        }

        /// <summary>
        /// Marks the current lines as taken; later additions go to the append set until a remove,
        /// override or reset sets ClearLines again.
        /// </summary>
        internal void Showed()
        {
            HasChanges = false;
            ClearLines = false;
            _merchandisesAppend.Clear();
        }

        /// <summary>
        /// Fails with 59045 and no state change if the ID is unknown; otherwise it copies the
        /// totals and the new quantity and prices into the stored line, keeps the stored
        /// description when the request has none, and sets ClearLines so the changed line is handed
        /// out with the full list.
        /// </summary>
        internal string HandleRequest(VscaLineItemOverrideMessage overrideLineItem)
        {
            if (!_merchandises.ContainsKey(overrideLineItem.ID))
            {
                return new VscaResponseMessage("LINE_ITEM_ID does not exist (59045)", "FIELD_ERROR", 59045,
                    "FAILURE", overrideLineItem.Counter).ToXML();
            }

            HasChanges = true;
            ClearLines = true;
            SubTotal = overrideLineItem.RunningSubTotal;
            TaxTotal = overrideLineItem.RunningTaxAmount;
            Total = overrideLineItem.RunningTrxnAmount;

            VscaLineItemMerchandise merch = _merchandises[overrideLineItem.ID];
            if (overrideLineItem.Description != null)
            {
                merch.Description = overrideLineItem.Description;
            }

            merch.Quantity = overrideLineItem.Quantity;
            merch.UnitPrice = overrideLineItem.UnitPrice;
            merch.TotalPrice = overrideLineItem.TotalPrice;

            _merchandises[overrideLineItem.ID] = merch;

            return new VscaResponseMessage("Operation SUCCESSFUL", "OK", -1, "SUCCESS",
                overrideLineItem.Counter).ToXML();
        }

        /// <summary>
        /// Same clearing as Reset, but sets HasChanges so the empty list is picked up.
        /// </summary>
        internal string HandleRequest(VscaStandardMessage removeAllLineItem)
        {
            HasChanges = true;
            ClearLines = true;
            SubTotal = Decimal.Zero;
            TaxTotal = Decimal.Zero;
            Total = Decimal.Zero;
            _merchandises.Clear();
            _merchandisesAppend.Clear();
            Offers.Clear();
            return new VscaResponseMessage("Operation SUCCESSFUL", "OK", -1, "SUCCESS",
                removeAllLineItem.Counter).ToXML();
        }

        /// <summary>
        /// Totals and HasChanges are set before any ID check, so they stay updated even when a
        /// failure response is returned.
        /// </summary>
        internal string HandleRequest(VscaLineItemMessage lineItemMessage)
        {
            SubTotal = lineItemMessage.RunningSubTotal;
            TaxTotal = lineItemMessage.RunningTaxAmount;
            Total = lineItemMessage.RunningTrxnAmount;

            HasChanges = true;
            // Remove: every merchandise ID and then every offer ID must exist; ClearLines is set
            // because the append set can only hold additions.
            if (lineItemMessage.CommandType == CommandType.REMOVE)
            {
                ClearLines = true;
                foreach (VscaLineItemMerchandise item in lineItemMessage.LineItems.Merchandises)
                {
                    if (_merchandises.ContainsKey(item.ID))
                    {
                        _merchandises.Remove(item.ID);
                    }
                    else
                    {
                        // Lines removed earlier in the same message stay removed when a later ID
                        // is missing.
                        return new VscaResponseMessage("LINE_ITEM_ID does not exist (59045)",
                            "FIELD_ERROR", 59045,
                            "FAILURE", lineItemMessage.Counter).ToXML();
                    }
                }
                foreach (VscaLineItemOffer offer in lineItemMessage.LineItems.Offer)
                {
                    if (Offers.ContainsKey(offer.ID))
                    {
                        Offers.Remove(offer.ID);
                    }
                    else
                    {
                        return new VscaResponseMessage("LINE_ITEM_ID does not exist (59045)",
                            "FIELD_ERROR", 59045,
                            "FAILURE", lineItemMessage.Counter).ToXML();
                    }
                }
            }
            else
            {
                // Add: a duplicate ID fails with 59044, and items listed before it in the message
                // stay added.
                foreach (VscaLineItemMerchandise item in lineItemMessage.LineItems.Merchandises)
                {
                    if (_merchandises.ContainsKey(item.ID))
                    {
                        return new VscaResponseMessage("LINE_ITEM_ID already exists (59044)", "FIELD_ERROR",
                            59044,
                            "FAILURE", lineItemMessage.Counter).ToXML();
                    }
                    else
                    {
                        _merchandises.Add(item.ID, item);
                        // While ClearLines is true the full list is handed out anyway, so the
                        // append set is left alone.
                        if (!ClearLines) { _merchandisesAppend.Add(item.ID, item); }
                    }
                }
                // Offers have no append set; they are always kept in the one dictionary.
                foreach (VscaLineItemOffer offer in lineItemMessage.LineItems.Offer)
                {
                    if (Offers.ContainsKey(offer.ID))
                    {
                        return new VscaResponseMessage("LINE_ITEM_ID already exists (59044)", "FIELD_ERROR",
                            59044,
                            "FAILURE", lineItemMessage.Counter).ToXML();
                    }
                    else
                    {
                        Offers.Add(offer.ID, offer);
                    }
                }
            }

            return new VscaResponseMessage("Operation SUCCESSFUL", "OK", -1, "SUCCESS",
                lineItemMessage.Counter).ToXML();
        }
    }
}
