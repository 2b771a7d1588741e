/*
 * Lists barcode symbologies by numeric code, and tags each with a unique lowercase Description
 * that can serve as its text name. Unknown is -1, and the zero default matches no member.
 */
using System.ComponentModel;

namespace RbaLib.Upp.Enums
{
    internal enum UppBarcodeSymbology
    {
        /// <summary>
        /// The hex comment shows -1 as 0xFFFFFFFF, its two's-complement int bits.
        /// </summary>
        [Description("unknown")]
        Unknown = -1, // 0xFFFFFFFF
        [Description("ean-13")]
        Ean13 = 1,
        [Description("ean-8")]
        Ean8 = 2,
        [Description("upca")]
        UpcA = 3,
        [Description("upce")]
        UpcE = 4,
        /// <summary>
        /// Add-on variants take their own codes, 7, 8, 11 and 12, rather than a flag combined with
        /// UpcA or UpcE, so a test for UpcA does not match them.
        /// </summary>
        [Description("upca-addon2")]
        UpcAWithAddon2 = 7,
        [Description("upce-addon2")]
        UpcEWithAddon2 = 8,
        [Description("upca-addon5")]
        UpcAWithAddon5 = 11, // 0x0000000B
        [Description("upce-addon5")]
        UpcEWithAddon5 = 12, // 0x0000000C
        [Description("code39")]
        Code39 = 13, // 0x0000000D
        [Description("i2of5")]
        I2of5 = 15, // 0x0000000F
        [Description("matrix2of5")]
        Matrix2of5 = 17, // 0x00000011
        [Description("codabar")]
        Codabar = 19, // 0x00000013
        [Description("msi")]
        Msi = 21, // 0x00000015
        [Description("plessey")]
        Plessey = 22, // 0x00000016
        [Description("code128")]
        Code128 = 23, // 0x00000017
        [Description("code93")]
        Code93 = 25, // 0x00000019
        [Description("code11")]
        Code11 = 26, // 0x0000001A
        [Description("telepen")]
        Telepen = 27, // 0x0000001B
        [Description("code39cpi")]
        Code39Cpi = 29, // 0x0000001D
        [Description("codablocka")]
        CodablockA = 30, // 0x0000001E
        [Description("pdf417")]
        Pdf417 = 33, // 0x00000021
        [Description("gs1-128")]
        Gs1_128 = 34, // 0x00000022
        [Description("isbt128")]
        Isbt128 = 35, // 0x00000023
        [Description("micropdf")]
        MicroPdf = 36, // 0x00000024
        [Description("gs1databaromni")]
        Gs1DatabarOmniDirectional = 37, // 0x00000025
        [Description("gs1databarlimited")]
        Gs1DatabarLimited = 38, // 0x00000026
        [Description("gs1databarexpanded")]
        Gs1DatabarExpanded = 39, // 0x00000027
        [Description("datamatrix")]
        DataMatrix = 40, // 0x00000028
        [Description("qrcode")]
        QrCode = 41, // 0x00000029
        [Description("maxicode")]
        MaxiCode = 42, // 0x0000002A
        /// <summary>
        /// Codes have gaps, including 5, 6, 9, 10, 14 and 43 to 73, so counting upward from Ean13
        /// passes values that are no member.
        /// </summary>
        [Description("aztec")]
        Aztec = 74, // 0x0000004A
    }
}
