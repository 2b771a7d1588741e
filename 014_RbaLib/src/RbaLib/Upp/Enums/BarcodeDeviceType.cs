/*
 * Barcode device kinds; DefaultValue marks None, whose value is 48, not zero.
 */
using System.ComponentModel;

namespace RbaLib.Upp.Enums
{
    [DefaultValue(BarcodeDeviceType.None)]
    internal enum BarcodeDeviceType
    {
        None = 48, // 0x00000030
        Laser = 51, // 0x00000033
        Imager = 52, // 0x00000034
    }
}
