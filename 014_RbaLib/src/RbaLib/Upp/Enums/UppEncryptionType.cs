/*
 * Numbers encryption schemes starting with DISABLED, which is the zero default. Values run 0 to 14
 * without gaps, including RESERVED at 6, and then jump to KME at 17.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppEncryptionType
    {
        DISABLED = 0,
        MAGTEK_MAGNESAFE = 1,
        ON_GUARD = 2,
        EPS = 3,
        VOLTAGE_TEP1 = 4,
        VOLTAGE_TEP2 = 5,
        RESERVED = 6,
        MONETRA_CARDSHIELD = 7,
        MERCURY = 8,
        RSA_OAEP = 9,
        TRANSARMOR = 10, // 0x0000000A
        TDES_DUKPT_GENERIC = 11, // 0x0000000B
        S1 = 12, // 0x0000000C
        ECC = 13, // 0x0000000D
        TDES_DUKPT_NCR_RETALIX = 14, // 0x0000000E
        KME = 17, // 0x00000011
    }
}
