/*
 * Country codes 0 to 2; UNKNOWN is -1, so the zero default is US.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppCountryCode
    {
        UNKNOWN = -1,
        US = 0,
        CA = 1,
        MX = 2,
    }
}
