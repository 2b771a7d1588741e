/*
 * Language codes; the zero default is UNKNOWN, with EN, ES and FR following.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppLanguageCode
    {
        UNKNOWN = 0,
        EN = 1,
        ES = 2,
        FR = 3,
    }
}
