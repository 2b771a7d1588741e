/*
 * Builds the chip data for a receipt by keeping only the card's EMV elements whose tags are in the
 * lane's approved or declined tag sets. When the card data lacks tag 0x8A, that tag is copied from
 * the host authorization response if present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MsrLib;

namespace WelsaLor.Extensions
{
    internal static class MsrOperationEventArgsExtensions
    {
        internal static ChipData GetReceiptChipData(this MsrOperationEventArgs e, HostResponseData authorizationResponse, bool returnAllTags)
        {
            if (e.ChipData == null)
            {
                // With no card chip data the result is null, even when the authorization response
                // carries tag 0x8A.
                return null;
            }
            List<ChipDataElement> dataList = new List<ChipDataElement>();
            HashSet<int> tagIds;
            if (returnAllTags)
            {
                // A new set is built so UnionWith leaves the shared SynolixLane.ApprovedEmvTags
                // unchanged.
                tagIds = new HashSet<int>(SynolixLane.ApprovedEmvTags);
                tagIds.UnionWith(SynolixLane.DeclinedEmvTags);
            }
            else if (e.EventType == MsrEventType.DeclineCardRead)
            {
                tagIds = SynolixLane.DeclinedEmvTags;
            }
            else
            {
                tagIds = SynolixLane.ApprovedEmvTags;
            }
            foreach (ChipDataElement element in e.ChipData)
            {
                if (tagIds.Contains(element.TagId))
                {
                    dataList.Add(element);
                }
            }
            // The response's tag 0x8A is added only when no card element supplied one, so the
            // card's own value wins.
            if (!dataList.Exists(t => t.TagId == 0x008A))
            {
                if (authorizationResponse?.ChipData != null)
                {
                    if (authorizationResponse?.ChipData[0x008A] != null)
                    {
                        ChipDataElement cde = new ChipDataElement(0x8A, authorizationResponse.ChipData[0x008A].Value);
                        dataList.Add(cde);
                    }
                }
            }
            return new ChipData(dataList);
        }
    }
}
