/*
 * Holds identifiers of on-screen form buttons for language, manual entry and scanning.
 */
namespace RbaLib.Upp
{
    internal static class UppFormElements
    {
        internal const string LANGUAGE_BUTTON = "btnl";
        internal const string MANUAL_ENTRY_BUTTON = "btnm";
        internal const string BARCODE_SCAN_BUTTON = "btns";
    }
}
