/*
 * Names the sources a card read can come from, each with a Description of the reader or card
 * involved.
 */
using System.ComponentModel;

namespace RbaLib.Upp.Enums
{
    internal enum UppCardSource
    {
        /// <summary>
        /// Unknown is the zero default and the only member without a Description; UnknownCardType
        /// at 63 is a separate value, so a check against Unknown alone does not match it.
        /// </summary>
        Unknown = 0,
        [Description("Contactless reader")] MsdContactless = 67, // 0x00000043
        [Description("EMV contactless")] EmvContactless = 69, // 0x00000045
        [Description("Manual entry")] Keyed = 72, // 0x00000048
        [Description("MSR")] MsdSwiped = 77, // 0x0000004D
        [Description("Smart card ready for EMV processing")] EmvContact = 83, // 0x00000053
        /// <summary>
        /// Members are not declared in numeric order; 81 here follows 83, so the declaration order
        /// says nothing about value order.
        /// </summary>
        [Description("Smart card EMV processing as Quick Chip")] EmvContactQuickChip = 81, // 0x00000051
        [Description("Contactless Optimized Quick-Chip")] EmvContactlessQuickChip = 113, // 0x00000071
        [Description("SLE5542 memory card")] MemoryInserted = 88, // 0x00000058
        [Description("WIC Card")] WicInserted = 87, // 0x00000057
        [Description("Account message entry")] AccountKeyed = 65, // 0x00000041
        [Description("Coupon or key card")] CouponOrKeycard = 99, // 0x00000063
        [Description("Mobile")] MobileTapped = 109, // 0x0000006D
        [Description("Either an MSR or SCR read fails on a combo reader")] MsrOrScrReadFailedInComboReader = 90, // 0x0000005A
        [Description("Unknown/invalid card type")] UnknownCardType = 63, // 0x0000003F
    }
}
