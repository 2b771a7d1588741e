/*
 * Contactless card subtypes; the zero default is Unknown, and the others start at 49.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppContactlessCardSubtype
    {
        Unknown = 0,
        GoogleWallet = 49, // 0x00000031
        SoftcardSmartTap = 52, // 0x00000034
        ContactlessKeyCard = 53, // 0x00000035
    }
}
