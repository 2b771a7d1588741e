/*
 * Option values that collectKeyedCardData passes on to the reader.
 */
namespace melmelor
{
    public enum KeyedData
    {
        AllDataSwipeOrKeyed,
        ExceptCVVSwipeOrKeyed,
        ExceptCVVChipOrSwipeOrKeyed,
        OnlyCVV,
    }
}
