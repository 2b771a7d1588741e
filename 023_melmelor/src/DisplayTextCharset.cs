/*
 * Character sets for writeText and showMenuOptions on DisplayControl.
 */
namespace melmelor
{
    public enum DisplayTextCharset
    {
        EMVL1,
        EMVL2
    }
}
